/*
 * Copies a presentation property template entity into its edit model, turning the Guid id into a
 * string and passing the remaining fields across unchanged.
 */
using MinoVel.Entities.Templates;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class FullPresPropTmplEditModel : PresPropTmplEditModel
    {
        public static FullPresPropTmplEditModel Create(PresentationPropertyTemplate ppt)
        {
            return new FullPresPropTmplEditModel
            {
                Id = ppt.Id.ToString(),
                AliasObjectName = ppt.AliasObjectName,
                Description = ppt.Description,
                Name = ppt.Name,
                PropArchType = ppt.PropArchType,
                PropType = ppt.PropType
            };
        }
    }
}
