/*
 * Builds read-side edit models for inner function blocks from template instances, in two forms:
 * one given full FbTemplate objects keyed by id, one given only template names keyed by id. Each
 * single-instance Create copies the instance's identity, coordinates and execution order. It then
 * splits the aliases into input and output lists by calling FullFbAliasEditModel.Create with the
 * flag true or false. The sequence overloads map each instance through the matching single
 * overload.
 */
using Beldeno.Tools;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class FullInnerFbEditModel : InnerFbEditModel
    {
        public IEnumerable<FbAliasEditModel> InputAliases { get; set; }
        public IEnumerable<FbAliasEditModel> OutputAliases { get; set; }

        public static FullInnerFbEditModel Create(FbTemplateInstance tmpl, Dictionary<Guid, FbTemplate> templates)
        {
            // t is null when the instance's original template id is not in the dictionary;
            // TemplateName then stays null and the alias factory receives no template.
            var t = templates.GetValueOrDefault(tmpl.OriginalTemplateId);
            return new FullInnerFbEditModel
            {
                Id = tmpl.Id.ToString(),
                DisplayName = tmpl.DisplayName,
                Description = tmpl.Description,
                ExecutionOrder = tmpl.ExecuteOrder,
                OriginalTemplateId = tmpl.OriginalTemplateId,
                TemplateName = t?.DisplayName,
                X = tmpl.CoordX,
                Y = tmpl.CoordY,
                InputAliases = FullFbAliasEditModel.Create(tmpl.Aliases, true, t).OrderBy(a => a.DisplayName, new NumberedStringComparer()),
                OutputAliases = FullFbAliasEditModel.Create(tmpl.Aliases, false, t).OrderBy(a => a.DisplayName, new NumberedStringComparer()),
            };
        }

        public static FullInnerFbEditModel Create(FbTemplateInstance tmpl, Dictionary<Guid, string> templates)
        {
            return new FullInnerFbEditModel
            {
                Id = tmpl.Id.ToString(),
                DisplayName = tmpl.DisplayName,
                Description = tmpl.Description,
                ExecutionOrder = tmpl.ExecuteOrder,
                OriginalTemplateId = tmpl.OriginalTemplateId,
                TemplateName = templates.GetValueOrDefault(tmpl.OriginalTemplateId),
                X = tmpl.CoordX,
                Y = tmpl.CoordY,
                InputAliases = FullFbAliasEditModel.Create(tmpl.Aliases, true, null).OrderBy(a => a.DisplayName, new NumberedStringComparer()),
                OutputAliases = FullFbAliasEditModel.Create(tmpl.Aliases, false, null).OrderBy(a => a.DisplayName, new NumberedStringComparer()),
            };
        }

        public static IEnumerable<FullInnerFbEditModel> Create(IEnumerable<FbTemplateInstance> tmpls, Dictionary<Guid, FbTemplate> templates)
        {
            // A null input yields null rather than an empty list; ToList runs the mapping
            // immediately.
            return tmpls?.Select(t => Create(t, templates)).ToList();
        }

        public static IEnumerable<FullInnerFbEditModel> Create(IEnumerable<FbTemplateInstance> tmpls, Dictionary<Guid, string> templates)
        {
            return tmpls?.Select(t => Create(t, templates)).ToList();
        }
    }
}
