/*
 * Carries one inner function block as returned from an edit, with new and deleted flags, its
 * aliases and the resolved original template.
 */
using MinoVel.Entities.Templates;
using System.Collections.Generic;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class InnerFbEditResult : InnerFbEditModel
    {
        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }
        public IEnumerable<FbAliasEditResult> InputAliases { get; set; }
        public IEnumerable<FbAliasEditResult> OutputAliases { get; set; }
        public FbTemplate OriginalTemplate { get; set; }

        /// <summary>
        /// Returns a fresh list with input aliases first, then output aliases; a null side is
        /// skipped, so the result may be empty but is never null.
        /// </summary>
        public IEnumerable<FbAliasEditResult> GetAllAlises()
        {
            var tmp = new List<FbAliasEditResult>();
            if (InputAliases != null)
                tmp.AddRange(InputAliases);
            if (OutputAliases != null)
                tmp.AddRange(OutputAliases);
            return tmp;
        }
    }
}
