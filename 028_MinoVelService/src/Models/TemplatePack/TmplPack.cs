/*
 * Resolves inherited template items by walking a chain of templates supplied in order. When the
 * last template is a NodeTemplate, it is kept as the object template. Each walk looks up an item
 * id in one template, then follows the item's TemplateId to the next id. At the same time it moves
 * to the template whose Id equals the current template's TemplateId. The property, presentation
 * and presentation-property lookups stop at the first NodeTemplate they reach, while the id lookup
 * stops at a template named by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Hierarchy;

namespace MinoVel.Service.Models.TemplatePack
{
    public class TmplPack
    {
        /// <summary>
        /// Built once in the constructor so that every walk scans the same ordered sequence.
        /// </summary>
        private readonly List<INodeTemplate> _templates;
        /// <summary>
        /// Stays null for an empty sequence or when the last template is not a NodeTemplate.
        /// </summary>
        private readonly NodeTemplate _objectTemplate;

        public TmplPack(IEnumerable<INodeTemplate> templates)
        {
            _templates = templates.ToList();
            var objTmpl = _templates.LastOrDefault();
            if (objTmpl is NodeTemplate)
            {
                _objectTemplate = objTmpl as NodeTemplate;
            }
        }

        /// <summary>
        /// Returns the property-template id, reached from propTmplId through TemplateId links, that
        /// lies in a template listed in templateIds, or Guid.Empty otherwise. Example: P1 is in T1,
        /// P1.TemplateId is P0, T1.TemplateId is T0 and templateIds holds T0. The first pass misses
        /// T1 and moves on to P0 in T0, and the second pass matches T0 and returns P0. With
        /// templateIds null, neither check can match, so Guid.Empty is always returned.
        /// </summary>
        public Guid GetPropertyTemplateId(Guid propTmplId, IEnumerable<Guid> templateIds = null)
        {
            if (_templates == null)
            {
                return Guid.Empty;
            }

            // If no template holds the id, the walk is skipped and the object-template search
            // below uses propTmplId unchanged.
            var currentTmpl = _templates.FirstOrDefault(t => t.PropertyTemplates.Any(p => p.Id == propTmplId));
            var currentPropTmplId = propTmplId;
            if (currentTmpl != null)
            {
                while (true)
                {
                    if (currentTmpl == null)
                    {
                        break;
                    }

                    if (templateIds != null && templateIds.Contains(currentTmpl.Id))
                    {
                        return currentPropTmplId;
                    }

                    // A break keeps currentPropTmplId at the last id reached, and the
                    // object-template search below uses that id.
                    var propTmpl = currentTmpl.PropertyTemplates.FirstOrDefault(p => p.Id == currentPropTmplId);
                    if (propTmpl == null)
                    {
                        break;
                    }
                    // An item without a parent link ends the search at once and skips the
                    // object-template fallback.
                    if (!propTmpl.TemplateId.HasValue)
                    {
                        return Guid.Empty;
                    }
                    currentPropTmplId = propTmpl.TemplateId.Value;
                    // The lambda runs before the assignment, so it still reads the template just
                    // left; if no parent is found, the loop ends on the next pass.
                    currentTmpl = _templates.FirstOrDefault(t => t.Id == currentTmpl.TemplateId);
                }
            }

            if (_objectTemplate != null)
            {
                // The fallback matches the id against NodeTemplateInstance items of the object
                // template's collection. It counts only when templateIds names the object template
                // itself.
                var nodeTemplateInstance = _objectTemplate.GetCollection().OfType<NodeTemplateInstance>().FirstOrDefault(c => c.Id == currentPropTmplId);
                if (nodeTemplateInstance != null)
                {
                    if (templateIds != null && templateIds.Contains(_objectTemplate.Id))
                    {
                        return nodeTemplateInstance.Id;
                    }
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Walks from the first template until it reaches a NodeTemplate and returns that
        /// template's property template for the id reached so far. It returns null when the
        /// property has no template id or the chain breaks or runs out.
        /// </summary>
        public NodePropertyTemplate GetPropertyTemplate(NodeProperty nodeProperty)
        {
            if (nodeProperty == null)
            {
                return null;
            }
            var currentPropTmplId = nodeProperty.TemplateId;
            var currentTemplate = _templates.FirstOrDefault();
            while (currentPropTmplId.HasValue && currentTemplate != null)
            {
                if (currentTemplate is NodeTemplate)
                {
                    return currentTemplate.PropertyTemplates.FirstOrDefault(p => p.Id == currentPropTmplId);

                }

                var propTmpl = currentTemplate.PropertyTemplates.FirstOrDefault(p => p.Id == currentPropTmplId);
                if (propTmpl == null)
                {
                    break;
                }

                currentPropTmplId = propTmpl.TemplateId;
                currentTemplate = _templates.FirstOrDefault(t => t.Id == currentTemplate.TemplateId);
                continue;
            }
            return null;
        }
        /// <summary>
        /// Same walk as GetPropertyTemplate, over presentation templates.
        /// </summary>
        public NodePresentationTemplate GetPresentationTemplate(NodePresentation presentation)
        {
            if (presentation == null)
            {
                return null;
            }
            var currentPropTmplId = presentation.TemplateId;
            var currentTemplate = _templates.FirstOrDefault();
            // Like the property walk, this loop ends with null once there is no template id to
            // follow.
            while (currentTemplate != null && currentPropTmplId.HasValue)
            {
                if (currentTemplate is NodeTemplate)
                {
                    return currentTemplate.PresentationTemplates.FirstOrDefault(p => p.Id == currentPropTmplId);

                }

                var propTmpl = currentTemplate.PresentationTemplates.FirstOrDefault(p => p.Id == currentPropTmplId.Value);
                if (propTmpl == null)
                {
                    break;
                }

                currentPropTmplId = propTmpl.TemplateId;
                currentTemplate = _templates.FirstOrDefault(t => t.Id == currentTemplate.TemplateId);
                continue;
            }
            return null;
        }

        public NodeTemplate GetObjectTemplate()
        {
            return _objectTemplate;
        }

        /// <summary>
        /// Same walk, over presentation properties. At a NodeTemplate it searches the presentation
        /// properties of every item in that template's GetCollection() and returns the first one
        /// with the current id.
        /// </summary>
        public NodePresentationPropertyTemplate GetPresPropTemplate(PresentationProperty prop)
        {
            if (prop == null)
            {
                return null;
            }

            var currentPropTmplId = prop.TemplateId;
            var currentTemplate = _templates.FirstOrDefault();
            while (currentTemplate != null && currentPropTmplId.HasValue)
            {
                if (currentTemplate is NodeTemplate)
                {
                    return
                        currentTemplate.GetCollection()
                            .SelectMany(n => n.PresentationTemplates, (n, p) => new {NodeTemplate = n, PresTemplate = p})
                            .SelectMany(n => n.PresTemplate.PresentationProperties, (n, p) => new {n.NodeTemplate, n.PresTemplate, PresPropTemplate= p})
                            .Where(n => n.PresPropTemplate.Id == currentPropTmplId).Select(n => n.PresPropTemplate).FirstOrDefault();
                }

                    // The id is matched across all presentations of this template, so the first
                    // presentation that holds it wins.
                    var propTmpl =
                    currentTemplate.PresentationTemplates.SelectMany(p => p.PresentationProperties).FirstOrDefault(
                        p => p.Id == currentPropTmplId.Value);
                if (propTmpl == null)
                {
                    break;
                }

                currentPropTmplId = propTmpl.TemplateId;
                currentTemplate = _templates.FirstOrDefault(t => t.Id == currentTemplate.TemplateId);
                continue;
            }
            return null;
        }
    }
}
