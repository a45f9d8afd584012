/*
 * Edit models for function blocks. FbEditModel holds the editable fields. FbEditResult adds the
 * change flags, child blocks, aliases and template and ACL references that come back from an edit.
 * FullFbEditModel is built from an FbTemplate for display, with sorted input and output aliases
 * and child blocks produced by FullInnerFbEditModel.Create.
 */
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class FbEditModel
    {
        public Guid Id { get; set; }

        public string DisplayName { get; set; }
        public string Description { get; set; }

        public string SourceCode { get; set; }

        public bool NoInherit { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public class FbEditResult : FbEditModel
    {
        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }
        public bool CreateNewTemplate { get; set; }
        public bool UpdateTemplate { get; set; }
        public string NewTemplateName { get; set; }
        public IEnumerable<InnerFbEditResult> ChildBlocks { get; set; }
        /// <summary>
        /// Each FbAliasEditResult has an Owner property typed FbEditResult, which can refer back to
        /// the result that lists it.
        /// </summary>
        public IEnumerable<FbAliasEditResult> InputAliases { get; set; }
        public IEnumerable<FbAliasEditResult> OutputAliases { get; set; }

        public FbTemplate OriginalTemplate { get; set; }

        public AccessControlRecord TemplateAccessList { get; set; }

        /// <summary>
        /// Builds a new list with input aliases first, then output aliases, skipping either set
        /// when it is null. With both null the result is an empty list, not null. Changes to the
        /// returned list do not touch InputAliases or OutputAliases.
        /// </summary>
        public IEnumerable<FbAliasEditResult> GetAllAlises()
        {
            var result = new List<FbAliasEditResult>();
            if (InputAliases != null)
                result.AddRange(InputAliases);
            if (OutputAliases != null)
                result.AddRange(OutputAliases);

            return result;
        }
    }


    public class FullFbEditModel : FbEditModel
    {
        public bool IsNative { get; set; }
        public IEnumerable<FullInnerFbEditModel> ChildBlocks { get; set; }
        /// <summary>
        /// These are typed as the base FbAliasEditModel, though Create fills them with
        /// FullFbAliasEditModel instances.
        /// </summary>
        public IEnumerable<FbAliasEditModel> InputAliases { get; set; }
        public IEnumerable<FbAliasEditModel> OutputAliases { get; set; }

        public bool CantEditTemplate { get; set; }

        // если шаблона не существует (например его удалили)
        public bool IsError { get; set; }

        public string TmplTaskName { get; set; }

        /// <summary>
        /// Aliases are sorted by NumberedStringComparer so that, e.g., "In2" comes before "In10".
        /// FullFbAliasEditModel.Create returns null when fbTemplate.Aliases is null, which gives no
        /// aliases.
        /// </summary>
        public static FullFbEditModel Create(FbTemplate fbTemplate, Dictionary<Guid, FbTemplate> templates)
        {
            // fbTemplate is dereferenced without a check, so it must not be null. IsError,
            // CantEditTemplate and TmplTaskName keep their defaults here and are left for callers
            // to set.
            var editModel = new FullFbEditModel
            {
                Id = fbTemplate.Id,
                IsNative = fbTemplate.NativeTemplate,
                Description = fbTemplate.Description,
                DisplayName = fbTemplate.DisplayName,
                SourceCode = fbTemplate.SourceCode,
                NoInherit = fbTemplate.NoInherit,
                InputAliases = (FullFbAliasEditModel.Create(fbTemplate.Aliases, true, null) ?? Enumerable.Empty<FullFbAliasEditModel>())
                .OrderBy(a => a.DisplayName, new System.NumberedStringComparer()),
                OutputAliases = (FullFbAliasEditModel.Create(fbTemplate.Aliases, false, null) ?? Enumerable.Empty<FullFbAliasEditModel>())
                .OrderBy(a => a.DisplayName, new System.NumberedStringComparer()),
                ChildBlocks = FullInnerFbEditModel.Create(fbTemplate.InnerBlocks, templates)
            };

            return editModel;
        }

        /// <summary>
        /// Same as the overload above, except that
        /// ChildBlocks are resolved from a dictionary of names rather than templates.
        /// </summary>
        public static FullFbEditModel Create(FbTemplate fbTemplate, Dictionary<Guid, string> templates)
        {

            // As in the overload above, fbTemplate must not be null and the aliases are built the
            // same way; only the templates argument passed on to FullInnerFbEditModel.Create
            // differs.
            var editModel = new FullFbEditModel
            {
                Id = fbTemplate.Id,
                IsNative = fbTemplate.NativeTemplate,
                Description = fbTemplate.Description,
                DisplayName = fbTemplate.DisplayName,
                SourceCode = fbTemplate.SourceCode,
                NoInherit = fbTemplate.NoInherit,
                InputAliases = (FullFbAliasEditModel.Create(fbTemplate.Aliases, true, null) ?? Enumerable.Empty<FullFbAliasEditModel>())
                .OrderBy(a => a.DisplayName, new System.NumberedStringComparer()),
                OutputAliases = (FullFbAliasEditModel.Create(fbTemplate.Aliases, false, null) ?? Enumerable.Empty<FullFbAliasEditModel>())
                .OrderBy(a => a.DisplayName, new System.NumberedStringComparer()),
                ChildBlocks = FullInnerFbEditModel.Create(fbTemplate.InnerBlocks, templates)
            };

            return editModel;
        }
    }
}
