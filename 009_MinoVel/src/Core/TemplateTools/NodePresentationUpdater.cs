using System;
using MinoVel.Core.Common;
using MinoVel.Core.Tools;
using MinoVel.Entities.Templates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MinoVel.Core.TemplateTools
{
    /// <summary>
    /// Copies the presentation and its fields; the fields are bound to the node afterwards.
    /// </summary>
    class NodePresentationUpdater : Updater<PresentationTemplate, NodePresentationTemplate>
    {
        protected override bool OnUpdate(PresentationTemplate template, NodePresentationTemplate obj, bool newItem, Guid nodeId, INativeTemplateProvider templateProvider = null)
        {
            bool changed = UpdateEntity(template, obj, newItem, nodeId);
            changed |= UpdateCollection(template.PresentationProperties, obj, t => t.PresentationProperties, newItem, nodeId, true);
            return changed;
        }
    }
}
