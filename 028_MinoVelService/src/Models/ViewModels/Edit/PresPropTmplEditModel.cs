/*
 * Abstract base with the fields of a presentation property template edit model: string id, name,
 * description, PropType, PropArchType and alias object name.
 */
using MinoVel.Entities;
using MinoVel.Entities.Common;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public abstract class PresPropTmplEditModel
    {

        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public EPresPropType PropType { get; set; }
        public EPropArchType PropArchType { get; set; }
        public string AliasObjectName { get; set; }
    }
}
