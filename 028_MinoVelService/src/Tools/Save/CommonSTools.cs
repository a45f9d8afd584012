/*
 * Resolves client-side string ids from an edit model to Guids, and turns edited tags, tag
 * templates, attributes and access lists into lists of domain operations. Each Update method
 * changes the target entity in place and returns one operation for each change. Id lookups go
 * through a shared IdStore, so a client string resolves to the Guid already recorded there.
 * FindProp searches three places in a fixed order and returns the first hit: the root properties,
 * then the nested edit models, then the stored object's collection data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beldeno.Tools;
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Service.Models.ViewModels.Edit;
using MinoVel.Service.ViewModels.Edit;

namespace MinoVel.Service.Tools.Save
{
    internal static class CommonSTools
    {
        /// <summary>
        /// Searches the edit model's own properties by template id or id and returns the matched
        /// property's template id as a Guid. If nothing matches, it converts clientId to a Guid and
        /// searches the stored object's properties by template id or id, returning that property's
        /// TemplateId. Returns null when neither search matches.
        /// </summary>
        public static Guid? FindRootProp(string clientId, NodeEditResult model, IdStore idStore)
        {
            if (model.Properties != null)
            {
                var prop = model.Properties.FirstOrDefault(p =>p.TemplateId == clientId ||p.Id == clientId);
                // GetId throws on a null or empty string, so a matched edit property must carry a
                // template id.
                if (prop != null) return idStore.GetId(prop.TemplateId);
            }
            if (model.Object != null && model.Object.Data.Properties!=null)
            {
                // GetId records clientId on first use, so the store gains an entry even when this
                // search then misses.
                var tmplId = idStore.GetId(clientId);
                var prop = model.Object.Data.Properties.FirstOrDefault(p => p.TemplateId == tmplId || p.Id==tmplId);
                if (prop != null) return prop.TemplateId;
            }
            return null;
        }

        /// <summary>
        /// With a node client id, the inner model is found by that id; without one, it is the first
        /// inner model whose properties contain clientId. NodeId stays null when that inner model
        /// has no template id.
        /// </summary>
        private static FindPropResult FindPropInEditResult(string clientId, NodeEditResult model, IdStore idStore, string nodeCientId = null)
        {
            var inner = String.IsNullOrEmpty(nodeCientId)
                ? model.FindInnerModel(i => i.Properties.Any(p => p.Id == clientId))
                : model.FindInnerModel(nodeCientId);
            if (inner != null)
            {
                var templateId= inner.TemplateId;
                var prop = inner.Properties.FirstOrDefault(p => p.Id == clientId);
                if (prop != null)
                    return new FindPropResult
                    {
                        NodeId = templateId == null ? (Guid?) null : idStore.GetId(templateId),
                        PropId = idStore.GetId(prop.TemplateId)
                    };
            }
            return null;
        }

        /// <summary>
        /// Fallback against the stored object's collection data, skipping the node whose Id equals
        /// the model's own id. It picks the node whose TemplateId matches nodeCientId, or else the
        /// first node holding a property whose template id or id equals the property Guid.
        /// </summary>
        private static FindPropResult FindPropInTemplate(string clientId, NodeEditResult model, IdStore idStore, string nodeCientId = null)
        {
            if (model.Object == null)
                return null;
            IEnumerable<NodeProperty> props = null;
            var propId = idStore.GetId(clientId);
            var mid = idStore.GetId(model.Id);

            Node foundInner;
            if (!String.IsNullOrEmpty(nodeCientId))
            {
                var templateId = (Guid?) idStore.GetId(nodeCientId);
                foundInner = model.Object.GetCollectionData().Where(t => t.Id != mid).FirstOrDefault(t => t.TemplateId == templateId);
            }
            else
            {
                foundInner = model.Object.GetCollectionData().Where(t => t.Id != mid).FirstOrDefault(t => t.Properties != null 
                    && t.Properties.Any(p =>p.TemplateId == propId || p.Id == propId));
            }

            if (foundInner != null)
                props = foundInner.Properties;

            if (props != null)
            {
                // Only a TemplateId match is accepted here. A node chosen through a property Id
                // match therefore yields null unless it also has a TemplateId match.
                var found = props.FirstOrDefault(p => p.TemplateId == propId);
                if (found != null)
                    if (found.TemplateId != null)
                        return new FindPropResult {PropId = (Guid) found.TemplateId, NodeId = foundInner.Id};
            }

            return null;
        }

        public static FindPropResult FindProp(string clientId, NodeEditResult model, IdStore idStore, string nodeCientId = null)
        {
            // The root lookup runs only when no node is named, or when the named node is the model
            // itself. Its result has no NodeId.
            if (String.IsNullOrEmpty(nodeCientId) || model.Id == nodeCientId)
            {
                var root = FindRootProp(clientId, model, idStore);
                if (root != null) return new FindPropResult {PropId = (Guid) root};
            }

            var result = FindPropInEditResult(clientId, model, idStore, nodeCientId);
            if (result != null) return result;

            return FindPropInTemplate(clientId, model, idStore, nodeCientId);
        }

        /// <summary>
        /// Splits on ';', drops repeated entries while keeping first-seen order, and rejoins.
        /// Example: "a;b;a" gives "a;b". Empty entries survive once, so "a;;b;" gives "a;;b".
        /// </summary>
        public static string GetUniqueRoles(string sorceRoles)
        {
            var tags = "";
            if (String.IsNullOrEmpty(sorceRoles))
                return string.Empty;
            var resultArray = sorceRoles.Split(';').Distinct().ToArray();
            for (var i = 0; i < resultArray.Count(); i++)
                tags += i == 0 ? resultArray[i] : ";" + resultArray[i];
            return tags;
        }

        /// <summary>
        /// Unlike GetUniqueRoles, empty entries are discarded. Example: "x;;y;x" plus "z" gives
        /// "x;y;z", and adding "y" gives "x;y". A null or empty newName returns the input
        /// unchanged, even if it is null.
        /// </summary>
        public static string AddToNetVarNames(string netVarNames, string newName)
        {
            if (String.IsNullOrEmpty(newName)) return netVarNames;
            if (netVarNames == null) netVarNames = string.Empty;

            var list = netVarNames.Split(';').Where(s => !String.IsNullOrEmpty(s)).Distinct().ToList();
            if (!list.Contains(newName))
                list.Add(newName);

            return String.Join(";", list);
        }

        /// <summary>
        /// Deleted tags are removed and new tags are added. Null operations returned by the helper
        /// are dropped.
        /// </summary>
        public static IEnumerable<DomainOperation> UpdateTags(IHasTags hasTags,
                                                                        IEnumerable<TagEditResult> tagModels)
        {
            var result = new List<DomainOperation>();
            if (tagModels == null || hasTags == null) return result;
            if (hasTags.Tags == null) hasTags.Tags = new List<Tag>();
            foreach (var tagModel in tagModels)
            {
                DomainOperation operation;
                if (tagModel.IsDeleted) operation = EntityHelper.RemoveTag(hasTags, tagModel.Name);
                else
                {
                    // A tag that is neither deleted nor new is left alone and produces no
                    // operation.
                    if (!tagModel.IsNew) continue;
                    operation = EntityHelper.AddTag(hasTags, tagModel.Name, true);
                }
                if (operation != null)
                    result.Add(operation);
            }
            return result;
        }
        /// <summary>
        /// Same pattern as UpdateTags, applied to the tag template collection.
        /// </summary>
        public static IEnumerable<DomainOperation> UpdateTmplTags(this IHasTagTemplates hasTags, IEnumerable<TagEditResult> tagModels)
        {
            var result = new List<DomainOperation>();
            if (tagModels == null || hasTags == null) return result;
            if (hasTags.TagTemplates == null) hasTags.TagTemplates = new List<TagTemplate>();
            foreach (var tagModel in tagModels)
            {
                DomainOperation operation;
                if (tagModel.IsDeleted) operation = EntityHelper.RemoveTagTemplate(hasTags, tagModel.Name);
                else
                {
                    if (!tagModel.IsNew) continue;
                    operation = EntityHelper.AddTagTemplate(hasTags, tagModel.Name, true);
                }
                if (operation != null)
                    result.Add(operation);
            }
            return result;
        }

        /// <summary>
        /// Depth-first search that checks each node before its children and returns the first
        /// template whose Id matches, or null.
        /// </summary>
        public static INodeTemplate FindNodeTemplateInHier(this INodeTemplate template, Guid nodeId)
        {
            if (template.Id == nodeId) return template;
            INodeTemplate result = null;
            foreach (var tmpl in template.Children)
            {
                result = FindNodeTemplateInHier(tmpl, nodeId);
                if (result != null) break;
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the access list by matching edited entries to existing records on GroupId.
        /// Changed records are edited, groups with rights and no existing record get new records,
        /// and any record that is not kept is deleted. The list is then replaced.
        /// </summary>
        public static IEnumerable<NodeDomainOperation> UpdateAcl(IHasAccessList hasAcl, IHasAccessListResult aclModel, Guid nodeId)
        {
            var result = new List<NodeDomainOperation>();
            // When AclChanged is false, nothing is applied, including the NoInherit flag.
            if (!aclModel.AclChanged) return result;
            // The NoInherit change is applied and recorded only when the entity is also an
            // IDomainEntity.
            if (hasAcl.NoInherit != aclModel.NoInherit && hasAcl is IDomainEntity)
            {
                hasAcl.NoInherit = aclModel.NoInherit;
                result.Add(new NodeDomainOperation(DomainOperation.CreateForEdit(hasAcl as IDomainEntity), nodeId));
            }
            if (hasAcl.AccessControlList == null) hasAcl.AccessControlList = new List<AccessControlRecord>();
            // Working copy of the records. Each kept record is removed from it, so whatever
            // remains at the end gets a delete operation.
            var controlList = hasAcl.AccessControlList.ToListIfNot();
            var resultControlList = new List<AccessControlRecord>();
            foreach (var editResult in aclModel.AccessControlList)
            {
                var controlRecord = controlList.FirstOrDefault(e => e.GroupId == editResult.GroupId);
                if (controlRecord != null)
                {
                    var allow = editResult.Allow.ToModel();
                    var denied = editResult.Denied.ToModel();
                    // An entry with zero allowed and zero denied rights leaves the record in
                    // controlList. Example: a record at allow 3, deny 0 that is edited to 0/0 ends
                    // up deleted.
                    if (allow != 0 || denied != 0)
                    {
                        controlList.Remove(controlRecord);
                        resultControlList.Add(controlRecord);
                        if (controlRecord.Allowed != allow || controlRecord.Denied != denied)
                        {
                            controlRecord.Allowed = allow;
                            controlRecord.Denied = denied;
                            result.Add(new NodeDomainOperation(DomainOperation.CreateForEdit(controlRecord), nodeId));
                        }
                    }
                }
                else
                {
                    var newRecord = new AccessControlRecord
                    {
                        Id = Guid.NewGuid(),
                        SourceId = hasAcl.Id,
                        CreationTime = DateTime.UtcNow,
                        GroupId = editResult.GroupId,
                        Allowed = editResult.Allow.ToModel(),
                        Denied = editResult.Denied.ToModel()
                    };
                    // A new record with no rights at all is discarded and produces no operation.
                    if (newRecord.Allowed != 0 || newRecord.Denied != 0)
                    {
                        resultControlList.Add(newRecord);
                        result.Add(new NodeDomainOperation(DomainOperation.CreateForAdd(newRecord), nodeId));
                    }
                }
            }
            // Records for groups missing from the edit list are also deleted here.
            result.AddRange(controlList.Select(acr => new NodeDomainOperation(DomainOperation.CreateForDelete(acr), nodeId)));
            hasAcl.AccessControlList = resultControlList;
            return result;
        }
        /// <summary>
        /// Deleted attributes are removed, and new or edited ones are set to the model's value.
        /// Unchanged attributes produce no operation.
        /// </summary>
        public static IEnumerable<DomainOperation> UpdateAttrs(IHasAttributes hasAttrs, IEnumerable<AttrEditResult> attrModels)
        {
            var result = new List<DomainOperation>();
            if (hasAttrs == null || attrModels == null) return result;
            if (hasAttrs.Attributes == null) hasAttrs.Attributes = new List<AttributeItem>();
            foreach (var attrModel in attrModels)
            {
                DomainOperation operation;
                if (attrModel.IsDeleted) operation = EntityHelper.RemoveAttr(hasAttrs, attrModel.Name);
                else
                {
                    if (!attrModel.IsNew && !attrModel.IsEdited) continue;
                    operation = EntityHelper.SetAttrValue(hasAttrs, attrModel.Name, attrModel.Value);
                }
                if (operation != null)
                    result.Add(operation);
            }
            return result;
        }

        /// <summary>
        /// Matches on the item's own Id or on its original source id. Returns null for a null
        /// collection as well as when nothing matches.
        /// </summary>
        public static T FindItem<T>(this IEnumerable<T> items, Guid id)where T : class, IHasId, IHasAttributes 
        {
            if (items == null) return null;
            return items.FirstOrDefault(t => t.Id == id || EntityHelper.GetOriginalSourceId(t) == id);
        }
    }
}
