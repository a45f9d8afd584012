/*
 * Carries a presentation template back from an edit: the base fields plus new, deleted, update and
 * create-new flags with a new name. It also holds the loaded original template, tag edit results,
 * an ACL-changed flag with its access entries, and property edit results.
 */
using MinoVel.Entities;
using MinoVel.Entities.Templates;
using MinoVel.Service.ViewModels.Edit;
using System.Collections.Generic;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class PresTmplEditModelResult : PresTmplEditModel, IHasAccessListResult
    {
        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }

        public bool UpdateTemplate { get; set; }
        public bool CreateNewTemplate { get; set; }
        public string NewTemplateName { get; set; }
        public PresentationTemplate OriginalTemplate { get; set; }
        public IEnumerable<TagEditResult> Tags { get; set; }
        public bool AclChanged { get; set; }
        public IEnumerable<AccessControlResult> AccessControlList { get; set; }
        public IEnumerable<PresPropTmplEditModelResult> Properties { get; set; }
    }
}
