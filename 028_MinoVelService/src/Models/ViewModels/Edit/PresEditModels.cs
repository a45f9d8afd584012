/*
 * Holds the view models used to edit an object's views and their property bindings. PresEditModel
 * carries the shared fields. PresEditResult is the edited form that comes back with change flags,
 * and FullPresEditModel is the populated editor form built by its static factories. CreateForNode
 * calls CreateForInline once per view template on a template; CreateForInline turns each view
 * property template into a FullPresPropEditModel through Create. Create then picks an Init helper
 * by PropType, and that helper resolves the binding against the node hierarchy's collection data.
 * CreateForTemplate builds a non-editable form from a bare view template, with no object data.
 */
namespace MinoVel.Service.Models.ViewModels.Edit
{
    using MinoVel.Core.Common;
    using MinoVel.Entities;
    using MinoVel.Entities.Main;
    using MinoVel.Entities.Common;
    using MinoVel.Entities.Interfaces;
    using MinoVel.Entities.Templates;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MinoVel.Service.ViewModels.Edit;
    using MinoVel.Infrastructure.Hierarchy;
    using MinoVel.Infrastructure.Security;
    using MinoVel.Service.Interfaces;

    public class PresEditModel
    {
        public string TemplateId { get; set; }

        public Guid OriginalTemplateId { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string TemplateUrl { get; set; }

        public bool IsHidden { get; set; }

        public bool IsDefault { get; set; }

        public bool IsReport { get; set; }

        public string PresContent { get; set; }

        public int PresOrder { get; set; }

        public bool IsSystem { get; set; }

        public bool NoInherit { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Carries the edited state of one view back from the client. IsNew, IsDeleted,
    /// NeedUpdateTemplate and CreateNewTemplate flag the action wanted, and NewTemplateName names
    /// the template to create when CreateNewTemplate is set.
    /// </summary>
    public class PresEditResult : PresEditModel, IHasAccessListResult
    {
        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }

        public bool NeedUpdateTemplate { get; set; }

        public bool CreateNewTemplate { get; set; }

        public string NewTemplateName { get; set; }

        public IEnumerable<TagEditResult> Tags { get; set; }

        public IEnumerable<TagEditResult> TemplatedTags { get; set; }

        public PresentationTemplate OriginalTemplate { get; set; }

        public IEnumerable<PresPropEditResult> Properties { get; set; }

        public AccessControlRecord TemplateAccessList { get; set; }

        public bool AclChanged { get; set; }

        // HasAccessListResult
        public IEnumerable<AccessControlResult> AccessControlList { get; set; }
    }

    public class FullPresEditModel : PresEditModel
    {
        /// <summary>
        /// Because the constructor is private, instances can only be made through the static
        /// factories below.
        /// </summary>
        private FullPresEditModel()
        {
        }

        public IEnumerable<FullPresPropEditModel> Properties { get; set; }

        public bool CantEditTemplate { get; set; }

        public IEnumerable<string> Tags { get; set; }

        public IEnumerable<string> TemplatedTags { get; set; }

        public string TemplateName { get; set; }

        public IEnumerable<FullAccessControlModel> AccessControlList { get; set; }

        /// <summary>
        /// Builds the editor view of one view instance on an object. pres may be null when the object
        /// has no stored view yet; Tags, Properties and the access list then take no values from it.
        /// </summary>
        internal static FullPresEditModel CreateForInline(NodePresentationTemplate presInstance, bool canEditTemplate, NodeHierarchy node, Dictionary<Guid, string> presTmpls, IWebCache webCache, NodePresentation pres, ISecurityProvider securityProvider, bool innerTemplate = false)
        {
            if (presInstance == null)
            {
                throw new ArgumentNullException("presInstance");
            }

            // TemplateId holds the view instance id as text, while OriginalTemplateId and
            // TemplateUrl point at the source template. CantEditTemplate is the inverse of
            // canEditTemplate. IsReport is true when the instance has a "Report" tag template.
            var result = new FullPresEditModel
            {
                DisplayName = presInstance.DisplayName,
                TemplateId = presInstance.Id.ToString(),
                OriginalTemplateId = presInstance.OriginalTemplateId,
                CantEditTemplate = !canEditTemplate,
                IsDefault = presInstance.IsDefault,
                IsHidden = presInstance.IsHidden,
                IsReport = presInstance.HasTagTemplate("Report"),
                IsSystem = false,
                TemplateName = FullNodeEditModel.GetTemplateName(webCache, presTmpls, presInstance.OriginalTemplateId),
                TemplateUrl = string.Format("Tree/GetPresentationTemplate?templateId={0}", presInstance.OriginalTemplateId),
                PresContent = presInstance.Content,
                PresOrder = presInstance.PresOrder,
                TemplatedTags = presInstance.TagTemplates != null ? presInstance.TagTemplates.Select(t => t.Name).Distinct() : null,
                Tags = pres != null && pres.Tags != null ? pres.Tags.Select(t => t.Name).Distinct() : null,
                Properties = presInstance.PresentationProperties != null ? presInstance.PresentationProperties.Select(p => FullPresPropEditModel.Create(p, pres?.Properties?.FirstOrDefault(pp => pp.TemplateId == p.Id), node, innerTemplate))
                    .OrderBy(p => p.Name, new NumberedStringComparer()) : null,
                AccessControlList = (pres != null ? FullAccessControlModel.CreateForNodePresentation(pres, webCache, securityProvider) : null) ?? Array.Empty<FullAccessControlModel>(),
            };

            return result;
        }

        internal static IEnumerable<FullPresEditModel> CreateForNode(Node node, NodeHierarchy fullObj, INodeTemplate template, bool canEditTemplate, Dictionary<Guid, string> presTmpls, IWebCache webCache, ISecurityProvider securityProvider, bool innerTemplate = false)
        {
            // A template with no view templates yields an empty array rather than null. The
            // template itself must not be null, because it is dereferenced directly.
            if (template.PresentationTemplates == null)
            {
                return new FullPresEditModel[] { };
            }

            var result = new List<FullPresEditModel>();

            foreach (var nodePresentationTemplate in template.PresentationTemplates)
            {
                // Picks the object's first stored view built from this view template. When there
                // is none, pres is null and CreateForInline fills only the template-derived
                // fields. The stored views come from node, but bindings are resolved against
                // fullObj.
                var pres = node.Presentations != null ? node.Presentations.FirstOrDefault(p => p.TemplateId == nodePresentationTemplate.Id) : null;
                var inline = CreateForInline(nodePresentationTemplate, canEditTemplate, fullObj, presTmpls, webCache, pres, securityProvider, innerTemplate);
                result.Add(inline);
            }

            return result;
        }

        internal static FullPresEditModel CreateForTemplate(PresentationTemplate template)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            FullPresEditModel result;
            try
            {
                // Unlike CreateForInline, this leaves TemplateId, Tags and the access list unset,
                // always sets CantEditTemplate to true, and does not de-duplicate TemplatedTags.
                result = new FullPresEditModel
                {
                    DisplayName = template.DisplayName,
                    OriginalTemplateId = template.Id,
                    CantEditTemplate = true,
                    IsReport = template.HasTagTemplate("Report"),
                    IsSystem = false,
                    TemplateUrl = string.Format("Tree/GetPresentationTemplate?templateId={0}", template.Id),
                    PresContent = template.Content,
                    TemplatedTags = template.TagTemplates != null ? template.TagTemplates.Select(t => t.Name) : null,
                    Properties = template.PresentationProperties != null ? template.PresentationProperties.Select(FullPresPropEditModel.CreateForTemplate)
                        .OrderBy(p => p.Name, new NumberedStringComparer()) : null,
                };
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }
    }

    /// <summary>
    /// Describes one view property binding. Which of the source and id fields get filled depends on
    /// PropertyType; the rest stay null, or 0 for the level fields.
    /// </summary>
    public abstract class PresPropEditModel
    {
        public string Id { get; set; }

        public string TemplateId { get; set; }

        public string Description { get; set; }

        public string Name { get; set; }

        public string PropertyId { get; set; }

        public EPropArchType ArchiveType { get; set; }

        public string PresentationSource { get; set; }

        public string PresentationId { get; set; }

        public string PropertySource { get; set; }

        public string NodeSource { get; set; }

        public string NodeId { get; set; }

        public string AliasObjectName { get; set; }

        public EPresPropType PropertyType { get; set; }

        public int? MaxLevel { get; set; }

        public int? MinLevel { get; set; }

        public ERelaitiveType RelaitiveType { get; set; }

        public bool LockEditBinding { get; set; }
    }

    /// <summary>
    /// Path is the dotted text shown to the user for the resolved binding, and PathDescription is
    /// the bound property's description when there is one.
    /// </summary>
    public class FullPresPropEditModel : PresPropEditModel
    {
        public string Path { get; set; }

        public string PathDescription { get; set; }

        public static FullPresPropEditModel CreateForTemplate(PresentationPropertyTemplate presProp)
        {
            // Built from the template alone, so Id and every binding field stay unset.
            return new FullPresPropEditModel
            {
                TemplateId = presProp.Id.ToString(),
                Description = presProp.Description,
                Name = presProp.Name,
                ArchiveType = presProp.PropArchType,
                PropertyType = presProp.PropType,
                AliasObjectName = presProp.AliasObjectName
            };
        }

        public static FullPresPropEditModel Create(NodePresentationPropertyTemplate presProp, PresentationProperty npresProp, NodeHierarchy node, bool innerTemplate = false)
        {
            var result = new FullPresPropEditModel
            {
                Id = presProp.Id.ToString(),
                TemplateId = presProp.TemplateId.ToString(),
                Name = presProp.Name,
                Description = presProp.Description,
                ArchiveType = presProp.PropArchType,
                PropertyType = presProp.PropType,
                AliasObjectName = presProp.AliasObjectName
            };

            // Both DynamicListPres and ListPresLink go through InitDynListPres. Any PropType not
            // listed here leaves the binding fields unset.
            switch (presProp.PropType)
            {
                case EPresPropType.Static:
                    {
                        result.InitStaticProp(presProp, node);
                        break;
                    }
                case EPresPropType.DynamicSinglePres:
                    {
                        result.InitDynSinglePres(presProp, node);
                        break;
                    }
                case EPresPropType.DynamicSingleProp:
                    {
                        result.InitDynSingleProp(presProp, node);
                        break;
                    }
                case EPresPropType.DynamicListPres:
                    {
                        result.InitDynListPres(presProp);
                        break;
                    }
                case EPresPropType.DynamicListProp:
                    {
                        // These values come from the property's own attributes, while the
                        // list-view case reads template attributes through GetTmplAttrValueString.
                        // A missing RelaitiveType falls back to the enum's default value.
                        result.NodeSource = presProp.GetAttrValueString("NodeSource");
                        result.PropertySource = presProp.GetAttrValueString("PropertySource");
                        result.RelaitiveType = presProp.GetAttrValueEnum<ERelaitiveType>("RelaitiveType").GetValueOrDefault();
                        result.MaxLevel = presProp.GetAttrValue<int>("MaxLevel");
                        result.MinLevel = presProp.GetAttrValue<int>("MinLevel");
                        break;
                    }
                case EPresPropType.SinglePresLink:
                    {
                        result.InitSinglePresLink(presProp, node, innerTemplate);
                        break;
                    }
                case EPresPropType.ListPresLink:
                    {
                        result.InitDynListPres(presProp);
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// Needs both LinkedNodeId and NodePropertyId. It finds the first collection node whose
        /// TemplateId equals LinkedNodeId, and then that node's first property whose TemplateId
        /// equals NodePropertyId. If any step finds nothing, the method returns and leaves all
        /// fields unset. NodeId and PresentationId take the instance Ids of the node and property.
        /// For example, a node named Pump1 with a property named Pressure gives the Path
        /// "Pump1.Pressure".
        /// </summary>
        private void InitDynSingleProp(NodePresentationPropertyTemplate presProp, NodeHierarchy node)
        {
            if (!presProp.NodePropertyId.HasValue || !presProp.LinkedNodeId.HasValue)
            {
                return;
            }

            var linkedNode = node.GetCollectionData().FirstOrDefault(n => n.TemplateId == presProp.LinkedNodeId);
            if (linkedNode == null || linkedNode.Properties == null)
            {
                return;
            }

            var property = linkedNode.Properties.FirstOrDefault(p => p.TemplateId == presProp.NodePropertyId);
            if (property == null)
            {
                return;
            }

            this.NodeId = linkedNode.Id.ToString();
            this.PresentationId = property.Id.ToString();
            this.Path = string.Format("{0}.{1}", linkedNode.DisplayName, property.DisplayName);
            this.PathDescription = property.Description;
        }

        private void InitStaticProp(NodePresentationPropertyTemplate presProp, NodeHierarchy node)
        {
            // The guard checks NodePropertyId, which the lookup below uses.
            if (!presProp.NodePropertyId.HasValue)
            {
                return;
            }

            // Searches the properties of every collection node, skipping nodes whose Properties is
            // null, and takes the first whose TemplateId matches. Because of that, the binding
            // does not depend on which node holds the property.
            var property = node.GetCollectionData().Where(n => n.Properties != null).SelectMany(n => n.Properties).FirstOrDefault(f => f.TemplateId == presProp.NodePropertyId);
            if (property == null)
            {
                return;
            }

            // PropertyId stores the property's template id, not its instance id, and Path is only
            // the property's display name.
            this.PropertyId = property.TemplateId.ToString();
            this.Path = property.DisplayName;
            this.PathDescription = property.Description;
        }

        /// <summary>
        /// Resolves the linked node and view the same way InitDynSingleProp resolves the node and
        /// property. Unlike that method, it stores the template ids of the node and view in NodeId
        /// and PresentationId.
        /// </summary>
        private void InitDynSinglePres(NodePresentationPropertyTemplate presProp, NodeHierarchy node)
        {
            if (!presProp.NodePresentationId.HasValue || !presProp.LinkedNodeId.HasValue)
            {
                return;
            }

            var linkedNode = node.GetCollectionData().FirstOrDefault(n => n.TemplateId == presProp.LinkedNodeId);
            if (linkedNode == null || linkedNode.Presentations == null)
            {
                return;
            }

            var pres = linkedNode.Presentations.FirstOrDefault(p => p.TemplateId == presProp.NodePresentationId);
            if (pres == null)
            {
                return;
            }

            this.NodeId = linkedNode.TemplateId.ToString();
            this.PresentationId = pres.TemplateId.ToString();
            this.Path = string.Format("{0}.{1}", linkedNode.DisplayName, pres.DisplayName);
        }

        /// <summary>
        /// Reads the sources from template attributes and needs no node. Path is set only when both
        /// are non-empty; for example, "Pumps" and "Chart" give "Pumps.Chart". Otherwise Path stays
        /// null.
        /// </summary>
        private void InitDynListPres(NodePresentationPropertyTemplate presProp)
        {
            NodeSource = presProp.GetTmplAttrValueString("NodeSource");
            PresentationSource = presProp.GetTmplAttrValueString("PresentationSource");

            if (!string.IsNullOrEmpty(NodeSource) && !string.IsNullOrEmpty(PresentationSource))
            {
                Path = $"{NodeSource}.{PresentationSource}";
            }
        }

        private void InitSinglePresLink(NodePresentationPropertyTemplate presProp, NodeHierarchy node, bool innerTemplate = false)
        {
            // Follows the same lookup as InitDynSinglePres. Each early return happens before
            // LockEditBinding is assigned, so an unresolved link stays unlocked even when
            // innerTemplate is true.
            if (!presProp.NodePresentationId.HasValue || !presProp.LinkedNodeId.HasValue)
            {
                return;
            }

            var linkedNode = node.GetCollectionData().FirstOrDefault(n => n.TemplateId == presProp.LinkedNodeId);
            if (linkedNode == null || linkedNode.Presentations == null)
            {
                return;
            }

            var pres = linkedNode.Presentations.FirstOrDefault(p => p.TemplateId == presProp.NodePresentationId);
            if (pres == null)
            {
                return;
            }

            this.NodeId = linkedNode.TemplateId.ToString();
            this.PresentationId = pres.TemplateId.ToString();
            this.Path = string.Format("{0}.{1}", linkedNode.DisplayName, pres.DisplayName);

            // Locks the binding against editing when the link comes from the template or the view
            // belongs to an inner template.
            this.LockEditBinding = presProp.IsTemplatedLink || innerTemplate;
        }
    }

    /// <summary>
    /// Returned per view property. IsNew and IsDeleted mark added or removed properties, and
    /// BindChanged marks a changed binding.
    /// </summary>
    public class PresPropEditResult : PresPropEditModel
    {
        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }

        public bool BindChanged { get; set; }
    }
}
