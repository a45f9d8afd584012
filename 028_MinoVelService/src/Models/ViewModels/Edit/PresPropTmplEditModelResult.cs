/*
 * Edit result for a presentation property template, flagged as new, deleted or edited.
 */
namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class PresPropTmplEditModelResult : PresPropTmplEditModel
    {

        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsEdited { get; set; }
    }
}
