/*
 * Builds the node editing view. FullNodeEditModel gathers a node's fields, icon, tags, properties,
 * presentations, tasks and access lists from the node, its hierarchy, its template and the web
 * cache. NodeEditResult carries the edited state back with change flags and lookup helpers over
 * nested items. CreateModels walks a hierarchy and calls Create for the root and for qualifying
 * child nodes, keyed by node id, applying the root's permissions to each.
 */
using MinoVel.Core.Common;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.ViewModels.Edit;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class NodeEditModel
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string ParentId { get; set; }
        public bool NoInherit { get; set; }

        public string TemplateId { get; set; }

        /// <summary>
        /// Set to Guid.Empty when the node has no original template.
        /// </summary>
        public Guid OriginalTemplateId { get; set; }
        public string TemplateDisplayName { get; set; }
        public string TemplateDescription { get; set; }

        public string TemplatedIconContent { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public class FullNodeEditModel : NodeEditModel
    {
        public IEnumerable<FullPropEditModel> Properties { get; set; }
        public IEnumerable<FullPresEditModel> Presentations { get; set; }
        public IEnumerable<FullTaskEditModel> Tasks { get; set; }

        public IEnumerable<string> Tags { get; set; }
        public IEnumerable<string> TemplatedTags { get; set; }
        public IEnumerable<string> ChildTags { get; set; }

        public IEnumerable<FullAccessControlModel> AccessControlList { get; set; }
        public IEnumerable<FullAccessControlModel> TemplateAccessControlList { get; set; }

        public IEnumerable<FullAccessControlModel> ParentAccessControlList { get; set; }

        public bool CanEditRights { get; set; }

        public bool CanEditTemplate { get; set; }

        /// <summary>
        /// The private constructor leaves Create as the only way to build an instance, so every
        /// model is filled from a node and a template.
        /// </summary>
        private FullNodeEditModel()
        { }

        /// <summary>
        /// obj and template must not be null, and webCache is needed when obj has a parent.
        /// TemplateId comes from the template argument, while TemplateDisplayName is looked up from
        /// obj.OriginalTemplateId, so the two can name different templates.
        /// </summary>
        internal static FullNodeEditModel Create(Node obj, NodeHierarchy fullObj
                , INodeTemplate template, bool canEditTemplate, bool canEditRigths
                , Dictionary<Guid, string> nativeTmpls, IWebCache webCache, ISecurityProvider securityProvider
                , INativeTemplateProvider templateProvider, bool innerTemplate = false)
        {
            var model = new FullNodeEditModel();

            model.Id = obj.Id.ToString();
            model.DisplayName = obj.DisplayName;
            model.Description = obj.Description;

            model.ParentId = obj.ParentId?.ToString();
            // Only nodes with a parent get the parent's access list, taken from its cached branch;
            // root nodes get null.
            model.ParentAccessControlList = obj.ParentId != null ? FullAccessControlModel.CreateForNodeCache(webCache.FindBranch(obj.ParentId.Value), webCache, securityProvider) : null;
            model.TemplatedIconContent = GetIcon(template);
            model.TemplateId = template.Id.ToString();
            model.OriginalTemplateId = obj.OriginalTemplateId ?? Guid.Empty;
            model.TemplateDisplayName = GetTemplateName(webCache, nativeTmpls, obj.OriginalTemplateId);
            model.TemplateDescription = template.Description;

            model.CanEditTemplate = canEditTemplate;
            model.CanEditRights = canEditRigths;

            // Tag names are de-duplicated and sorted with NumberedStringComparer. The result stays
            // null, not empty, when the node has no tag collection.
            model.Tags = obj.Tags != null ? obj.Tags.Select(t => t.Name).Distinct().OrderBy(d => d, new System.NumberedStringComparer()).ToArray() : null;

            model.TemplatedTags = template.TagTemplates != null ? template.TagTemplates.Distinct().Select(t => t.Name).OrderBy(d => d, new System.NumberedStringComparer()).ToArray() : null;
            // Properties, Presentations and Tasks are deferred OrderBy sequences, so they are
            // sorted, and their sources re-enumerated, each time they are read.
            model.Properties = FullPropEditModel.CreateModels(obj, fullObj, template, templateProvider, webCache, securityProvider, innerTemplate).OrderBy(d => d.DisplayName, new System.NumberedStringComparer());
            model.Presentations = FullPresEditModel.CreateForNode(obj, fullObj, template, canEditTemplate, nativeTmpls, webCache, securityProvider).OrderBy(d => d.DisplayName, new System.NumberedStringComparer());
            model.Tasks = FullTaskEditModel.CreateCollection(obj, fullObj, template, canEditTemplate, nativeTmpls, webCache, innerTemplate).OrderBy(d => d.DisplayName, new System.NumberedStringComparer());
            // The node's own list falls back to an empty array when CreateForNode yields null,
            // while the template list is kept as returned. The expression template as Node is null
            // when the template is not a Node.
            model.AccessControlList = FullAccessControlModel.CreateForNode(obj, webCache, securityProvider) ?? Array.Empty<FullAccessControlModel>();
            model.TemplateAccessControlList = FullAccessControlModel.CreateForNode(template as Node, webCache, securityProvider);

            model.NoInherit = obj.NoInherit;
            return model;
        }

        private static string GetIcon(INodeTemplate template)
        {
            if (string.IsNullOrEmpty(template.TemplatedIconContent))
                return "icon://node";
            else
                if (!SystemIcons.IsSystem(template.TemplatedIconContent) && !Regex.IsMatch(template.TemplatedIconContent, @"^data:(.+);base64,(.+)"))
                return "data:image/png;base64," + template.TemplatedIconContent;
            else return template.TemplatedIconContent;
        }
        /// <summary>
        /// Returns one model per processed node, keyed by node id string. Rights editing is allowed
        /// for every model when the root's object permission has SetPermissions.
        /// </summary>
        internal static Dictionary<string, FullNodeEditModel> CreateModels(NodeHierarchy obj, INodeTemplate template, 
            EPermissionType objPermission, EPermissionType objTmplPermission,
            Dictionary<Guid, string> nativeTmpls, IWebCache webCache, ISecurityProvider securityProvider,
            INativeTemplateProvider templateProvider, bool innerTemplate = false)
        {
            var result = new Dictionary<string, FullNodeEditModel>();
            //шаблон объекта
            var tmpls = template.GetCollection().ToList();

            //если шаблона объекта разрешеняется редактирование, то и шаблону - разрешается
            var allowEditTmpl = objTmplPermission.HasFlag(EPermissionType.Edit);
            var allowEditRights = objPermission.HasFlag(EPermissionType.SetPermissions);

            foreach (var item in obj.GetCollectionWrapper())
            {
                var childNode = item.Source.Data;
                // The root is always processed. Any other node is skipped when it has no template
                // or its TemplateId equals its OriginalTemplateId, and EnumerateChildren is
                // cleared on its wrapper item before moving on.
                if (childNode.Id != obj.Id && (childNode.TemplateId == null || childNode.OriginalTemplateId == childNode.TemplateId))
                {
                    item.EnumerateChildren = false;
                    continue;
                }

                // The node's template must be in the root template's collection; otherwise the
                // method throws, so one unresolved node aborts the whole build.
                var curTmpl = tmpls.FirstOrDefault(t => t.Id == item.Source.Data.TemplateId);
                if (curTmpl == null)
                    throw new Exception($"Не найден шаблон {item.Source.Data.TemplateId}");

                // Dictionary.Add throws on a repeated key, so each node id must appear only once
                // in the walk. Every model is built with the root hierarchy as fullObj.
                result.Add(item.Source.Data.Id.ToString(), Create(item.Source.Data, obj, curTmpl,
                    allowEditTmpl, allowEditRights, nativeTmpls, webCache, securityProvider, templateProvider, innerTemplate));
            }

            return result;
        }

        /// <summary>
        /// Looks in native templates first, then in the node cache, else returns null; a null id
        /// also gives null. An id present in nativeTmpls returns its mapped name without touching
        /// the cache.
        /// </summary>
        internal static string GetTemplateName(IWebCache webCache, Dictionary<Guid, string> nativeTmpls,Guid? templateId)
        {
            if (templateId == null)
                return null;

            if (nativeTmpls.TryGetValue(templateId.Value, out string dispName))
                return dispName;
            var tmpl = webCache.FindNode(templateId.Value);
            if (tmpl != null)
                return tmpl.DisplayName;
            return null;
        }
    }

    public class NodeEditResult : NodeEditModel, INodeEditResult, IHasAccessListResult
    {
        /// <summary>
        /// Every collection starts as an empty list, so callers can add to or enumerate them
        /// without null checks unless a setter later assigns null.
        /// </summary>
        public NodeEditResult()
        {
            this.Properties = new List<PropEditResult>();
            this.Tasks = new List<TaskEditResult>();
            this.Presentations = new List<PresEditResult>();
            this.Items = new List<InnerNodeEditResult>();
            this.Tags = new List<TagEditResult>();
            this.TemplatedTags = new List<TagEditResult>();
            this.ChildTags = new List<TagEditResult>();
            this.AccessControlList = new List<AccessControlResult>();
        }


        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }
        public bool UpdateTemplate { get; set; }
        public bool IsEdited { get; set; }
        public bool IsTmplEdited { get; set; }
        public bool CreateNewTemplate { get; set; }
        public bool TemplateReplaced { get; set; }
        public string NewTemplateName { get; set; }

        public bool AclChanged { get; set; }

        public IEnumerable<PropEditResult> Properties { get; set; }
        public IEnumerable<TaskEditResult> Tasks { get; set; }

        public IEnumerable<PresEditResult> Presentations { get; set; }

        public IEnumerable<InnerNodeEditResult> Items { get; set; }
        public IEnumerable<TagEditResult> Tags { get; set; }
        public IEnumerable<TagEditResult> TemplatedTags { get; set; }
        public IEnumerable<TagEditResult> ChildTags { get; set; }


        public IEnumerable<AccessControlResult> AccessControlList { get; set; }

        public NodeTemplate OriginalTemplate { get; set; }

        public NodeHierarchy Object { get; set; }
        public EPermissionType AllowedPermissions { get; set; }

        /// <summary>
        /// Flattens each inner item's own GetInnerItems into one sequence. It relies on Items being
        /// non-null, which the constructor ensures.
        /// </summary>
        public IEnumerable<InnerNodeEditResult> GetInnerItems()
        {
            return Items.SelectMany(i => i.GetInnerItems());
        }

        /// <summary>
        /// Searches depth-first by client id: this node's properties are checked in order, then
        /// each inner item's FindPropModel. The first match wins, and null means no match anywhere.
        /// </summary>
        public PropEditResult FindPropModel(string clientId)
        {
            if (Properties != null)
            {
                foreach (var item in Properties)
                {
                    if (item.Id == clientId)
                        return item;
                }

            }
            if (Items != null)
            {
                foreach (var item in Items)
                {
                    var childModel = item.FindPropModel(clientId);
                    if (childModel != null)
                        return childModel;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-null result from asking each inner item in order; each item's own
        /// FindInnerModel decides what matches.
        /// </summary>
        public InnerNodeEditResult FindInnerModel(string clientId)
        {
            if (Items == null)
                return null;
            foreach (var item in Items)
            {
                var childModel = item.FindInnerModel(clientId);
                if (childModel != null)
                    return childModel;
            }
            return null;
        }

        /// <summary>
        /// Walks the items the same way as the id overload, but each item applies the predicate.
        /// </summary>
        public InnerNodeEditResult FindInnerModel(Func<InnerNodeEditResult, bool> predicate)
        {
            if (Items == null)
                return null;
            foreach (var item in Items)
            {
                var childModel = item.FindInnerModel(predicate);
                if (childModel != null)
                    return childModel;
            }
            return null;
        }
    }
}
