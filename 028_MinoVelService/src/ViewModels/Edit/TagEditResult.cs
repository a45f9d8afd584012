/*
 * Reports a tag edit by name, flagging whether it was added or deleted.
 */
namespace MinoVel.Service.ViewModels.Edit
{
    public class TagEditResult
    {
        public string Name { get; set; }

        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }

        
    }
}
