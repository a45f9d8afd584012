/*
 * Brings a node task in line with a function-block template: it copies the named entity values,
 * sets the compiled DLL content, and updates the aliases.
 */
using System;
using MinoVel.Core.Common;
using MinoVel.Core.Tools;
using MinoVel.Entities.Common;
using MinoVel.Entities.Templates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MinoVel.Core.TemplateTools
{
    class NodeTaskUpdater : Updater<FbTemplate, NodeTaskTemplate>
    {
        protected override bool OnUpdate(FbTemplate template, NodeTaskTemplate obj, bool newItem, Guid nodeId, INativeTemplateProvider templateProvider = null)
        {
            bool changed = UpdateEntity(template, obj, newItem, nodeId, nameof(template.DisplayName),
                nameof(template.Description), nameof(obj.AlwaysRun), nameof(obj.DllContent),
                nameof(template.OriginalTemplateId));

            string dll = CompileHelper.GetDll(template, templateProvider);
            // On a new item the DLL is set here, so the following comparison matches and does not
            // mark a change.
            if (newItem)
                obj.DllContent = dll;

            if (obj.DllContent != dll)
            {
                changed = true;
                obj.DllContent = dll;
            }

            // The alias update's change flag is not included in the result.
            UpdateCollection(template.Aliases, obj, t => t.Aliases, newItem, nodeId, true);
            return changed;
        }
    }
}
