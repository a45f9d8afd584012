/*
 * Brings a node hierarchy and its nested data in line with a node template through the Updater
 * base class, reporting whether anything changed. OnUpdate runs OnInnerUpdate and then
 * OnUpdateBinds, which walks template and hierarchy together, matching tasks, presentations and
 * children by TemplateId. Matched task aliases and presentation properties are handed to
 * UpdateCollection, with UpdateTaskAlias or UpdatePresProps as the per-item callback. Those
 * callbacks turn template ids into concrete ids by searching either the hierarchy where the walk
 * began or the one being visited now, both read from the shared _hierarchies list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Core.Common;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Hierarchy;

namespace MinoVel.Core.TemplateTools
{
    internal partial class NodeUpdater : Updater<INodeTemplate, NodeHierarchy>
    {
        #region Private fields
        /// <summary>
        /// Path of hierarchies from the one where the outermost OnUpdateBinds call started (index
        /// 0) to the one being visited now (last index); OnUpdateBinds adds on entry and removes on
        /// exit. Example: while visiting child C of root R it holds [R, C].
        /// </summary>
        private readonly List<NodeHierarchy> _hierarchies = new List<NodeHierarchy>();
        #endregion

        #region Class event handlers
        /// <summary>
        /// Returns the id of the first property, in node order, whose TemplateId matches, searching
        /// the nodes HierarchyHelper.GetCollectionData yields for _hierarchies[0]; nodes with null
        /// Properties are skipped, and null means no match. Needs a non-empty _hierarchies, which
        /// holds only inside OnUpdateBinds; otherwise indexing [0] throws.
        /// </summary>
        protected override Guid? FindProperty(Guid templateId)
        {
            var lastNode = HierarchyHelper.GetCollectionData(_hierarchies[0]);
            foreach (Node n in lastNode)
            {
                if (n.Properties != null)
                {
                    var prop = n.Properties.FirstOrDefault(p => p.TemplateId == templateId);
                    if (prop != null)
                        return prop.Id;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps an alias's property link in step with the template after UpdateEntity. A new item
        /// just takes the resolved id, and IsTemplatedLink is set exactly when it resolved. An
        /// existing item is marked changed if the id or flag had to move; when nothing resolves, a
        /// templated link is cleared but a hand-set one (IsTemplatedLink false) is kept. Example:
        /// an existing alias with PropertyId X and flag false, with a template resolving to Y, ends
        /// with Y, flag true, result true.
        /// </summary>
        private bool UpdateTaskAlias(NodeTaskAliasTemplate template, TaskAlias source, bool newItem, Guid nodeId)
        {
            bool result = UpdateEntity(template, source, newItem, nodeId);

            // No template PropertyId means no lookup and a null propId.
            var propId = template.PropertyId != null ? FindProperty(template.PropertyId.Value) : null;

            if (newItem)
            {
                source.PropertyId = propId;
                source.IsTemplatedLink = propId != null;
            }
            else
            {
                if (propId != null)
                {
                    if (source.PropertyId != propId)
                    {
                        result = true;
                        source.PropertyId = propId;
                    }

                    if (!source.IsTemplatedLink)
                    {
                        result = true;
                        source.IsTemplatedLink = true;
                    }
                }
                else if (source.IsTemplatedLink)
                {
                    result = true;
                    source.IsTemplatedLink = false;
                    source.PropertyId = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns only UpdateEntity's result; UpdatePropLinkAttr runs afterwards with the same
        /// node id and newItem.
        /// </summary>
        protected bool UpdateTask(NodeTaskTemplate template, NodeTask source, bool newItem, Guid nodeId)
        {
            bool res = UpdateEntity(template, source, newItem, nodeId);
            UpdatePropLinkAttr(template, source, nodeId, newItem);
            return res;
        }

        /// <summary>
        /// Runs UpdateEntity, then picks the link updater from the item's own PropType, read after
        /// UpdateEntity has run; |= keeps result true if either step changed something. Other
        /// PropType values get only UpdateEntity.
        /// </summary>
        private bool UpdatePresProps(NodePresentationPropertyTemplate template, PresentationProperty source, bool newItem, Guid nodeId)
        {
            bool result = UpdateEntity(template, source, newItem, nodeId);
            if (source.PropType == EPresPropType.Static)
            {
                result |= UpdateStatic(template, source, newItem);
            }
            else if (source.PropType == EPresPropType.DynamicSinglePres)
            {
                result |= UpdateDynSinglePres(template, source, newItem);
            }
            else if (source.PropType == EPresPropType.DynamicSingleProp)
            {
                result |= UpdateDynSingleProp(template, source, newItem);
            }
            else if (source.PropType == EPresPropType.SinglePresLink)
            {
                result |= UpdateSinglePresLink(template, source, newItem);
            }
            return result;
        }

        /// <summary>
        /// Resolves the template's NodePropertyId through FindProperty, which searches the root of
        /// the walk. A new item takes the id without reporting a change; an existing one reports a
        /// change only when the id differs, and an unresolved id writes null. With no template
        /// link, any existing link is cleared and reported, for new items too.
        /// </summary>
        private bool UpdateStatic(NodePresentationPropertyTemplate template, PresentationProperty source, bool newItem)
        {
            bool result = false;
            if (template.NodePropertyId != null)
            {
                var newLinkId = FindProperty(template.NodePropertyId.Value);
                if (newItem)
                    source.NodePropertyId = newLinkId;
                else
                {
                    if (source.NodePropertyId != newLinkId)
                    {
                        source.NodePropertyId = newLinkId;
                        result = true;
                    }
                }
            }
            else if (source.NodePropertyId != null)
            {
                source.NodePropertyId = null;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Looks in the hierarchy being visited (last in _hierarchies) for the node whose
        /// TemplateId equals template.LinkedNodeId, then for its presentation with the matching
        /// TemplateId. Both ids are set together or are both null, so a missing node or
        /// presentation clears an existing link; unlike UpdateSinglePresLink there is no
        /// IsTemplatedLink check, so hand-set links are cleared too.
        /// </summary>
        private bool UpdateDynSinglePres(NodePresentationPropertyTemplate template, PresentationProperty source, bool newItem)
        {
            // Find the node to link to
            var lastNode = HierarchyHelper.GetCollectionData(_hierarchies[_hierarchies.Count - 1]);
            Node linkedNode = lastNode.FirstOrDefault(n => n.TemplateId == template.LinkedNodeId);

            bool result = false;
            Guid? newLinkedNodeId = null;
            Guid? newPresId = null;
            if (linkedNode != null && linkedNode.Presentations != null)
            {
                var pres = linkedNode.Presentations.FirstOrDefault(p => p.TemplateId == template.NodePresentationId);
                if (pres != null)
                {
                    newPresId = pres.Id;
                    newLinkedNodeId = linkedNode.Id;
                }
            }

            if (newItem)
            {
                source.LinkedNodeId = newLinkedNodeId;
                source.NodePresentationId = newPresId;
            }
            else
            {
                if (source.LinkedNodeId != newLinkedNodeId)
                {
                    source.LinkedNodeId = newLinkedNodeId;
                    result = true;
                }

                if (source.NodePresentationId != newPresId)
                {
                    source.NodePresentationId = newPresId;
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Same resolution as UpdateDynSinglePres in the hierarchy being visited, but it picks a
        /// property of the linked node and writes NodePropertyId; the node and property ids are set
        /// or cleared together.
        /// </summary>
        private bool UpdateDynSingleProp(NodePresentationPropertyTemplate template, PresentationProperty source, bool newItem)
        {
            // Find the node to link to
            var lastNode = HierarchyHelper.GetCollectionData(_hierarchies[_hierarchies.Count - 1]);
            Node linkedNode = lastNode.FirstOrDefault(n => n.TemplateId == template.LinkedNodeId);

            bool result = false;
            Guid? newLinkedNodeId = null;
            Guid? newPropId = null;
            if (linkedNode != null && linkedNode.Properties != null)
            {
                var prop = linkedNode.Properties.FirstOrDefault(pr => pr.TemplateId == template.NodePresentationId);
                if (prop != null)
                {
                    newPropId = prop.Id;
                    newLinkedNodeId = linkedNode.Id;
                }
            }

            if (newItem)
            {
                source.LinkedNodeId = newLinkedNodeId;
                source.NodePropertyId = newPropId;
            }
            else
            {
                if (source.LinkedNodeId != newLinkedNodeId)
                {
                    source.LinkedNodeId = newLinkedNodeId;
                    result = true;
                }

                if (source.NodePropertyId != newPropId)
                {
                    source.NodePropertyId = newPropId;
                    result = true;
                }
            }

            return result;
        }

        private bool UpdateSinglePresLink(NodePresentationPropertyTemplate template, PresentationProperty source, bool newItem)
        {
            // Searches the hierarchy where the walk began (_hierarchies[0]), whereas the two
            // dynamic variants search the one being visited now.
            var parentNode = HierarchyHelper.GetCollectionData(_hierarchies[0]);
            Node linkedNode = parentNode.FirstOrDefault(n => n.TemplateId == template.LinkedNodeId);

            bool result = false;
            Guid? newLinkedNodeId = null;
            Guid? newPresId = null;
            if (linkedNode != null && linkedNode.Presentations != null)
            {
                var pres = linkedNode.Presentations.FirstOrDefault(p => p.TemplateId == template.NodePresentationId);
                if (pres != null)
                {
                    newPresId = pres.Id;
                    newLinkedNodeId = linkedNode.Id;
                }
            }

            if (newItem)
            {
                source.LinkedNodeId = newLinkedNodeId;
                source.NodePresentationId = newPresId;
                // Both ids are either set or null here, so the flag simply records whether the
                // link resolved.
                source.IsTemplatedLink = newLinkedNodeId != null && newPresId != null;

            }
            else
            {
                // A link counts as templated only when both node and presentation resolve. If
                // either is missing, a templated link is cleared, while a link set by hand
                // (IsTemplatedLink false) is left untouched.
                if (newLinkedNodeId != null && newPresId != null)
                {
                    if (source.LinkedNodeId != newLinkedNodeId)
                    {
                        source.LinkedNodeId = newLinkedNodeId;
                        result = true;
                    }

                    if (source.NodePresentationId != newPresId)
                    {
                        source.NodePresentationId = newPresId;
                        result = true;
                    }

                    if (!source.IsTemplatedLink)
                    {
                        source.IsTemplatedLink = true;
                        result = true;
                    }
                }
                else if (source.IsTemplatedLink)
                {
                    source.IsTemplatedLink = false;
                    source.LinkedNodeId = null;
                    source.NodePresentationId = null;
                    
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Applies UpdateEntity, then may replace the property value from the template's
        /// ValueContainer, returning true if either step made a change.
        /// </summary>
        private bool UpdateProps(
            NodePropertyTemplate npt,
            NodeProperty np, bool newItem,
            Guid nodeId)
        {
            // Value modes: Allways allows a rewrite on every run, IfNotOverride only while the
            // value is missing or still of Default quality, and OneTime only while there is no
            // value at all. Example: under OneTime, an existing value is kept even if the
            // template's differs.
            var res = UpdateEntity(npt, np, newItem, nodeId);

            // Create property value if necessary
            bool needCreateValue =
                (npt.UpdateValueMode == EUpdateValueMode.Allways) ||
                (npt.UpdateValueMode == EUpdateValueMode.IfNotOverride && (np.Value == null || np.Value.Quality == Infrastructure.Common.Quality.Default)) ||
                (npt.UpdateValueMode == EUpdateValueMode.OneTime && np.Value == null);

            // A rewrite also needs a template value that differs from the current one; the
            // contained objects are compared with object.Equals, so a template without a container
            // never writes.
            bool withCreateValue = (npt.ValueContainer != null && (np.Value == null || !Equals(np.Value.ValueContainer.GetObject(), npt.ValueContainer.GetObject())));

            if (needCreateValue && withCreateValue)
            {
                // The value is recreated with Default quality, so a later IfNotOverride run
                // may replace it again.
                np.Value = Infrastructure.Common.PropertyValue.Create(np.Id,
                    npt.ValueContainer==null? 
                    Infrastructure.Value.ValueContainer.CreateDefault(np.DataType,false):
                    npt.ValueContainer.CreateCopy(false),
                        null, Infrastructure.Common.Quality.Default, null, null);
                res = true;
            }

            return res;
        }
        #endregion

        #region Overridden members
        /// <summary>
        /// Bindings are resolved after OnInnerUpdate, so the lookups see the tasks, presentations,
        /// properties and children as that step leaves them. Only OnInnerUpdate's result is
        /// returned.
        /// </summary>
        protected override bool OnUpdate(INodeTemplate template, NodeHierarchy obj, bool newItem, Guid nodeId, INativeTemplateProvider templateProvider = null)
        {
            bool result = OnInnerUpdate(template, obj, newItem, nodeId, templateProvider);
            OnUpdateBinds(template, obj, newItem, nodeId);
            return result;
        }

        /// <summary>
        /// Visits one hierarchy: tasks and presentations of obj.Data are matched to their templates
        /// by TemplateId, and unmatched ones are skipped. Child hierarchies are matched by
        /// Data.TemplateId and visited recursively with their own node id, so _hierarchies grows by
        /// one per level.
        /// </summary>
        protected bool OnUpdateBinds(INodeTemplate template, NodeHierarchy obj, bool newItem, Guid nodeId)
        {
            _hierarchies.Add(obj);

            bool result = false;
            if (template.TaskTemplates != null)
            {
                foreach (NodeTaskTemplate taskTemp in template.TaskTemplates)
                {
                    // obj.Data.Tasks must be non-null whenever the template has task templates,
                    // since FirstOrDefault throws on a null source.
                    NodeTask foundTask = obj.Data.Tasks.FirstOrDefault(t => t.TemplateId == taskTemp.Id);
                    if (foundTask != null)
                    {
                        result |= UpdateCollection(taskTemp.Aliases, foundTask, s => s.Aliases,
                            newItem, nodeId, true,
                            UpdateTaskAlias,
                            null);
                    }
                }
            }

            if (template.PresentationTemplates != null)
            {
                foreach (NodePresentationTemplate presTemp in template.PresentationTemplates)
                {
                    NodePresentation foundPres = obj.Data.Presentations.FirstOrDefault(p => p.TemplateId == presTemp.Id);
                    if (foundPres != null)
                    {
                        result |= UpdateCollection(presTemp.PresentationProperties, foundPres, s => s.Properties, 
                            newItem, nodeId, true,
                            UpdatePresProps,
                            null);
                    }
                }
            }

            if (template.Children != null)
            {
                foreach (INodeTemplate childTemp in template.Children)
                {
                    var hr = obj.Children.FirstOrDefault(ch => ch.Data.TemplateId == childTemp.Id);
                    if (hr != null)
                        result |= OnUpdateBinds(childTemp, hr, newItem, hr.Data.Id);
                }
            }

            // Removing obj on the way out restores the path for the caller, so sibling subtrees
            // never see each other's hierarchies.
            _hierarchies.Remove(obj);

            return result;
        }

        /// <summary>
        /// For each property template, finds the source property with the same TemplateId and
        /// refreshes its link through UpdatePropLinkAttr; a null template list does nothing, and
        /// unmatched templates are skipped.
        /// </summary>
        private void UpdatePropertiesPropLinks(IEnumerable<NodePropertyTemplate> templateProps, IEnumerable<NodeProperty> sourceProps, Guid nodeId, bool newItem)
        {
            if (templateProps == null)
                return;

            foreach (var templ in templateProps)
            {
                var source = sourceProps.FirstOrDefault(pt => pt.TemplateId == templ.Id);
                if (source != null)
                {
                    UpdatePropLinkAttr(templ, source, nodeId, newItem);
                }
            }
        }
        #endregion
    }
}
