/*
 * Brings a node template instance into line with its template. Each item's fields are copied
 * through the base UpdateEntity, and each cross-reference is re-pointed from template ids to the
 * ids of the matching objects in the node collection held by _templateInstance. OnUpdate runs
 * OnInnerUpdate first, then OnUpdateBinds, which walks task aliases, presentation properties and
 * child nodes. An instance item matches a template item when its TemplateId equals the template
 * item's Id. The updaters return true when they changed something, and callers OR those flags
 * together.
 */
using System;
using System.Linq;
using System.Collections.Generic;  
using System.Linq.Expressions;  
using MinoVel.Entities.Interfaces;  
using MinoVel.Entities.Common;  
using MinoVel.Entities.Templates;  
using MinoVel.Entities;
using MinoVel.Core.Common;
using MinoVel.Infrastructure.Hierarchy;


namespace MinoVel.Core.TemplateTools
{    
    internal partial class NodeTemplateUpdater : Updater<INodeTemplate, INodeTemplate>
    {
        #region Template Props

        /// <summary>
        /// Instance whose node collection every link lookup searches, so it must refer to the
        /// instance being updated before any updater here runs.
        /// </summary>
        private INodeTemplate _templateInstance;

        /// <summary>
        /// Scans every node of the instance and returns the instance-side Id of the first property
        /// whose TemplateId equals the given template id. Nodes with null PropertyTemplates are
        /// skipped, and null means no node carries such a property.
        /// </summary>
        protected override Guid? FindProperty(Guid templateId)
        {
            foreach (var n in _templateInstance.GetCollection<INodeTemplate>())
            {
                if (n.PropertyTemplates != null)
                {
                    var prop = n.PropertyTemplates.FirstOrDefault(p => p.TemplateId == templateId);
                    if (prop != null)
                        return prop.Id;
                }
            }

            return null;
        }
        
        private bool UpdateTaskAlias(NodeTaskAliasTemplate template, NodeTaskAliasTemplate source, bool newItem, Guid nodeId)
        {
            // Captured before UpdateEntity runs, so the assignment at the end can put back the
            // names the alias held on entry.
            var netVarNames = source.NetVarNames;

            var result = UpdateEntity(template, source, newItem, nodeId);

            // Linked with Config Prop case
            var propId = template.PropertyId == null ? (Guid?)null : FindProperty(template.PropertyId.Value);            
            // New items are filled in without raising the change flag; existing items raise it
            // only for an actual change.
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

                    if (source.IsTemplatedLink == false)
                    {
                        result = true;
                        source.IsTemplatedLink = true;
                    }
                }
                else
                {
                    // The property no longer resolves, so a templated link is dropped. A link the
                    // alias was not marked as templated is left as is.
                    if (source.IsTemplatedLink)
                    {
                        source.IsTemplatedLink = false;
                        source.PropertyId = null;
                        result = true;
                    }
                }
            }

            // The entry value wins unless the template has names and the entry was empty. For
            // example, template "a" with entry "b" keeps "b", while template "a" with entry ""
            // keeps whatever UpdateEntity left.
            if (String.IsNullOrEmpty(template.NetVarNames) || !String.IsNullOrEmpty(netVarNames))
            {
                // NetVarNames - selected values will remain
                source.NetVarNames = netVarNames;
            }

            return result;
        }

        #region Base Getters & Setters        

        /// <summary>
        /// Copies task fields and then refreshes its property link attribute; only the UpdateEntity
        /// flag is returned.
        /// </summary>
        protected bool UpdateTasks(NodeTaskTemplate template, NodeTaskTemplate source, bool newItem, Guid nodeId)
        {
            var result = UpdateEntity(template, source, newItem, nodeId);
            UpdatePropLinkAttr(template, source, nodeId, newItem);

            return result;
        }
        

        #region Items Updaters

        private bool UpdatePresProps(NodePresentationPropertyTemplate template, NodePresentationPropertyTemplate source, bool newItem, Guid nodeId)
        {
            var result = UpdateEntity(template, source, newItem, nodeId);

            // Branches on the type held after UpdateEntity. Any other type gets only the field
            // copy.
            if (source.PropType == EPresPropType.Static)
                result |= UpdateStatic(template, source, newItem);            
            else if (source.PropType == EPresPropType.DynamicSinglePres)
                result |= UpdateDynSinglePres(template, source, newItem);            
            else if (source.PropType == EPresPropType.DynamicSingleProp)
                result |= UpdateDynSingleProp(template, source, newItem);
            else if (source.PropType == EPresPropType.SinglePresLink)
                result |= UpdateSinglePresLink(template, source, newItem);

            return result;
        }


        #region Static Props

        /// <summary>
        /// Re-points the bound node property to the instance's id; a template without a property,
        /// or one that no longer resolves, leaves it null.
        /// </summary>
        private bool UpdateStatic(NodePresentationPropertyTemplate template, NodePresentationPropertyTemplate source, bool newItem)
        {
            bool result = false;
            var propId = template.NodePropertyId == null ? (Guid?)null : FindProperty(template.NodePropertyId.Value);
            if (newItem)
            {
                source.NodePropertyId = propId;
            }
            else
            {
                if (source.NodePropertyId != propId)
                {
                    source.NodePropertyId = propId;
                    result = true;
                }
            }

            return result;
        }

        #endregion

        #region Dynamic Previews


        private bool UpdateDynSinglePres(NodePresentationPropertyTemplate template, NodePresentationPropertyTemplate source, bool newItem)
        {
            // LinkedNodeId on the template side holds a node TemplateId, so the lookup matches on
            // TemplateId and stores the instance node's Id.
            var linkedNode = _templateInstance.GetCollection<INodeTemplate>().FirstOrDefault(n => n.TemplateId == template.LinkedNodeId);
            bool result = false;
            Guid? linkedNodeId = null;
            Guid? propId = null;
            // Both ids stay null unless the node and its presentation both resolve, so a
            // half-found link clears both fields.
            if (linkedNode != null && linkedNode.PresentationTemplates != null)
            {
                var linkedPres = linkedNode.PresentationTemplates.FirstOrDefault(p => p.TemplateId == template.NodePresentationId);
                if (linkedPres != null)
                {
                    propId = linkedPres.Id;
                    linkedNodeId = linkedNode.Id;
                }
            }

            if (newItem)
            {
                source.LinkedNodeId = linkedNodeId;
                source.NodePresentationId = propId;
            }
            else
            {
                if (source.LinkedNodeId != linkedNodeId)
                {
                    source.LinkedNodeId = linkedNodeId;
                    result = true;
                }

                if (source.NodePresentationId != propId)
                {
                    source.NodePresentationId = propId;
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Same resolution as the presentation case, but NodePresentationId is matched against the
        /// linked node's property templates and the result lands in NodePropertyId.
        /// </summary>
        private bool UpdateDynSingleProp(NodePresentationPropertyTemplate template, NodePresentationPropertyTemplate source, bool newItem)
        {
            var linkedNode = _templateInstance.GetCollection<INodeTemplate>().FirstOrDefault(n => n.TemplateId == template.LinkedNodeId);
            bool result = false;
            Guid? linkedNodeId = null;
            Guid? propId = null;
            if (linkedNode != null && linkedNode.PropertyTemplates != null)
            {
                var linkedProp = linkedNode.PropertyTemplates.FirstOrDefault(p => p.TemplateId == template.NodePresentationId);
                if (linkedProp != null)
                {
                    propId = linkedProp.Id;
                    linkedNodeId = linkedNode.Id;
                }
            }

            if (newItem)
            {
                source.LinkedNodeId = linkedNodeId;
                source.NodePropertyId = propId;
                // The templated-link flag is set only for new items; for existing items it is left
                // untouched here.
                source.IsTemplatedLink = linkedNodeId != null && propId != null;
            }
            else
            {
                if (source.LinkedNodeId != linkedNodeId)
                {
                    source.LinkedNodeId = linkedNodeId;
                    result = true;
                }

                if (source.NodePropertyId != propId)
                {
                    source.NodePropertyId = propId;
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Like UpdateDynSinglePres, but it also keeps IsTemplatedLink in step for existing items.
        /// </summary>
        private bool UpdateSinglePresLink(NodePresentationPropertyTemplate template, NodePresentationPropertyTemplate source, bool newItem)
        {
            var linkedNode = _templateInstance.GetCollection<INodeTemplate>().FirstOrDefault(n => n.TemplateId == template.LinkedNodeId);
            bool result = false;
            Guid? linkedNodeId = null;
            Guid? propId = null;
            if (linkedNode != null && linkedNode.PresentationTemplates != null)
            {
                var linkedPres = linkedNode.PresentationTemplates.FirstOrDefault(p => p.TemplateId == template.NodePresentationId);
                if (linkedPres != null)
                {
                    propId = linkedPres.Id;
                    linkedNodeId = linkedNode.Id;
                }
            }

            if (newItem)
            {
                source.LinkedNodeId = linkedNodeId;
                source.NodePresentationId = propId;
                source.IsTemplatedLink = linkedNodeId != null && propId != null;
            }
            else
            {
                // When the link resolves, ids and the flag are forced to the template's. When it
                // does not, only a templated link is cleared, so a link that was not marked
                // templated survives.
                if (linkedNodeId != null && propId != null)
                {
                    if (source.LinkedNodeId != linkedNodeId)
                    {
                        source.LinkedNodeId = linkedNodeId;
                        result = true;
                    }
                    if (source.NodePresentationId != propId)
                    {
                        source.NodePresentationId = propId;
                        result = true;
                    }
                    if (!source.IsTemplatedLink)
                    {
                        source.IsTemplatedLink = true;
                        result = true;
                    }
                }
                else
                {
                    if(source.IsTemplatedLink)
                    {
                        source.IsTemplatedLink = false;
                        source.LinkedNodeId = null;
                        source.NodePresentationId = null;
                        result = true;
                    }

                }
            }

            return result;
        }


        #endregion
        #endregion

        #endregion
        
        #endregion        

        /// <summary>
        /// Passes straight to the base copy, including the names of fields to leave out.
        /// </summary>
        protected override bool UpdateEntity<TTemplate, TObj>(TTemplate template, TObj obj, bool newItem, Guid nodeId, params string[] exceptFields)
        {                        
            return base.UpdateEntity(template, obj, newItem, nodeId, exceptFields);
        }

        /// <summary>
        /// The returned flag comes from OnInnerUpdate alone; the result of OnUpdateBinds is not
        /// added to it.
        /// </summary>
        protected override bool OnUpdate(INodeTemplate template, INodeTemplate obj, bool newItem, Guid nodeId, INativeTemplateProvider templateProvider = null)
        {
            bool retVal = OnInnerUpdate(template, obj, newItem, nodeId);
            
            OnUpdateBinds(template, obj, newItem, nodeId);
            return retVal;                
        }


        /// <summary>
        /// Second pass that resolves cross-references once the instance structure exists. Each
        /// template item is paired with the instance item whose TemplateId equals its Id, and
        /// template items without a partner are skipped.
        /// </summary>
        protected bool OnUpdateBinds(INodeTemplate template, INodeTemplate obj, bool newItem, Guid nodeId)
        {            
            bool retVal = false;          
            if (template.TaskTemplates != null)
            {
                foreach (var taskTemp in template.TaskTemplates)
                {
                    // obj.TaskTemplates is read without a null check whenever the template has
                    // tasks.
                    NodeTaskTemplate task = obj.TaskTemplates.FirstOrDefault(t => t.TemplateId == taskTemp.Id);
                    if (task != null)
                    {
                        // Reconciles this task's alias collection with the template's, running
                        // UpdateTaskAlias for each alias.
                        retVal |= UpdateCollection(taskTemp.Aliases, task, s => s.Aliases, newItem, nodeId,
                            true, (template1, source, isnew, guid) => UpdateTaskAlias(template1, source, isnew, guid));
                    }
                }
            }

            if (template.PresentationTemplates != null)
            {
                foreach (var presTemp in template.PresentationTemplates)
                {

                    NodePresentationTemplate source = obj.PresentationTemplates.FirstOrDefault(p => p.TemplateId == presTemp.Id);
                    if (source != null)
                    {
                        // Reconciles presentation properties, where UpdatePresProps dispatches on
                        // each property's type to resolve its links.
                        retVal |= UpdateCollection(presTemp.PresentationProperties, source, s => s.PresentationProperties, newItem, nodeId,
                        true, (template1, source1, isnew, guid) => UpdatePresProps(template1, source1, isnew, guid));
                    }
                }
            }

            // Recurses into matching child nodes with the same newItem and nodeId, so links are
            // resolved through the whole subtree.
            if (template.Children != null)
            {
                foreach (var childTemp in template.Children)
                {
                    // A template child with no matching child in the instance is skipped.
                    NodeTemplateInstance source = obj.Children.FirstOrDefault(chi => chi.TemplateId == childTemp.Id);
                    
                    if (source != null)
                        retVal |= OnUpdateBinds(childTemp, source, newItem, nodeId);
                }
            }

            return retVal;            
        }

        /// <summary>
        /// Pairs each template property with the instance property whose TemplateId equals its Id
        /// and refreshes that pair's link attribute. Template properties without a partner are
        /// skipped.
        /// </summary>
        private void UpdatePropertiesPropLinks(IEnumerable<NodePropertyTemplate> templateProps,
            IEnumerable<NodePropertyTemplate> sourceProps, Guid nodeId, bool newItem)
        {
            {
                foreach (var templ in templateProps)
                {
                    var sourceProp = sourceProps.FirstOrDefault(pt => pt.TemplateId == templ.Id);
                    if (sourceProp != null)
                    {
                        UpdatePropLinkAttr(templ, sourceProp, nodeId, newItem);
                    }
                }
            }
        }
    }
}
