/*
 * Builds object hierarchies from template hierarchies and later brings existing objects back in
 * line with a changed template. Creation reads fixed child groups of the template
 * ("PropertyGroup", "ChildrenGroup", "PresentationGroup", "TaskGroup") and tag-template
 * properties, fills a new node, then fixes function-block bindings and property links against the
 * finished hierarchy. Updating compares the stored TemplateVersion with the template's Version,
 * reconciles properties, tags, child structure, presentations and tasks, and returns NodeChange
 * records for the nodes it touched. In both paths properties and child nodes are put in place
 * before presentations and tasks, because those look up properties and child nodes in the
 * hierarchy being built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Core.TemplateTools
{
    public static partial class TemplateHelper
    {
        #region Create

        /// <summary>
        /// Returns null for a null template instead of throwing; when no id is given a new Guid is
        /// used, and no extra tags are passed on.
        /// </summary>
        public static NodeHierarchy CreateNode(string name, NodeHierarchy template, CreationMode creationMode,
            Guid? parentId = null, Guid? id = null)
        {
            if (template == null)
                return null;

            return CreateNodeInner(name, template, creationMode, parentId, id ?? Guid.NewGuid(), null);
        }

        /// <summary>
        /// Builds the node, wraps it in a hierarchy, then fills it in a fixed order: properties and
        /// tags, child instances, presentations, tasks, and finally bindings and property links.
        /// Presentations and tasks resolve references against the hierarchy, so they must come
        /// after the properties and children they may point to.
        /// </summary>
        private static NodeHierarchy CreateNodeInner(string name, NodeHierarchy template, CreationMode creationMode, Guid? parent,
            Guid? id, IEnumerable<string> tags)
        {
            // Only a node carrying the Template or ObjTemplate tag, as HasNoTag judges it, may be
            // instantiated; any other input throws an exception whose message includes the
            // template id.
            if (template.Node.HasNoTag("Template", "ObjTemplate"))
            {
                throw new Exception($"Попытка создать объект не из шаблона объекта (шаблон {template.Id})");
            }

            // Defaults to an empty string, so a template without an Icon-tagged property yields a
            // node with empty icon content; if several properties carry the tag, the first one
            // wins.
            var iconContent = "";
            var iconProp = template.Node.Properties.FirstOrDefault(v => v.HasTag("Icon"));
            if (iconProp != null)
                iconContent = iconProp.GetValue();

            var node = new Node
            {
                Id = id ?? Guid.NewGuid(),
                ParentId = parent,
                DisplayName = name,
                TemplateId = template.Id,
                IconContent = iconContent
            };

            // The creation mode decides the marker tag: Object gets "Object", TemplateInstance
            // gets "TemplateInstance", and any other mode adds no marker tag.
            switch (creationMode)
            {
                case CreationMode.Object:
                    node.AddTag("Object", true);
                    break;
                case CreationMode.TemplateInstance:
                    node.AddTag("TemplateInstance", true);
                    break;
            }

            // The template's Version is stored as TemplateVersion so that UpdateObjectByTemplate
            // can later skip the full update when both values are equal.
            node.TrySetAttrValue("TemplateVersion", template.Node.GetAttrValue("Version"));

            // The hierarchy is created before the lists below because CreateStruct,
            // CreatePresentations and CreateTasks all read from it or attach to it.
            var hierarchy = NodeHierarchy.CreateHierarchy(node, node.Id);

            // Properties are set before the presentations and tasks are built, so that their
            // lookups by property template id can find them on this node.
            node.Properties = CreateProps(template);

            node.AddTagRange(CreateTags(template));
            // Template tags go first, then the caller's extra tags; CreateNode passes null here.
            node.AddTagRange(tags);

            // Child instances are attached before presentations are built, since dynamic
            // presentation aliases search the hierarchy for child nodes and their presentations.
            hierarchy.AddRange(CreateStruct(template, node, creationMode));

            node.Presentations = CreatePresentations(template, hierarchy);

            // Tasks are built after the properties exist, because each alias's PropertyLink is
            // resolved to a property of this hierarchy.
            node.Tasks = CreateTasks(template, hierarchy);

            node.TrySetAttrValue("AllowedChidrenTypes", template.Node.GetPropertyValue("AllowedChidrenTypes"));

            // The new hierarchy is passed as both the first and second argument, together with the
            // template, in TemplateInstance copy mode.
            CommonTools.UpdateFbBindings(hierarchy, hierarchy, template, CopyMode.TemplateInstance);

            // Links are resolved last, once every property, task and child is in place.
            UpdatePropertyLinks(hierarchy, template);

            return hierarchy;
        }




        /// <summary>
        /// Проставляет связности свойств после разворачивания шаблона в объект
        /// </summary>
        private static IEnumerable<NodeChange> UpdatePropertyLinks(NodeHierarchy source, NodeHierarchy template)
        {
            var hasChanges = false;

            var changes = new List<NodeChange>();
            foreach (var prop in source.Node.Properties)
            {
                var templatedProperty = template.FindNodeHierarchy(h => h.Node.Id == prop.TemplateId);
                if (templatedProperty == null)
                    continue;

                // The |= keeps the flag true once any single property link update reports a
                // change.
                hasChanges |= CommonTools.UpdatePropertyLink(source, prop, templatedProperty.Node, CopyMode.TemplateInstance);
            }
            foreach (var task in source.Node.Tasks)
            {
                var templatedTask = template.FindNodeHierarchy(h => h.Node.Id == task.TemplateId);
                if (templatedTask == null)
                    continue;

                // Tasks go through the same link update as properties and share the same change
                // flag.
                hasChanges |= CommonTools.UpdatePropertyLink(source, task, templatedTask.Node, CopyMode.TemplateInstance);
            }

            if (hasChanges)
                changes.Add(new NodeChange(source.Node, "NodeEdited"));


            foreach (var item in source.Items)
            {
                // Items without a TemplateId have no template counterpart and are left alone.
                if (!item.Node.TemplateId.HasValue)
                    continue;

                var templatedItem = template.FindNodeHierarchy(h => h.Node.Id == item.Node.TemplateId);

                changes.AddRange(CommonTools.UpdatePropertyLinks(source, item, templatedItem, CopyMode.TemplateInstance));
            }

            return changes;
        }

        /// <summary>
        /// Produces one task per item under "TaskGroup"; a template without that group yields an
        /// empty list rather than null.
        /// </summary>
        private static IEnumerable<FunctionalBlock> CreateTasks(NodeHierarchy template, NodeHierarchy node)
        {
            var tasks = new List<FunctionalBlock>();
            var taskFld = template.FindNodeHierarchy("TaskGroup");
            if (taskFld == null)
                return tasks;

            tasks.AddRange(taskFld.Items.Select(taskHierarchy => CreateTask(taskHierarchy, node)));
            return tasks;
        }

        /// <summary>
        /// DllKey uses the task template node's own TemplateId when set, otherwise the task
        /// template's id. For example, a task template derived from a library template with
        /// TemplateId X gets key "X". UpdateTasksFromTemplate computes the key with the same
        /// formula, so both must stay in step or existing tasks will be marked changed on each
        /// update.
        /// </summary>
        private static FunctionalBlock CreateTask(NodeHierarchy taskTemplate, NodeHierarchy source)
        {
            var task = new FunctionalBlock
            {
                Id = Guid.NewGuid(),
                Name = taskTemplate.Node.DisplayName,
                TemplateId = taskTemplate.Id,
                DllKey = taskTemplate.Node.TemplateId != null ? taskTemplate.Node.TemplateId.ToString() : taskTemplate.Id.ToString(),
                DllContent = taskTemplate.Node.GetPropertyValue("CompiledTask")
            };

            var aliases = new List<FbAlias>();

            // Each property tagged FbLegTemplate becomes one alias, kept in the order of the
            // template's properties.
            foreach (var aliasTmpl in taskTemplate.Node.Properties.Where(p => p.HasTag("FbLegTemplate")))
            {
                Guid? propVal = null;

                // When the PropertyLink attribute is missing, propVal stays null and the alias is
                // created without a bound property.
                var propLink = aliasTmpl.GetAttrValue<Guid>("PropertyLink");
                if (propLink != null)
                    propVal = CommonTools.FindProperty(propLink, source, CopyMode.TemplateInstance);

                aliases.Add(CreateFbAlias(aliasTmpl, propVal));
            }

            task.Aliases = aliases;
            task.AddTagRange(CreateTags(taskTemplate));

            return task;
        }

        /// <summary>
        /// Builds one alias from its template property with a fresh Id on each call. DataType falls
        /// back to "String" when the attribute is missing, and NameInternal falls back to the
        /// display name when InternalName is absent.
        /// </summary>
        public static FbAlias CreateFbAlias(NodeProperty aliasTmpl, Guid? propVal = null)
        {
            var type = aliasTmpl.GetAttrValue("DataType") ?? "String";
            var defaultValue = aliasTmpl.GetAttrValue("DefaultValue");

            var fbAlias = new FbAlias
            {
                Id = Guid.NewGuid(),
                TemplateId = aliasTmpl.Id,
                IsInput = aliasTmpl.GetAttrValueOrDefault<bool>("IsInput"), // по умолчанию является выходом
                Name = aliasTmpl.DisplayName,
                NameInternal = aliasTmpl.GetAttrValue("InternalName") ?? aliasTmpl.DisplayName,
                PropertyId = propVal,
                DataType = type,
                DefaultValue = defaultValue
            };

            return fbAlias;
        }

        /// <summary>
        /// Every item under "PropertyGroup" becomes a property. Unlike UpdatePropsFromTemplate,
        /// this does not filter on the PropertyTemplate tag. A template without the group yields an
        /// empty array.
        /// </summary>
        private static IEnumerable<NodeProperty> CreateProps(NodeHierarchy template)
        {
            var fldProps = template.FindNodeHierarchy("PropertyGroup");

            return fldProps != null
                ? fldProps.Items.Select(hierarchyItem => CreateProperty(hierarchyItem)).ToList()
                : new NodeProperty[0];
        }

        /// <summary>
        /// Template settings are read as property values of the template node: DataType defaults to
        /// "String" and IsArchive defaults to false. TemplateId is set to the template node's id,
        /// which is what later matching by TemplateId relies on.
        /// </summary>
        public static NodeProperty CreateProperty(NodeHierarchy template, Guid? id = null)
        {
            if (template == null)
                return null;

            var node = template.Node;

            var prop = new NodeProperty
            {
                Id = id ?? Guid.NewGuid(),
                DisplayName = node.DisplayName,
                DataType = node.GetPropertyValue("DataType") ?? "String",
                TemplateId = node.Id,
                IsArchive = node.GetPropertyValueBool("IsArchive") ?? false,
            };

            // ArchFilterType and TubeLimit become attributes only when the template supplies a
            // non-empty value, so an absent or empty setting leaves no attribute at all.
            if (!string.IsNullOrEmpty(node.GetPropertyValue("ArchFilterType")))
                prop.TrySetAttrValue("ArchFilterType", node.GetPropertyValue("ArchFilterType"));
            if (!string.IsNullOrEmpty(node.GetPropertyValue("TubeLimit")))
                prop.TrySetAttrValue("TubeLimit", node.GetPropertyValue("TubeLimit"));

            var propValue = node.GetPropertyValue("DefaultValue");
            // An empty or missing DefaultValue leaves Value untouched instead of writing an empty
            // string.
            if (!string.IsNullOrEmpty(propValue))
            {
                prop.Value = propValue;
            }

            // The listed member names, which are exactly the fields set above, are handed to
            // TemplateInstanceHelper.UpdateTemplateInstanceAttributes together with the template
            // node.
            TemplateInstanceHelper.UpdateTemplateInstanceAttributes(prop, template.Node, "DisplayName", "DataType", "TemplateId", "IsArchive", "ArchFilterType", "TubeLimit", "Value");

            prop.Tags = CreateTags(template);

            return prop;
        }

        /// <summary>
        /// Turns each TagTemplate-tagged property into a Tag with a fresh Id, named after the
        /// property's display name; IsSystem is false when the attribute is missing. Because the
        /// ids are new on each call, update paths depend on AddTagRange's return value to tell
        /// whether anything was actually added.
        /// </summary>
        private static IEnumerable<Tag> CreateTags(NodeHierarchy template)
        {
            var tags = new List<Tag>();

            tags.AddRange(
                template.Node.Properties.Where(p => p.HasTag("TagTemplate")).Select(p => new Tag
                {
                    Id = Guid.NewGuid(),
                    IsSystem = p.GetAttrValueOrDefault<bool>("IsSystem"),
                    Name = p.DisplayName,
                }));

            return tags;
        }

        /// <summary>
        /// Builds a property that CreateTags would later turn into a tag. For example,
        /// CreateTagTemplate("Pump") yields a TagTemplate-tagged property named "Pump" with
        /// IsSystem true, which becomes a system tag "Pump" on every object created from that
        /// template.
        /// </summary>
        public static NodeProperty CreateTagTemplate(string tagName, bool isSystem = true)
        {
            var tagTemplate = new NodeProperty
            {
                Id = Guid.NewGuid(),
                DisplayName = tagName,
                DataType = "String",
                Value = tagName
            };

            tagTemplate.TrySetAttrValue("IsSystem", isSystem);
            tagTemplate.AddTag("TagTemplate", true);

            return tagTemplate;
        }

        /// <summary>
        /// Only children of "ChildrenGroup" that carry the TemplateInstance tag are copied; any
        /// other child is skipped. Object creation copies in TemplateTree mode, and any other mode
        /// uses TemplateTemplateTree. Each copy gets a new id and the new node as its parent.
        /// </summary>
        private static IEnumerable<NodeHierarchy> CreateStruct(NodeHierarchy template, Node node, CreationMode creationMode)
        {
            var childrenGroup = template.FindNodeHierarchy("ChildrenGroup");

            var children = new List<NodeHierarchy>();
            var copyMode = creationMode == CreationMode.Object ? CopyMode.TemplateTree : CopyMode.TemplateTemplateTree;
            if (childrenGroup != null)
            {
                foreach (var child in childrenGroup.Items)
                {
                    if (child.Node.HasTag("TemplateInstance"))
                    {
                        var newObject = TemplateInstanceHelper.CreateCopy(child.Node.DisplayName, child, copyMode, node.Id, Guid.NewGuid(), null, 1);
                        children.Add(newObject);
                    }
                }
            }
            return children;
        }

        /// <summary>
        /// Создание презентаций объекта 
        /// </summary>
        /// <param name="template">Шаблон презентации</param>
        /// <param name="source">Объект-источник</param>
        /// <returns></returns>
        private static IEnumerable<PresentationItem> CreatePresentations(NodeHierarchy template, NodeHierarchy source)
        {
            var presentations = new List<PresentationItem>();
            var fldPres = template.FindNodeHierarchy("PresentationGroup");

            if (fldPres != null)
                presentations.AddRange(fldPres.Items.Select(item => CreatePres(item, source)));

            // Makes sure exactly one presentation is the default. If none is marked, the first in
            // template order becomes the default; if several are marked, the first marked one is
            // kept. For example, with defaults at positions 2 and 4, position 2 stays default and
            // position 4 is cleared.
            if (presentations.Any())
            {
                var defaultPres = presentations.Where(p => p.IsDefault).ToList();
                var cnt = defaultPres.Count();
                if (cnt == 0)
                    presentations.First().IsDefault = true;
                else if (cnt > 1)
                {
                    foreach (var pr in defaultPres.Skip(1))
                    {
                        pr.IsDefault = false;
                    }
                }
            }

            return presentations;
        }

        /// <summary>
        /// Returns null when either argument is null. Otherwise it copies the picture, role and
        /// hidden flag from the presentation template and builds its alias properties against the
        /// source hierarchy.
        /// </summary>
        private static PresentationItem CreatePres(NodeHierarchy presTmpl, NodeHierarchy source)
        {
            if (presTmpl == null || source == null)
                return null;

            var picSrc = presTmpl.Node.GetPropertyValue("PresPicture");
            var role = presTmpl.Node.GetPropertyValue("Role");

            var isHidden = false;
            var isHiddenprop = presTmpl.Node.Properties.FirstOrDefault(p => p.HasTag("IsHidden"));
            // Only a value that bool.TryParse accepts ("true" or "false", in any case) changes the
            // flag; a missing, empty or unparsable value leaves the presentation visible.
            if (isHiddenprop != null && isHiddenprop.HasValue())
            {
                bool isHiddenOut;
                if (bool.TryParse(isHiddenprop.GetValue(), out isHiddenOut))
                {
                    isHidden = isHiddenOut;
                }
            }

            var pres = new PresentationItem
            {
                Id = Guid.NewGuid(),
                SourceId = source.Id,
                DisplayName = presTmpl.Node.DisplayName,
                TemplateId = presTmpl.Id,
                Content = picSrc,
                AllowedRoles = role,
                IsHidden = isHidden
            };
            pres.AddTagRange(CreateTags(presTmpl));

            // Every property carrying one of the five alias tags is mapped. A mapping whose
            // referenced child, presentation or property cannot be resolved returns null and is
            // dropped, so the presentation has fewer aliases than its template.
            var mappingItems = presTmpl.Node.Properties.Where(p => p.HasTag("StaticPresentationAlias", "DynSinglePresAlias", "DynListPresAlias", "DynListPropAlias", "DynSinglePropAlias"));
            var props = mappingItems.Select(mapping => CreatePresProp(mapping, source)).Where(p => p != null).ToList();
            pres.Properties = props;

            return pres;
        }

        /// <summary>
        /// Each creator returns null unless the mapping has its own tag, so the first creator in
        /// this order that produces a result decides the alias type. A static alias whose value is
        /// not a Guid returns null and falls through to the later creators.
        /// </summary>
        private static PresentationProperty CreatePresProp(NodeProperty mapping, NodeHierarchy source, Guid? id = null)
        {
            return CreateStaticPresProp(mapping, source, id)
                   ?? CreateDynSinglePres(mapping, source, id)
                   ?? CreateDynListPres(mapping, id)
                   ?? CreateDynSingleProp(mapping, source, id)
                   ?? CreateDynListProp(mapping, id);
        }

        #endregion (Create)

        #region Create(Presentation Properties)

        /// <summary>
        /// The mapping's value holds the id of a property template; the alias points to the source
        /// property created from it. If no such property exists, PropertyId becomes Guid.Empty
        /// rather than dropping the alias, while a value that is not a Guid drops it.
        /// </summary>
        private static PresentationProperty CreateStaticPresProp(NodeProperty mapping, NodeHierarchy source, Guid? id = null)
        {
            if (!mapping.HasTag("StaticPresentationAlias"))
                return null;

            // A missing ArchivePresentationAlias attribute means EPropArchType.Unknown.
            var archType = mapping.GetAttrValueEnum<EPropArchType>("ArchivePresentationAlias") ?? EPropArchType.Unknown;

            Guid propTmplId;
            if (!Guid.TryParse(mapping.GetValue(), out propTmplId))
                return null;

            var prop = source.Node.Properties.FirstOrDefault(p => p.TemplateId == propTmplId);

            return new StaticPresentationProperty
            {
                Id = id ?? Guid.NewGuid(),
                TemplateId = mapping.Id,
                Name = mapping.DisplayName,
                PropertyId = prop != null ? prop.Id : Guid.Empty,
                PropType = archType
            };
        }

        /// <summary>
        /// Needs both the ChiildId and ChildPresId attributes. It resolves the child node in the
        /// source hierarchy, then that child's presentation, and gives up with null at the first
        /// lookup that fails.
        /// </summary>
        private static PresentationProperty CreateDynSinglePres(NodeProperty mapping, NodeHierarchy source, Guid? id = null)
        {
            if (!mapping.HasTag("DynSinglePresAlias"))
                return null;

            var chiildId = mapping.GetAttrValue<Guid>("ChiildId");
            var childPresId = mapping.GetAttrValue<Guid>("ChildPresId");

            if (chiildId == null || childPresId == null)
                return null;

            var node = CommonTools.FindSrcNode(chiildId, source, CopyMode.TemplateInstance);

            if (node == null)
                return null;

            var presId = CommonTools.FindPres(childPresId, node, CopyMode.TemplateInstance);

            if (presId == null)
                return null;

            return new DynamicSinglePres
            {
                Id = id ?? Guid.NewGuid(),
                TemplateId = mapping.Id,
                Name = mapping.DisplayName,
                NodeId = node.Id,
                NodePresentationId = presId.Value
            };
        }

        /// <summary>
        /// Copies the DynNode and DynPres strings unresolved, so once the tag matches this never
        /// returns null, even when both attributes are missing.
        /// </summary>
        private static PresentationProperty CreateDynListPres(NodeProperty mapping, Guid? id = null)
        {
            if (!mapping.HasTag("DynListPresAlias"))
                return null;

            var nodeSrc = mapping.GetAttrValue("DynNode");
            var presSrc = mapping.GetAttrValue("DynPres");

            return new DynamicListPres
            {
                Id = id ?? Guid.NewGuid(),
                Name = mapping.DisplayName,
                TemplateId = mapping.Id,
                NodeSource = nodeSrc,
                PresentationSource = presSrc
            };
        }

        /// <summary>
        /// Resolves the child node from ChiildId, then the property in that child built from
        /// ChildPropId. A missing attribute or a failed lookup returns null, and the alias is left
        /// out.
        /// </summary>
        private static PresentationProperty CreateDynSingleProp(NodeProperty mapping, NodeHierarchy source, Guid? id = null)
        {
            if (!mapping.HasTag("DynSinglePropAlias"))
                return null;

            var nodeId = mapping.GetAttrValue<Guid>("ChiildId");
            var propTmpl = mapping.GetAttrValue<Guid>("ChildPropId");

            if (nodeId == null || propTmpl == null)
                return null;

            var archType = mapping.GetAttrValueEnum<EPropArchType>("ArchivePresentationAlias") ?? EPropArchType.Unknown;
            var objectName = mapping.GetAttrValue("ObjectName");

            var node = CommonTools.FindSrcNode(nodeId, source, CopyMode.TemplateInstance);
            if (node == null)
                return null;

            var prop = CommonTools.FindProperty(propTmpl, node, CopyMode.TemplateInstance);
            if (prop == null)
                return null;

            var presProp = new DynamicSingleProp
            {
                Id = id ?? Guid.NewGuid(),
                TemplateId = mapping.Id,
                Name = mapping.DisplayName,
                NodeId = node.Id,
                NodePropertyId = prop.Value,
                AliasObjectName = objectName,
                PropType = archType
            };

            return presProp;
        }

        /// <summary>
        /// Like CreateDynListPres, this stores the DynNode and DynProp source strings without
        /// resolving them. RelaitiveType defaults to NotSet and ArchivePresentationAlias defaults
        /// to Unknown when missing; MinLevel and MaxLevel are copied as read.
        /// </summary>
        private static PresentationProperty CreateDynListProp(NodeProperty mapping, Guid? id = null)
        {
            if (!mapping.HasTag("DynListPropAlias"))
                return null;

            var nodeSrc = mapping.GetAttrValue("DynNode");
            var propSrc = mapping.GetAttrValue("DynProp");
            var objectName = mapping.GetAttrValue("ObjectName");
            var archType = mapping.GetAttrValueEnum<EPropArchType>("ArchivePresentationAlias") ?? EPropArchType.Unknown;
            var relaitiveType = mapping.GetAttrValueEnum<ERelaitiveType>("RelaitiveType") ?? ERelaitiveType.NotSet;

            var minLevel = mapping.GetAttrValue<int>("MinLevel");
            var maxLevel = mapping.GetAttrValue<int>("MaxLevel");

            var presProp = new DynamicListProp
            {
                Id = id ?? Guid.NewGuid(),
                Name = mapping.DisplayName,
                TemplateId = mapping.Id,
                NodeSource = nodeSrc,
                PropertySource = propSrc,
                AliasObjectName = objectName,
                PropType = archType,
                RelaitiveType = relaitiveType,
                MaxLevel = maxLevel,
                MinLevel = minLevel
            };

            return presProp;
        }

        #endregion (Create(Presentation Properties))

        #region Update

        /// <summary>
        /// Source is passed by ref because it is handed on by ref to UpdateStruct. With a null
        /// source or template an empty array is returned. Child structure and the link and binding
        /// repair always run; properties, tags, presentations and tasks are only refreshed when
        /// needToUpdate is true.
        /// </summary>
        public static NodeChange[] UpdateObjectByTemplate(ref NodeHierarchy source, NodeHierarchy template, bool checkForVersion)
        {
            var changes = new List<NodeChange>();

            if (source == null || template == null)
                return changes.ToArray();

            //------------------------------------------------------------------------
            // Алгоритм обновления svcobj-а по тону-шаблону (верхний уровень иерархии - узлы).

            // 0. проверяем версию

            var versionInSource = source.Node.GetAttrValue("TemplateVersion");
            var versionTemplate = template.Node.GetAttrValue("Version");

            // The full refresh is skipped only when the version check is requested and both
            // versions exist and are equal. For example, source "3" and template "3" with
            // checkForVersion true means no refresh, while a missing version on either side forces
            // one.
            var needToUpdate = !checkForVersion || versionInSource == null || versionTemplate == null ||
                                versionInSource != versionTemplate;

            // 1. проверяем дочерние ноды на предмет необходимости добавления (и добавляем)

            var hasChanges = false;
            // Switching to another template forces a full refresh and clears the stored version,
            // so the block below writes the new template's version.
            if (source.Node.TemplateId != template.Id)
            {
                source.Node.TemplateId = template.Id;
                hasChanges = true;
                source.Node.TrySetAttrValue("TemplateVersion", null); // чтобы в следующем - если несколько шаблонов будет вызвано обновление - оно точно пошло и обновило атрибуты
                versionInSource = null;
                needToUpdate = true;
            }

            // A template without a Version leaves the stored version as it is (or cleared, after a
            // template switch).
            if (versionTemplate != null && versionTemplate != versionInSource)
            {
                source.Node.TrySetAttrValue("TemplateVersion", versionTemplate);
                hasChanges = true;
            }

            if (needToUpdate)
            {
                hasChanges |= UpdatePropsFromTemplate(source.Node, template);
                hasChanges |= source.Node.AddTagRange(CreateTags(template));
                hasChanges |= source.Node.TrySetAttrValue("AllowedChidrenTypes", template.Node.GetPropertyValue("AllowedChidrenTypes"));
            }

            // 2. проверяем на предмет обновления структуры презентаций и обновляем (по результатам предыдущего шага)
            changes.AddRange(UpdateStruct(ref source, template, checkForVersion));

            // Presentations and tasks are refreshed after UpdateStruct because their aliases can
            // refer to child nodes that UpdateStruct may have just added or removed.
            if (needToUpdate)
            {
                hasChanges |= UpdatePresentationsFromTemplate(source, template);
                hasChanges |= UpdateTasksFromTemplate(source, template);
            }

            // наконец проверяем, может поменяли что-то в цепи выполнения, но обновления шаблона не было??
            var newChanges = new List<NodeChange>();
            // Link and binding fixes run even when the version matched, so changes to the
            // execution chain are caught without a template update.
            newChanges.AddRange(UpdatePropertyLinks(source, template));

            var fbChangesSource = CommonTools.UpdateFbBindings(source, source, template, CopyMode.TemplateInstance);
            newChanges.AddRange(fbChangesSource);

            // Changes are merged one per node: a node already reported, for example as "NodeAdded"
            // by UpdateStruct, keeps its first record and the later one is dropped.
            foreach (var nodeChange in newChanges)
                if (changes.All(r => r.NodeId != nodeChange.NodeId))
                    changes.Add(nodeChange);

            // The root gets a "NodeEdited" record only if something on it changed and no earlier
            // record already names it.
            if (hasChanges && changes.All(r => r.NodeId != source.Id))
                changes.Add(new NodeChange(source.Node, "NodeEdited"));

            return changes.ToArray();
        }

        /// <summary>
        /// When the source is not a template but the template is an ObjTemplate, children are
        /// matched against the template's "ChildrenGroup"; otherwise they are matched against the
        /// template's own items. A source with none of the three template tags is treated as a
        /// plain object: only children tagged ObjTemplateInstance are managed, while for
        /// template-like sources only TemplateItem children are managed.
        /// </summary>
        internal static IEnumerable<NodeChange> UpdateStruct(ref NodeHierarchy source, NodeHierarchy template, bool checkForVersion,
                                                             IEnumerable<string> deniedAttrs = null)
        {
            var changes = new List<NodeChange>();
            if (source == null || template == null)
                return changes;

            var needIterateTheGroup = source.Node.HasNoTag("ObjTemplate") && template.Node.HasTag("ObjTemplate");

            var isFromTemplate = source.Node.HasNoTag("ObjTemplate", "Template", "TemplateInstance");

            var templateFolder = needIterateTheGroup ? template.FindNodeHierarchy("ChildrenGroup") : template;
            if (templateFolder == null)
                return changes;

            var copyMode = isFromTemplate ? CopyMode.TemplateTree : CopyMode.TemplateTemplateTree;

            // 1.1 проверяем на удаление

            foreach (var nodeHierarchy in source.Items.ToList())
            {
                if (!isFromTemplate && !nodeHierarchy.Node.HasTag("TemplateItem"))
                    continue;

                if (isFromTemplate && !nodeHierarchy.Node.HasTag("ObjTemplateInstance"))
                    continue;

                // A child matches a template item by that item's id or by the item's original
                // source id, so children made from an earlier copy of the template still match.
                var template1 = templateFolder.Items.FirstOrDefault(i => i.Id == nodeHierarchy.Node.TemplateId || i.Node.GetOriginalSourceId() == nodeHierarchy.Node.TemplateId);

                if (template1 == null)
                {
                    // Deleting during the loop works because the loop walks a ToList snapshot of
                    // source.Items. Every node of the removed subtree is reported with an id-only
                    // NodeChange.
                    source.DeleteItem(nodeHierarchy.Id);
                    changes.AddRange(nodeHierarchy.ToList().Select(n => new NodeChange(n.Id)));
                    continue;
                }

                // Matched children are updated recursively by TemplateInstanceHelper, with the
                // same version check and denied attributes.
                changes.AddRange(TemplateInstanceHelper.UpdateTemplateInstance(nodeHierarchy, template1, checkForVersion,
                    false, deniedAttrs));
            }
            // 1.2 проверяем на добавление
            foreach (var item in templateFolder.Items)
            {
                var templItem = item;
                // The existence check looks at all children, managed or not. A template item
                // counts as present if any child's TemplateId equals its id or its original source
                // id.
                var existingChild = source.Items.FirstOrDefault(i => i.Node.TemplateId == templItem.Id || i.Node.TemplateId == templItem.Node.GetOriginalSourceId());
                if (existingChild != null)
                    continue;

                var copy = TemplateInstanceHelper.CreateCopy(item.Node.DisplayName, item, copyMode,
                    source.Id);
                // Copies into a plain object are tagged ObjTemplateInstance on every node, because
                // the deletion pass above only considers children with that tag.
                if (isFromTemplate)
                    foreach (var createNode in copy.ToList())
                        createNode.AddTag("ObjTemplateInstance", true);
                source.AddItem(copy);
                // Every node of the added subtree is reported as "NodeAdded".
                changes.AddRange(copy.ToList().Select(n => new NodeChange(n, "NodeAdded")));
            }

            return changes;
        }

        /// <summary>
        /// Works on a copy of the task list and assigns it back at the end. Returns false without
        /// changes when the template has no items or no "TaskGroup".
        /// </summary>
        private static bool UpdateTasksFromTemplate(NodeHierarchy source, NodeHierarchy updatedTemplate)
        {
            if (source == null || updatedTemplate == null || !updatedTemplate.HasItems)
                return false;

            var taskFld = updatedTemplate.FindNodeHierarchy("TaskGroup");

            if (taskFld == null)
                return false;

            var hasChanges = false;
            var newTasksRange = new List<FunctionalBlock>(source.Node.Tasks);

            // A task is removed if it has no TemplateId or its TemplateId equals no item id in
            // "TaskGroup". Unlike properties and presentations, tasks are not matched by original
            // source id, and an empty group removes every task.
            var tasksToRemove = source.Node.Tasks.Where(t => taskFld.Items.All(tt => !t.TemplateId.HasValue || tt.Id != t.TemplateId));

            foreach (var t in tasksToRemove)
            {
                newTasksRange.Remove(t);
                hasChanges = true;
            }

            foreach (var taskTemplate in taskFld.Items)
            {
                // Existing tasks are looked up in the original list, while new ones only go into
                // the copy, so a task added in this loop is never matched again.
                var existingtask = source.Node.Tasks.FirstOrDefault(t => t.TemplateId == taskTemplate.Id);
                if (existingtask == null)
                {
                    newTasksRange.Add(CreateTask(taskTemplate, source));
                    hasChanges = true;
                    continue;
                }

                if (existingtask.Name != taskTemplate.Node.DisplayName)
                {
                    existingtask.Name = taskTemplate.Node.DisplayName;
                    hasChanges = true;
                }
                // PropertyLink is copied only when the template node has a non-empty value and the
                // task does not yet have the attribute; an existing value is never overwritten.
                if(!string.IsNullOrEmpty(updatedTemplate.Node.GetAttrValue("PropertyLink")) && !existingtask.ContainsAttr("PropertyLink"))
                    existingtask.TrySetAttrValue("PropertyLink", updatedTemplate.Node.GetAttrValue("PropertyLink"));

                hasChanges |= UpdateAliasesFromTemplate(source, existingtask, taskTemplate);
                hasChanges |= existingtask.AddTagRange(CreateTags(source));

                // Compiled content and DllKey are compared and replaced with the same sources
                // CreateTask uses, so a task rebuilt from an unchanged template reports no change.
                var dllContent = taskTemplate.Node.GetPropertyValue("CompiledTask");
                if (existingtask.DllContent != dllContent)
                {
                    existingtask.DllContent = dllContent;
                    hasChanges = true;
                }
                var dllKey = taskTemplate.Node.TemplateId != null ? taskTemplate.Node.TemplateId.ToString() : taskTemplate.Id.ToString();
                if (existingtask.DllKey != dllKey)
                {
                    existingtask.DllKey = dllKey;
                    hasChanges = true;
                }
            }
            source.Node.Tasks = newTasksRange;

            return hasChanges;
        }

        /// <summary>
        /// Only "PropertyGroup" items tagged PropertyTemplate take part. Source properties whose
        /// TemplateId matches none of them by id or original source id are dropped from the list;
        /// missing properties are created, and matched ones are refreshed from a freshly built
        /// property.
        /// </summary>
        private static bool UpdatePropsFromTemplate(Node node, NodeHierarchy template)
        {
            if (node == null || template == null || !template.HasItems)
                return false;

            var tPropFld = template.FindNodeHierarchy("PropertyGroup");
            if (tPropFld == null)
                return false;

            var tpProps = tPropFld.Items.Where(i => i.Node.HasTag("PropertyTemplate")).ToList();

            var srcProps = node.Properties.ToList();

            var hasChanges = srcProps.RemoveAll(p => !tpProps.Any(t =>
                (p.TemplateId == t.Id || p.TemplateId == t.Node.GetOriginalSourceId()))) > 0; // свойства без шаблонов удаляться НЕ БУДУТ

            foreach (var templatedProp in tpProps)
            {
                var sourceId = templatedProp.Node.GetOriginalSourceId();
                var existingProp = srcProps.FirstOrDefault(p =>
                 (p.TemplateId.HasValue && p.TemplateId == templatedProp.Id || p.TemplateId == sourceId));

                // A new property is built for every template item; it is either added as is, or
                // used only as the reference the existing property is updated from.
                var property = CreateProperty(templatedProp);
                if (existingProp == null)
                {
                    srcProps.Add(property);
                    hasChanges = true;
                    continue;
                }

                // The reference property's Id and Value are set from the template item, and the
                // value is taken raw from the DefaultValue property, even when empty, unlike
                // CreateProperty.
                property.Id = templatedProp.Id;

                var defaultValueNodeProp = templatedProp.Node.GetProperty(null, "DefaultValue");
                if (defaultValueNodeProp != null)
                    property.Value = defaultValueNodeProp.Value;

                // TemplateInstanceHelper.UpdateProperty receives the reference and the existing
                // property with true; its result counts as a change.
                hasChanges |= TemplateInstanceHelper.UpdateProperty(property, existingProp, true);

                // иногда еще бывает что шаблон перезаписывает:
                if (existingProp.TemplateId != templatedProp.Id)
                {
                    existingProp.TemplateId = templatedProp.Id;
                    hasChanges = true;
                }
            }

            node.Properties = srcProps;
            return hasChanges;
        }

        /// <summary>
        /// Reconciles presentations against "PresentationGroup" in the same remove, add and refresh
        /// pattern as properties. Existing presentations get their template id, name, picture,
        /// role, hidden flag, tags and alias list synced, and the default flag is normalized at the
        /// end.
        /// </summary>
        private static bool UpdatePresentationsFromTemplate(NodeHierarchy node, NodeHierarchy updatedTemplate)
        {
            if (node == null || updatedTemplate == null || !updatedTemplate.HasItems)
                return false;

            var presFolder = updatedTemplate.FindNodeHierarchy("PresentationGroup");

            if (presFolder == null)
                return false;

            var presentations = node.Node.Presentations.ToList();

            // Presentations whose TemplateId matches no template item, directly or through its
            // original source id, are removed from the list.
            var hasChanges = presentations.RemoveAll(p => !presFolder.Items.Any(t => p.TemplateId == t.Id || p.TemplateId == t.Node.GetOriginalSourceId())) > 0; // презентации без шаблонов удаляться НЕ БУДУТ

            foreach (var presTmpl in presFolder.Items)
            {
                var templatedPres = presentations.FirstOrDefault(p => p.TemplateId == presTmpl.Id || p.TemplateId == presTmpl.Node.GetOriginalSourceId());

                if (templatedPres == null)
                {                    
                    templatedPres = CreatePres(presTmpl, node);                     
                    presentations.Add(templatedPres);
                    hasChanges = true;
                }
                else
                {
                    // это все как правило не нужно, т.к. объект был востановлен исходя из редакированного шаблона
                    if (templatedPres.TemplateId != presTmpl.Id)
                    {
                        templatedPres.TemplateId = presTmpl.Id;
                        hasChanges = true;
                    }
                    if (templatedPres.DisplayName != presTmpl.Node.DisplayName)
                    {
                        templatedPres.DisplayName = presTmpl.Node.DisplayName;
                        hasChanges = true;
                    }

                    var picSrc = presTmpl.Node.GetPropertyValue("PresPicture");
                    if (templatedPres.Content != picSrc)
                    {
                        templatedPres.Content = picSrc;
                        hasChanges = true;
                    }
                    var role = presTmpl.Node.GetPropertyValue("Role");
                    if (templatedPres.AllowedRoles != role)
                    {
                        templatedPres.AllowedRoles = role;
                        hasChanges = true;
                    }

                    // IsHidden
                    var isHidden = false;
                    var isHiddenprop = presTmpl.Node.Properties.FirstOrDefault(p => p.HasTag("IsHidden"));
                    if (isHiddenprop != null && isHiddenprop.HasValue())
                    {
                        bool isHiddenOut;
                        if (bool.TryParse(isHiddenprop.GetValue(), out isHiddenOut))
                        {
                            isHidden = isHiddenOut;
                        }
                    }
                    if (templatedPres.IsHidden != isHidden)
                    {
                        templatedPres.IsHidden = isHidden;
                        hasChanges = true;
                    }

                    hasChanges |= templatedPres.AddTagRange(CreateTags(presTmpl));

                    var mappingItems = presTmpl.Node.Properties.Where(p => p.HasTag("StaticPresentationAlias", "DynSinglePresAlias", "DynListPresAlias", "DynListPropAlias", "DynSinglePropAlias"));
                    var tmplProps = templatedPres.Properties.ToList();
                    // Alias mappings are matched by the mapping property's id or its original
                    // source id; aliases whose template mapping is gone are dropped.
                    hasChanges |= tmplProps.RemoveAll(p => !mappingItems.Any(t => p.TemplateId == t.Id || p.TemplateId == t.GetOriginalSourceId())) > 0;

                    foreach (var mapping in mappingItems)
                    {
                        var existing = tmplProps.FirstOrDefault(p => p.TemplateId == mapping.Id || p.TemplateId == mapping.GetOriginalSourceId());

                        // The alias is rebuilt with the existing alias's id, so a replacement
                        // keeps the same id. A rebuild that returns null, for example because a
                        // child node can no longer be found, leaves any existing alias untouched.
                        var newAlias = CreatePresProp(mapping, node, existing?.Id ?? Guid.NewGuid());

                        if (newAlias == null)
                            continue;
                        newAlias.SourceId = templatedPres.Id;

                        // The rebuilt alias replaces the existing one only when Equals reports a
                        // difference, which keeps the change flag false for unchanged aliases.
                        if (existing == null || !existing.Equals(newAlias))
                        {
                            if (existing != null)
                                tmplProps.Remove(existing);
                            tmplProps.Add(newAlias);
                            hasChanges = true;
                        }
                    }

                    templatedPres.Properties = tmplProps;
                }
            }

            node.Node.Presentations = presentations;

            // Same default normalization as in CreatePresentations, except that here each
            // correction also counts as a change.
            if (presentations.Any())
            {
                var defaultPres = presentations.Where(p => p.IsDefault).ToList();
                var cnt = defaultPres.Count;
                if (cnt == 0)
                {
                    presentations.First().IsDefault = true;
                    hasChanges = true;
                }
                else if (cnt > 1)
                {
                    foreach (var pr in defaultPres.Skip(1))
                    {
                        pr.IsDefault = false;
                        hasChanges = true;
                    }
                }
            }

            return hasChanges;
        }

        #endregion (Update)
    }
}
