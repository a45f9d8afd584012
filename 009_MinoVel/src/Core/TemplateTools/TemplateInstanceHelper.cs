/*
 * Builds and refreshes copies of node hierarchies made from templates. CreateCopy picks tags to
 * drop and tags to add for the chosen CopyMode. It then recurses through CopyNodeHierarchyInner,
 * which copies the node, its properties, child nodes, presentations and tasks with fresh ids and
 * TemplateId links back to the template. UpdateTemplateInstance goes the other way: it folds later
 * template changes into an existing instance and returns the NodeChange records a caller needs to
 * persist. Both paths share the Create* builders, and both resolve references against the
 * hierarchy being built, so properties and children are placed before presentations and tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using MinoVel.Infrastructure;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Core.TemplateTools
{
    public static class TemplateInstanceHelper
    {
        /// <summary>
        /// Entry point for copying; also called once for each child by CopyNodeHierarchyInner. Any
        /// caller tags are always added. The mode then extends both lists: Object drops the common
        /// copy-denied tags plus the instance markers and adds ObjTemplateInstance.
        /// TemplateInstance and TemplateItem drop the common set and add the instance markers.
        /// TemplateInheritance and FullCopy drop only base-template markers. Any other mode leaves
        /// both lists as the caller gave them.
        /// </summary>
        public static NodeHierarchy CreateCopy(string name, NodeHierarchy template, CopyMode copyMode, Guid? parent = null, Guid? id = null, IEnumerable<string> tags = null, int version = 1)
        {
            // The root gets a new id unless the caller supplies one, so a caller can fix the id of
            // the copy in advance.
            var guid = id ?? Guid.NewGuid();
            var deniedTags = new List<string>();
            var additionalTags = new List<string>();

            if (tags != null)
                additionalTags.AddRange(tags);

            if (copyMode == CopyMode.Object)
            {
                deniedTags.AddRange(CommonTools.DeniedTagForCopy());
                deniedTags.Add("TemplateInstance");
                deniedTags.Add("TemplateItem");
                additionalTags.Add("ObjTemplateInstance");
            }
            else if (copyMode == CopyMode.TemplateInheritance)
            {
                deniedTags.Add("BaseTemplate");
                deniedTags.Add("IsHidden");
            }
            else if (copyMode == CopyMode.TemplateInstance)
            {
                deniedTags.AddRange(CommonTools.DeniedTagForCopy());
                additionalTags.Add("TemplateInstance");
            }
            else if (copyMode == CopyMode.TemplateItem)
            {
                deniedTags.AddRange(CommonTools.DeniedTagForCopy());
                additionalTags.Add("TemplateInstance");
                additionalTags.Add("TemplateItem");

            }
            else if (copyMode == CopyMode.FullCopy)
            {
                deniedTags.Add("BaseTemplate");
            }

            return CopyNodeHierarchyInner(name, template, parent, guid, copyMode, true, deniedTags, additionalTags, version);
        }

        /// <summary>
        /// Copies one level and recurses through CreateCopy for the child items. A null template
        /// yields null. That null is still passed to newNodeHierarchy.AddItem by the parent loop.
        /// </summary>
        private static NodeHierarchy CopyNodeHierarchyInner(string name, NodeHierarchy template,
            Guid? parent,
            Guid? id,
            CopyMode copyMode,
            bool isRoot,
            IEnumerable<string> exceptTags = null,
            IEnumerable<string> tags = null,
            int? version = 1)
        {
            if (template == null)
                return null;

            var exceptTag = exceptTags ?? new string[0];

            var t = new List<string>();
            if (tags != null)
                t.AddRange(tags);

            // Template tag names plus the added ones, minus the denied ones. Enumerable.Except
            // also drops duplicates, so a tag present both on the template and in the added list
            // appears once.
            var tag = template.Node.Tags.Select(_ => _.Name).Concat(t).Except(exceptTag);

            // In TemplateInheritance mode the copy shares the template's own TemplateId and, when
            // no parent is given, its parent. In every other mode TemplateId points at the
            // template itself and ParentId is exactly the parent argument, which may be null.
            var instanceNode = new Node
            {
                Id = id ?? Guid.NewGuid(),
                ParentId = copyMode != CopyMode.TemplateInheritance ? parent : (parent ?? template.Node.ParentId),
                DisplayName = name,
                TemplateId = copyMode == CopyMode.TemplateInheritance ? template.Node.TemplateId : template.Id
            };

            // Remaining attributes come from the template, except the ones just set explicitly and
            // Description. Attributes updated here would otherwise overwrite the new name, parent
            // and template link.
            UpdateTemplateInstanceAttributes(instanceNode, template.Node, new[] { "DisplayName", "ParentId", "TemplateId", "Description" });

            instanceNode.AddTagRange(tag, true);

            if (copyMode == CopyMode.TemplateInheritance)
            {
                instanceNode.TrySetAttrValue("Version", version);
                var ver = template.Node.GetAttrValue("Version");
                if (string.IsNullOrEmpty(ver))
                {
                    instanceNode.TrySetAttrValue("TemplateVersion", ver);
                }
            }

            // FullCopy records the template id as OriginalSource. The update routines use this
            // later to match copied items back to their template.
            if (copyMode == CopyMode.FullCopy)
            {
                instanceNode.TrySetAttrValue("OriginalSource", template.Id.ToString());
                instanceNode.TrySetAttrValue("Version", version);
                var templateVersion = template.Node.GetAttrValue("TemplateVersion");
                if (!string.IsNullOrEmpty(templateVersion))
                    instanceNode.TrySetAttrValue("TemplateVersion", templateVersion);
            }
            else
            {
                // Runs for every mode except FullCopy, including TemplateInheritance, so it
                // replaces whatever TemplateVersion was set above. It prefers the template's
                // Version and falls back to its TemplateVersion.
                instanceNode.TrySetAttrValue("TemplateVersion",
                    template.Node.GetAttrValue("Version") ??
                    template.Node.GetAttrValue("TemplateVersion"));
            }

            // The hierarchy is created before children, presentations and tasks exist, because
            // those steps attach to it and look things up inside it.
            var newNodeHierarchy = NodeHierarchy.CreateHierarchy(new[] { instanceNode }, instanceNode.Id);


            // Properties are copied before presentations and tasks, since their builders map
            // template property ids onto properties of the new hierarchy.
            instanceNode.Properties = template.Node.Properties.Select(p => CreateTemplateInstanceProperty(p, copyMode)).ToList();

            // A node tagged DeniedCopyStructure gets no child copies, only its own properties,
            // presentations and tasks.
            if (instanceNode.HasNoTag("DeniedCopyStructure"))
            {
                // The list is passed to CreateCopy as the tags argument, so under an FbTemplate
                // node each child receives DeniedCopyStructure as an added tag. That stops copying
                // one level further down, unless the child's mode strips that tag again.
                var deniedTags = new List<string>();
                if (instanceNode.HasTag("FbTemplate"))
                    deniedTags.Add("DeniedCopyStructure");

                // Object and TemplateInheritance carry through to the children unchanged.
                // TemplateInstance, TemplateItem and FullCopy all make their children TemplateItem
                // copies. For example, a FullCopy root yields children tagged TemplateInstance and
                // TemplateItem.
                var instanceCopyMode = copyMode == CopyMode.Object || copyMode == CopyMode.TemplateInheritance ? copyMode : CopyMode.TemplateItem;
                foreach (var item in template.Items)
                {
                    newNodeHierarchy.AddItem(CreateCopy(item.Node.DisplayName, item, instanceCopyMode, instanceNode.Id, Guid.NewGuid(), deniedTags, 1));
                }
            }

            // Built after the children are added, because DynamicSinglePres mappings search the
            // new hierarchy for the node whose TemplateId matches.
            instanceNode.Presentations = template.Node.Presentations
                .Select(p => CreateTemplateInstancePresentation(p, newNodeHierarchy, copyMode)).ToList();

            instanceNode.Tasks = template.Node.Tasks
                .Select(task => CreateTemplateInstanceTask(task, newNodeHierarchy, copyMode)).ToList();

            if (instanceNode.HasTag("FbTemplate"))
            {
                //в шаблоне может быть обращение к самому себе
                CommonTools.LinkInnerFb(newNodeHierarchy, template, copyMode);
            }


            // Binding and link passes run over the finished hierarchy, with the template as
            // reference. CreateCopy always passes true here.
            if (isRoot)
            {
                CommonTools.UpdateFbBindings(newNodeHierarchy, newNodeHierarchy, template, copyMode);

                CommonTools.UpdatePropertyLinks(newNodeHierarchy, newNodeHierarchy, template, copyMode);

                if (instanceNode.HasTag("ObjTemplate"))
                {
                    CommonTools.UpdateObjTmplPresBindings(newNodeHierarchy, template, copyMode);
                }
            }

            return newNodeHierarchy;


        }

        /// <summary>
        /// Copies a functional block with a fresh id. Its aliases are re-pointed at properties
        /// found in the owner hierarchy.
        /// </summary>
        private static FunctionalBlock CreateTemplateInstanceTask(FunctionalBlock templateTask, NodeHierarchy owner, CopyMode copyMode)
        {
            var t = new FunctionalBlock
            {
                Id = Guid.NewGuid(),
                TemplateId = copyMode == CopyMode.TemplateInheritance ? templateTask.TemplateId : templateTask.Id
            };

            // TemplateId is excluded so the link set just above is not replaced by the template's
            // own TemplateId attribute.
            UpdateTemplateInstanceAttributes(t, templateTask, new[] { "TemplateId" });

            // Only a FullCopy keeps an OriginalSource. Other modes remove any OriginalSource that
            // may have come over with the attributes.
            if (copyMode == CopyMode.FullCopy)
                t.TrySetAttrValue("OriginalSource", templateTask.Id);
            else
                t.TryRemoveAttr("OriginalSource");

            t.Aliases = templateTask.Aliases.Select(fbAlias => CreateTemplateInstanceFbAlias(fbAlias, owner, copyMode)).ToList();
            return t;
        }

        /// <summary>
        /// Copies an alias with a fresh id. Its PropertyId is whatever CommonTools.FindProperty
        /// returns for the template's property inside the owner hierarchy.
        /// </summary>
        private static FbAlias CreateTemplateInstanceFbAlias(FbAlias templateAlias, NodeHierarchy owner, CopyMode copyMode)
        {
            var alias = new FbAlias
            {
                Id = Guid.NewGuid(),
                TemplateId = copyMode == CopyMode.TemplateInheritance ? templateAlias.TemplateId : templateAlias.Id,
                PropertyId = CommonTools.FindProperty(templateAlias.PropertyId, owner, copyMode)
            };

            // TemplateId and PropertyId are excluded so the mapped values set above are not
            // overwritten by attribute copying.
            UpdateTemplateInstanceAttributes(alias, templateAlias, new[] { "TemplateId", "PropertyId" });

            if (copyMode == CopyMode.FullCopy)
            {
                alias.TrySetAttrValue("OriginalSource", templateAlias.Id);
            }
            else
            {
                alias.TryRemoveAttr("OriginalSource");
            }

            return alias;
        }

        /// <summary>
        /// Copies a presentation and points its SourceId at the new hierarchy. Tags get new ids,
        /// and mappings the builder cannot handle come back null and are filtered out.
        /// </summary>
        private static PresentationItem CreateTemplateInstancePresentation(PresentationItem templatePres, NodeHierarchy source, CopyMode copyMode)
        {
            var p = new PresentationItem
            {
                Id = Guid.NewGuid(),
                DisplayName = templatePres.DisplayName,
                IsDefault = templatePres.IsDefault,
                IsHidden = templatePres.IsHidden,
                TemplateId = copyMode == CopyMode.TemplateInheritance ? templatePres.TemplateId : templatePres.Id,
                AllowedRoles = templatePres.AllowedRoles,
                SourceId = source.Id,
                Content = templatePres.Content,
                Tags = templatePres.Tags.Select(t => new Tag
                {
                    Id = Guid.NewGuid(),
                    IsSystem = t.IsSystem,
                    Name = t.Name
                }).ToList(),
                Properties = templatePres.Properties.Select(tp => CreateTemplateInstancePresProp(tp, source, copyMode)).Where(prop => prop != null).ToList()
            };

            if (copyMode == CopyMode.FullCopy)
                p.TrySetAttrValue("OriginalSource", templatePres.Id);
            else
                p.TryRemoveAttr("OriginalSource");

            return p;
        }

        /// <summary>
        /// Rebuilds one presentation mapping for the new hierarchy. The type checks are not
        /// exclusive, so an object matching several of them ends with the last matching build. A
        /// type matching none returns null and is dropped by the caller.
        /// </summary>
        private static PresentationProperty CreateTemplateInstancePresProp(PresentationProperty tmplProp, NodeHierarchy source, CopyMode copyMode)
        {
            PresentationProperty pres = null;


            if (tmplProp is StaticPresentationProperty)
            {
                var statProp = tmplProp as StaticPresentationProperty;
                // The template's property id is translated to the matching property of the
                // hierarchy. When none is found, PropertyId becomes Guid.Empty rather than null.
                var nodePropId = CommonTools.FindProperty(statProp.PropertyId, source, copyMode);

                pres = new StaticPresentationProperty
                {
                    PropertyId = nodePropId ?? Guid.Empty,
                    PropType = statProp.PropType
                };
            }

            // List sources are copied as they stand, without remapping to the new hierarchy.
            if (tmplProp is DynamicListPres)
            {
                var dynP = tmplProp as DynamicListPres;
                pres = new DynamicListPres
                {
                    PresentationSource = dynP.PresentationSource,
                    NodeSource = dynP.NodeSource,
                };
            }

            if (tmplProp is DynamicSinglePres)
            {
                var dynP = tmplProp as DynamicSinglePres;
                // Finds the copied node by its TemplateId, which holds the template node's id in
                // non-inheritance modes. Its presentation is then found the same way. A miss at
                // either step leaves Guid.Empty.
                var nodeHier = source.FindNodeHierarchy(n => n.Node.TemplateId == dynP.NodeId);
                var nodePresId = Guid.Empty;

                if (nodeHier != null)
                {
                    var nodePres = nodeHier.Node.Presentations.FirstOrDefault(p1 => p1.TemplateId == dynP.NodePresentationId);
                    if (nodePres != null) nodePresId = nodePres.Id;
                }

                pres = new DynamicSinglePres
                {
                    NodeId = nodeHier != null ? nodeHier.Id : Guid.Empty,
                    NodePresentationId = nodePresId,
                };
            }

            if (tmplProp is DynamicListProp)
            {
                var templateDynProp = tmplProp as DynamicListProp;
                pres = new DynamicListProp
                {
                    NodeSource = templateDynProp.NodeSource,
                    PropertySource = templateDynProp.PropertySource,
                    AliasObjectName = templateDynProp.AliasObjectName,
                    PropType = templateDynProp.PropType,
                    RelaitiveType = templateDynProp.RelaitiveType,
                    MaxLevel = templateDynProp.MaxLevel,
                    MinLevel = templateDynProp.MinLevel
                };
            }

            if (tmplProp is DynamicSingleProp)
            {
                var templateDynProp = tmplProp as DynamicSingleProp;
                // Same two-step lookup as DynamicSinglePres, but for a node property. A node or
                // property that is not found gives Guid.Empty.
                var nodeHier = source.FindNodeHierarchy(n => n.Node.TemplateId == templateDynProp.NodeId);
                var propId = Guid.Empty;
                if (nodeHier != null)
                {
                    var prop = nodeHier.Node.Properties.FirstOrDefault(p1 => p1.TemplateId == templateDynProp.NodePropertyId);
                    if (prop != null) propId = prop.Id;
                }
                pres = new DynamicSingleProp
                {
                    NodeId = nodeHier != null ? nodeHier.Id : Guid.Empty,
                    NodePropertyId = propId,
                    PropType = templateDynProp.PropType,
                    AliasObjectName = templateDynProp.AliasObjectName
                };
            }

            // Common fields are filled once here for whichever subtype was built, following the
            // same TemplateId and OriginalSource rules as the other builders.
            if (pres != null)
            {
                pres.Id = Guid.NewGuid();
                pres.Name = tmplProp.Name;
                pres.TemplateId = copyMode == CopyMode.TemplateInheritance ? tmplProp.TemplateId : tmplProp.Id;

                if (copyMode == CopyMode.FullCopy)
                    pres.TrySetAttrValue("OriginalSource", tmplProp.Id);
                else
                    pres.TryRemoveAttr("OriginalSource");
            }



            return pres;
        }

        /// <summary>
        /// Copies a property with a fresh id and its template value. Tags named Attached are not
        /// carried over, and the copied tags point at the new property through SourceId.
        /// </summary>
        private static NodeProperty CreateTemplateInstanceProperty(NodeProperty templateProperty, CopyMode copyMode)
        {
            var nodeProperty = new NodeProperty { Id = Guid.NewGuid() };
            nodeProperty.TemplateId = copyMode == CopyMode.TemplateInheritance ? templateProperty.TemplateId : templateProperty.Id;

            nodeProperty.Tags = templateProperty.Tags.Where(t => t.Name != "Attached").Select(t => new Tag
            {
                Id = Guid.NewGuid(),
                IsSystem = t.IsSystem,
                Name = t.Name,
                SourceId = nodeProperty.Id
            }).ToList();

            UpdateTemplateInstanceAttributes(nodeProperty, templateProperty, new[] { "TemplateId" });


            nodeProperty.Value = templateProperty.Value;
            if (copyMode == CopyMode.FullCopy)
                nodeProperty.TrySetAttrValue("OriginalSource", templateProperty.Id);
            else
                nodeProperty.TryRemoveAttr("OriginalSource");



            return nodeProperty;
        }

        /// <summary>
        /// Brings an existing instance in line with its template in place. It returns ids of
        /// changed or removed nodes. Each node id appears once, and the root is appended as
        /// NodeEdited when only it was edited. Null input gives an empty array.
        /// </summary>
        public static NodeChange[] UpdateTemplateInstance(NodeHierarchy source, NodeHierarchy template, bool checkForVersion, 
            bool isRoot = true, IEnumerable<string> deniedAttrs = null)
        {
            var result = new List<NodeChange>();
            if (source == null || template == null)
                return result.ToArray();



            var needSave = false;

            // A node tagged Template is a base template, whose own Version is the number to
            // compare. A derived template carries its number in TemplateVersion.
            var isBaseTemplate = template.Node.HasTag("Template");
            var sourceTemplateVersion = source.Node.GetAttrValue("TemplateVersion");

            var templateVersion = isBaseTemplate
                ? template.Node.GetAttrValue("Version")
                : template.Node.GetAttrValue("TemplateVersion");

            //обновление ТШ и не все не совпадает - дальше нет смысла проверять
            if (checkForVersion && sourceTemplateVersion != null && templateVersion != null && sourceTemplateVersion == templateVersion)
                return result.ToArray();

            // needSave is first set here from TrySetAttrValue. The later steps OR their own
            // results into it, so one change anywhere marks the root for saving.
            if (templateVersion != null)
                needSave = source.Node.TrySetAttrValue("TemplateVersion", templateVersion);

            // Re-links an instance whose TemplateId drifted, for example a FullCopy whose template
            // id differs from the current template.
            if (source.Node.TemplateId != template.Id)
            {
                source.Node.TemplateId = template.Id;
                needSave = true;
            }

            // Only object instances and non-root nodes follow the template's name. A root instance
            // of any other kind keeps its own DisplayName.
            if (source.Node.HasTag("ObjTemplateInstance") || !isRoot)
                if (source.Node.DisplayName != template.Node.DisplayName)
                {
                    source.Node.DisplayName = template.Node.DisplayName;
                    needSave = true;
                }

            // These tags stay on the template side. The rest of the template's tags are added to
            // the instance, and none are ever removed here.
            var exceptTag = CommonTools.DeniedTagForCopy().ToList();
            exceptTag.Add("TemplateInstance");
            exceptTag.Add("TemplateItem");

            needSave |= UpdateTemplateInstanceProperties(source, template, deniedAttrs);
            needSave |= UpdateTemplateInstanceTag(source, template, exceptTag);

            // The descendants' ids must be collected before ClearItems, or there would be nothing
            // left to report as removed.
            if (source.Node.HasTag("DeniedCopyStructure"))
            {
                //Стираются подузлы. тк. может так случиться,
                //что деньги в КТШ, будут управлять ТШ2, а ТШ2 будет ставить запрет на копирование структуры
                result.AddRange(source.Items.SelectMany(i => i.ToList(s => s.Id != source.Id)).Select(s => new NodeChange(s.Id)));
                source.ClearItems();
            }
            else
                result.AddRange(TemplateHelper.UpdateStruct(ref source, template, checkForVersion, deniedAttrs));

            // Runs after the structure update, so presentation mappings and task aliases resolve
            // against the current child nodes.
            needSave |= UpdateTemplateInstancePresentations(source, template);
            needSave |= UpdateTemplateInstanceTasks(source, template,
                source);

            if (source.Node.HasTag("FbTemplate"))
            {
                needSave |= CommonTools.LinkInnerFb(source, template, CopyMode.TemplateInstance);
            }



            // Only the top-level call rebinds. Its changes are merged without duplicating a NodeId
            // already in the result, so earlier entries win.
            if (isRoot)
            {
                var fbResult = new List<NodeChange>();
                fbResult.AddRange(CommonTools.UpdateFbBindings(source, source, template, CopyMode.TemplateInstance));
                if (source.Node.HasTag("ObjTemplate"))
                {
                    fbResult.AddRange(CommonTools.UpdatePropertyLinks(source, source, template, CopyMode.TemplateInstance));
                    fbResult.AddRange(CommonTools.UpdateObjTmplPresBindings(source, template, CopyMode.TemplateInstance));
                }

                foreach (var nodeChange in fbResult)
                {
                    if (result.All(r => r.NodeId != nodeChange.NodeId))
                        result.Add(nodeChange);
                }
            }

            if (needSave && result.All(r => r.NodeId != source.Id))
                result.Add(new NodeChange(source.Node, "NodeEdited"));

            return result.ToArray();
        }

        /// <summary>
        /// Syncs one instance property from its template property and reports whether anything
        /// changed. TemplateId is relinked, and the template's tags are added as new Tag objects
        /// owned by the source property. Attributes are merged except TemplateId, Value and
        /// deniedAttrs.
        /// </summary>
        internal static bool UpdateProperty(NodeProperty template, NodeProperty source, bool updateValue, IEnumerable<string> deniedAttrs = null)
        {
            if (template == null || source == null)
                return false;

            var update = false;
            if (source.TemplateId != template.Id)
            {
                source.TemplateId = template.Id;
                update = true;
            }

            update |= source.AddTagRange(template.Tags.Select(t => new Tag
            {
                Id = Guid.NewGuid(),
                IsSystem = t.IsSystem,
                Name = t.Name,
                SourceId = source.Id
            }));

            // The value is copied only when the source has none or the template's value was
            // created later. For example, a template value created at T2 replaces a source value
            // from T1. A source value edited at T3 stays. A null template value or an equal
            // GetValue result changes nothing.
            if (updateValue && template.Value != null &&
                (source.Value == null || template.Value.CreationTime > source.Value.CreationTime))
            {
                var templateValue = template.GetValue();
                if (source.GetValue() != templateValue && templateValue != null)
                {
                    source.Value = template.Value;
                    update = true;
                }
            }

            var except = new List<string> { "TemplateId", "Value" };
            if (deniedAttrs != null)
                except.AddRange(deniedAttrs);

            update |= UpdateTemplateInstanceAttributes(source, template, except);

            return update;
        }

        /// <summary>
        /// Reconciles presentations by TemplateId. Entries whose template is gone are removed.
        /// Missing ones are created, and matched ones get scalar fields, tags and mappings from the
        /// template.
        /// </summary>
        private static bool UpdateTemplateInstancePresentations(NodeHierarchy branch, NodeHierarchy updatedTemplate)
        {
            var updated = false;

            var presentations = branch.Node.Presentations.ToList();
            var presentationTemplates = updatedTemplate.Node.Presentations.ToList();

            // Matching here uses only the template presentation's Id, not its OriginalSource as
            // properties and tasks do.
            updated = presentations.RemoveAll(p =>
                presentationTemplates.All(t => p.TemplateId != t.Id)) > 0;

            foreach (var presTmpl in presentationTemplates)
            {

                var pres = presentations.FirstOrDefault(p => p.TemplateId == presTmpl.Id);

                if (pres == null)
                {
                    presentations.Add(CreateTemplateInstancePresentation(presTmpl, branch, CopyMode.TemplateInstance));
                    updated = true;
                    continue;
                }

                if (pres.DisplayName != presTmpl.DisplayName)
                {
                    pres.DisplayName = presTmpl.DisplayName;
                    updated = true;
                }

                if (pres.IsDefault != presTmpl.IsDefault)
                {
                    pres.IsDefault = presTmpl.IsDefault;
                    updated = true;
                }

                if (pres.IsHidden != presTmpl.IsHidden)
                {
                    pres.IsHidden = presTmpl.IsHidden;
                    updated = true;
                }

                if (pres.TemplateId != presTmpl.Id)
                {
                    pres.TemplateId = presTmpl.Id;
                    updated = true;
                }

                if (pres.AllowedRoles != presTmpl.AllowedRoles)
                {
                    pres.AllowedRoles = presTmpl.AllowedRoles;
                    updated = true;
                }

                if (pres.Content != presTmpl.Content)
                {
                    pres.Content = presTmpl.Content;
                    updated = true;
                }

                updated |= pres.AddTagRange(presTmpl.Tags);

                var mappings = pres.Properties.ToList();
                updated |= mappings.RemoveAll(p =>
                    presTmpl.Properties.All(t => p.TemplateId != t.Id)) > 0;

                // Each mapping is rebuilt from the template and compared with the existing one.
                // The old Id is kept so an equal mapping counts as unchanged under Equals, and the
                // mapping is replaced only when it differs.
                foreach (var mapping in presTmpl.Properties)
                {
                    var p = mappings.FirstOrDefault(pMap => pMap.TemplateId == mapping.Id);
                    var newMap = CreateTemplateInstancePresProp(mapping, branch, CopyMode.TemplateInstance);

                    if (newMap == null)
                        continue;

                    if (p != null)
                        newMap.Id = p.Id;

                    newMap.SourceId = pres.Id;

                    if (p == null || !p.Equals(newMap))
                    {
                        if (p != null)
                            mappings.Remove(p);

                        mappings.Add(newMap);

                        updated = true;
                    }
                }
                pres.Properties = mappings;
            }
            // The edited copies are assigned back, since all changes were made to lists taken with
            // ToList.
            branch.Node.Presentations = presentations;
            return updated;
        }

        /// <summary>
        /// Reconciles node properties. A property is matched when its TemplateId equals a template
        /// property's Id or that property's OriginalSource id, so FullCopy templates still match
        /// older instances. Properties tagged Attached belong to the instance and are never
        /// removed.
        /// </summary>
        private static bool UpdateTemplateInstanceProperties(NodeHierarchy branch, NodeHierarchy updatedTemplate, IEnumerable<string> deniedAttrs)
        {
            if (branch == null || updatedTemplate == null
                || updatedTemplate.Node.Properties == null
                || branch.Node.Properties == null)
                return false;

            var result = false;

            var properties = branch.Node.Properties.ToList();

            result = properties.RemoveAll(p => !p.HasTag("Attached")
                && !updatedTemplate.Node.Properties.Any(tp => tp.Id == p.TemplateId
                || tp.GetOriginalSourceId() == p.TemplateId)) > 0;

            foreach (var templateProperty in updatedTemplate.Node.Properties)
            {
                var property = properties.FirstOrDefault(p =>
                    p.TemplateId != null && (p.TemplateId == templateProperty.Id
                    || p.TemplateId == templateProperty.GetOriginalSourceId()));

                if (property == null)
                {
                    var newProp = CreateTemplateInstanceProperty(templateProperty, CopyMode.TemplateInstance);
                    properties.Add(newProp);
                    result = true;
                }
                else
                {
                    // Values are pushed only when the template is not tagged BaseTemplate.
                    // Otherwise just the link, tags and attributes are updated.
                    result |= UpdateProperty(templateProperty, property,
                        !updatedTemplate.Node.HasTag("BaseTemplate"), deniedAttrs);

                    if (property.TemplateId != templateProperty.Id)
                    {
                        property.TemplateId = templateProperty.Id;
                        result = true;
                    }
                }
            }
            branch.Node.Properties = properties;
            return result;
        }

        /// <summary>
        /// Reconciles tasks and their aliases in the same way as properties. It matches by Id or
        /// OriginalSource, drops what the template no longer has, creates what is missing and
        /// updates the rest. New aliases resolve properties in owner.
        /// </summary>
        private static bool UpdateTemplateInstanceTasks(NodeHierarchy branch, NodeHierarchy updatedTemplate, NodeHierarchy owner)
        {
            if (branch == null || updatedTemplate == null
                || updatedTemplate.Node.Tasks == null || branch.Node.Tasks == null)
                return false;

            var updated = false;

            var tasks = new List<FunctionalBlock>(branch.Node.Tasks);

            updated = tasks.RemoveAll(t =>
                  !updatedTemplate.Node.Tasks.Any(tt => tt.Id == t.TemplateId
                  || tt.GetOriginalSourceId() == t.TemplateId)) > 0;

            foreach (var templateTask in updatedTemplate.Node.Tasks)
            {
                //добавление подзадачи
                var task = tasks.FirstOrDefault(t => t.TemplateId == templateTask.Id
                    || t.TemplateId == templateTask.GetOriginalSourceId());

                if (task == null)
                {
                    var newTask = CreateTemplateInstanceTask(templateTask, owner, CopyMode.TemplateInstance);
                    tasks.Add(newTask);
                    updated = true;
                }
                else
                {
                    if (task.TemplateId != templateTask.Id)
                    {
                        task.TemplateId = templateTask.Id;
                        updated = true;
                    }

                    updated |= UpdateTemplateInstanceAttributes(task, templateTask, new[] { "TemplateId" });

                    //1) как только мы копируем что-то вручную - запрещаем работу с TemplateId
                    //2) сосздаем алиасы, которые еще не существуют
                    //3) если алиас запис в ТШ удален - удаляем его и у себя
                    var aliases = new List<FbAlias>(task.Aliases);


                    // When the template task has no alias list, the instance keeps its aliases
                    // untouched.
                    if (templateTask.Aliases != null)
                    {
                        updated |= aliases.RemoveAll(a =>
                           !templateTask.Aliases.Any(tt => tt.Id == a.TemplateId
                           || tt.GetOriginalSourceId() == a.TemplateId)) > 0;

                        foreach (var templateAlias in templateTask.Aliases)
                        {
                            var alias = aliases.FirstOrDefault(t => t.TemplateId == templateAlias.Id
                                || t.TemplateId == templateAlias.GetOriginalSourceId());

                            if (alias == null)
                            {
                                var newAlias = CreateTemplateInstanceFbAlias(templateAlias, owner, CopyMode.TemplateInstance);
                                // A newly created alias sets updated, so the change is reported.
                                aliases.Add(newAlias);
                                updated = true;
                            }
                            else
                            {
                                if (alias.TemplateId != templateAlias.Id)
                                {
                                    alias.TemplateId = templateAlias.Id;
                                    updated = true;
                                }

                                // An alias whose template property is found in the branch is
                                // rebound and loses its NotTemplateBinding mark. If no match is
                                // found, the binding is cleared only when the alias is not marked
                                // NotTemplateBinding. Aliases bound by hand keep their binding
                                // that way.
                                var nodePropId = templateAlias.PropertyId == null ? null
                                    : CommonTools.FindProperty(templateAlias.PropertyId.Value, branch, CopyMode.TemplateInstance);
                                if (alias.PropertyId != nodePropId)
                                {
                                    if (nodePropId != null)
                                    {
                                        alias.PropertyId = nodePropId;
                                        alias.TryRemoveAttr("NotTemplateBinding");
                                        updated = true;
                                    }
                                    else if (alias.GetAttrValue<bool>("NotTemplateBinding") != true)
                                    {
                                        alias.PropertyId = null;
                                        updated = true;
                                    }
                                }

                                // NetVarsNames is left out of the generic copy and merged below
                                // instead, so names added on the instance are not lost.
                                updated |= UpdateTemplateInstanceAttributes(alias, templateAlias, new[] { "TemplateId", "PropertyId",
                                    "NotTemplateBinding", "NetVarsNames" });

                                // Combines the instance's and the template's NetVarsNames through
                                // CommonTools.ConcatJoinedStrings with ';' as the separator.
                                updated |= alias.TrySetAttrValue("NetVarsNames",
                                    CommonTools.ConcatJoinedStrings(";", alias.GetAttrValue("NetVarsNames"), templateAlias.GetAttrValue("NetVarsNames")));
                            }
                        }
                    }

                    task.Aliases = aliases;
                }
            }
            branch.Node.Tasks = tasks;
            return updated;
        }

        /// <summary>
        /// Copies template attributes that are neither commonly denied nor in except. An attribute
        /// is written when the source lacks it, or when the source's copy is older and holds a
        /// different value. For example, a template attribute updated at T2 overwrites a source
        /// copy from T1, but not one edited at T3. Returns true if any write reported a change.
        /// </summary>
        public static bool UpdateTemplateInstanceAttributes(AttributeContainer source, AttributeContainer template, IEnumerable<string> except)
        {
            var denied = CommonTools.DeniedAttributeForCopy().ToList();

            if (except != null)
                denied.AddRange(except);
            var update = false;

            foreach (var a in template.Attributes.Where(a => !denied.Contains(a.Name)))
            {
                var nodeProperty = source.GetAttributeCopy(a.Name);
                if (nodeProperty == null || (nodeProperty.UpdateTime < a.UpdateTime && nodeProperty.Value != a.Value))
                    update |= source.TrySetAttrValue(a.Name, a.Value);
            }

            return update;
        }

        /// <summary>
        /// Adds the template's tags to the branch root, skipping names in exceptTag, and returns
        /// AddTagRange's result. A null exceptTag lets every tag through. Tags are only added here,
        /// never removed.
        /// </summary>
        internal static bool UpdateTemplateInstanceTag(NodeHierarchy branch, NodeHierarchy updatedTemplate, IEnumerable<string> exceptTag)
        {
            return branch.Node.AddTagRange(updatedTemplate.Node.Tags.Where(t =>
                exceptTag == null || !exceptTag.Contains(t.Name)));
        }
    }
}
