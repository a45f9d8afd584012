/*
 * Name and value input for an attribute edit, and a result that adds flags marking the attribute
 * as new, deleted or edited.
 */
namespace MinoVel.Service.ViewModels.Edit
{
    public class AttrEditModel
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }


    public class AttrEditResult : AttrEditModel
    {
        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }

        public bool IsEdited { get; set; }

        
    }
}
