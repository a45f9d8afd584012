using MinoVel.Core.Tools;
using MinoVel.Entities.Templates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MinoVel.Core.TemplateTools
{
    /// <summary>
    /// All update behaviour comes from the base updater.
    /// </summary>
    class NodePresentationUpdater : Updater<PresentationTemplate, NodePresentationTemplate> {
    }
}
