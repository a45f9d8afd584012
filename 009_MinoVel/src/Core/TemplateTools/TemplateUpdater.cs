/*
 * Builds and refreshes domain objects from templates: node hierarchies, node template instances,
 * and task, presentation and block instances. Each public TemplateUpdater method either makes a
 * new entity with Updater.CreateEntity or selects existing instances whose OriginalTemplateId
 * matches the template. It then calls the private Update, which finds an updater type from the
 * pair of generic type names, creates a fresh instance and runs it. The updater copies
 * TemplatedProp-marked properties and the tag, attribute and access-list collections, and records
 * DomainOperation lists keyed by node id. The update methods merge these per-instance maps into
 * one result.
 */
using Beldeno.Tools;
using MinoVel.Core.Common;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MinoVel.Core.TemplateTools
{
    /// <summary>
    /// Работа с шаблонами
    /// </summary>
    public class TemplateUpdater
    {
        /// <summary>
        /// Доступные объекты для обновления
        /// </summary>
        static readonly Dictionary<string, Type> Updaters = new Dictionary<string, Type>();

        /// <summary>
        /// Fills the lookup once, at type initialization. Keys come from ClassKey and use the short
        /// Type.Name, so two pairs with equal short names would collide, and Dictionary.Add would
        /// then throw during type initialization.
        /// </summary>
        static TemplateUpdater()
        {
            Updaters.Add(Updater<INodeTemplate, NodeHierarchy>.ClassKey, typeof(NodeUpdater));
            Updaters.Add(Updater<INodeTemplate, INodeTemplate>.ClassKey, typeof(NodeTemplateUpdater));
            Updaters.Add(Updater<FbTemplate, NodeTaskTemplate>.ClassKey, typeof(NodeTaskUpdater));
            Updaters.Add(Updater<PresentationTemplate, NodePresentationTemplate>.ClassKey, typeof(NodePresentationUpdater));
            Updaters.Add(Updater<FbTemplate, FbTemplateInstance>.ClassKey, typeof(FbUpdater));
        }

        /// <summary>
        /// Runs one updater for a template/object pair. It returns that updater's operations when
        /// the update reports a change or operations were queued, and null otherwise. Every call
        /// creates a new updater, so the operations never carry over from an earlier call.
        /// </summary>
        static Dictionary<Guid, List<DomainOperation>> Update<TTemplate, TObject>(TTemplate template, TObject obj, Guid nodeId, bool newEntity, INativeTemplateProvider templateProvider = null)
            where TTemplate : class, IHasId
            where TObject : class, IHasId
        {
            // The key comes from the compile-time generic arguments, not from the runtime types.
            // For example, CreateNodes infers INodeTemplate and NodeHierarchy, which gives
            // "INodeTemplate|NodeHierarchy" and selects NodeUpdater.
            var key = typeof(TTemplate).Name + "|" + typeof(TObject).Name;
            if (!Updaters.ContainsKey(key))
            {
                throw new NotImplementedException("Не поддерживаемый тип шаблона и объекта");
            }
            // Activator needs a parameterless constructor on the registered type. The as-cast
            // gives null when that type does not derive from Updater for exactly these two generic
            // arguments.
            var u = Activator.CreateInstance(Updaters[key]) as Updater<TTemplate, TObject>;
            if (u == null)
            {
                throw new NotImplementedException("Ошибка инициализации обновления");
            }

            // For a new item the default UpdateEntity returns true, so the map is returned even if
            // it is empty.
            if (u.Update(template, obj, newEntity, nodeId, templateProvider) || u.Operations.Any())
            {
                return u.Operations;
            }

            return null;
        }

        /// <summary>
        /// Создает иерархию
        /// </summary>
        /// <param name="template">Многошаблон узла</param>
        public static NodeHierarchy CreateNodes(INodeTemplate template, Guid? id = null)
        {
            // Passing true also sets TemplateId when the node type has one. The id argument is
            // applied afterwards and replaces the fresh Guid that CreateEntity assigned.
            var node = Updater.CreateEntity<INodeTemplate, Node>(template, true);
            if (id.HasValue)
            {
                node.Id = id.Value;
            }

            // The update runs against the hierarchy wrapper, so the registered NodeUpdater is the
            // one selected. Its id is passed as the node id for the operations.
            var nodes = new NodeHierarchy(node);

            // The returned operations are ignored here; only the filled hierarchy is used.
            Update(template, nodes, nodes.Id, true);
            return nodes;
        }

        /// <summary>
        /// Создает экземпляр шаблона
        /// </summary>
        public static NodeTemplateInstance CreateNodeInstance(NodeTemplate template, Guid parentId, Guid? id = null)
        {
            var r = Updater.CreateEntity<INodeTemplate, NodeTemplateInstance>(template, false, id ?? Guid.NewGuid());
            r.ParentId = parentId;
            // Operations are keyed by the parent id, not by the new instance's id.
            Update<INodeTemplate, INodeTemplate>(template, r, parentId, true);
            return r;
        }

        /// <summary>
        /// Создает узел из шаблона
        /// </summary>
        public static NodeTemplate CreateNodeTemplate(NodeTemplate template)
        {
            // Unlike the instance methods, this passes true, so TemplateId points at the source
            // template. The copy is keyed under its own new id.
            var res = Updater.CreateEntity<INodeTemplate, NodeTemplate>(template, true);
            res.ParentId = template.ParentId;
            Update<INodeTemplate, INodeTemplate>(template, res, res.Id, true);
            return res;
        }

        /// <summary>
        /// Создает экземпляр задачи
        /// </summary>
        public static NodeTaskTemplate CreateTaskInstance(FbTemplate template, Guid nodeId, INativeTemplateProvider templateProvider, Guid ? id = null)
        {
            // Passing false leaves TemplateId unset.
            var r = Updater.CreateEntity<FbTemplate, NodeTaskTemplate>(template, false, id ?? Guid.NewGuid());
            r.ParentId = nodeId;
            // This replaces the link CreateEntity derived, which would be the template's own
            // OriginalTemplateId when that is set. The task therefore links directly to this
            // template.
            r.OriginalTemplateId = template.Id;
            // The template provider is passed only on the task path.
            Update(template, r, nodeId, true, templateProvider);
            return r;
        }

        /// <summary>
        /// Создает экземпляр представления
        /// </summary>
        public static NodePresentationTemplate CreatePresInstance(PresentationTemplate template, Guid nodeId, Guid? id = null)
        {
            var r = Updater.CreateEntity<PresentationTemplate, NodePresentationTemplate>(template, false, id ?? Guid.NewGuid());
            r.ParentId = nodeId;
            Update(template, r, nodeId, true);
            return r;
        }

        /// <summary>
        /// Создает экземпляр многошаблона
        /// </summary>
        public static FbTemplateInstance CreateFbInstance(FbTemplate template, Guid nodeId)
        {
            // No id parameter is offered here, so the block always gets a fresh Guid.
            var r = Updater.CreateEntity<FbTemplate, FbTemplateInstance>(template, false);
            r.ParentId = nodeId;
            Update(template, r, nodeId, true, null);
            return r;
        }

        /// <summary>
        /// Обновляет экземпляры шаблона узла внутри другого шаблона узла
        /// </summary>
        public static Dictionary<Guid, List<DomainOperation>> UpdateNodeInstances(NodeTemplate template, NodeTemplate target)
        {
            var result = new Dictionary<Guid, List<DomainOperation>>();
            // Only NodeTemplateInstance items created from this template are picked. The selection
            // is materialized with ToList first, so the updates run over a fixed list.
            foreach (var instance in target.GetCollection().OfType<NodeTemplateInstance>().Where(i => i.OriginalTemplateId == template.Id).ToList())
            {
                // The explicit generic arguments select the registered INodeTemplate|INodeTemplate
                // updater. newItem is false, so only properties whose update mode is Allways are
                // overwritten.
                Merge(result, Update<INodeTemplate, INodeTemplate>(template, instance, target.Id, false));
            }
            return result;
        }

        /// <summary>
        /// Обновляет иерархию узлов по шаблону; null, если ничего не изменилось
        /// </summary>
        public static Dictionary<Guid, List<DomainOperation>> UpdateNodes(INodeTemplate template, NodeHierarchy nodes)
        {
            // newItem is false, so an unchanged hierarchy with no queued operations gives null
            // rather than an empty map.
            return Update(template, nodes, nodes.Id, false);
        }

        /// <summary>
        /// Same, with ForNewBranch for a branch just created from the template (a new entity).
        /// </summary>
        public static Dictionary<Guid, List<DomainOperation>> UpdateNodes(INodeTemplate template, NodeHierarchy nodes, EUpdateOptions options)
        {
            // With ForNewBranch set, the call runs as if creating. Every templated property is
            // written, and the result is non-null even when nothing differs.
            return Update(template, nodes, nodes.Id, options.HasFlag(EUpdateOptions.ForNewBranch));
        }

        /// <summary>
        /// Обновляет задачи шаблона узла, созданные по шаблону ФБ
        /// </summary>
        public static Dictionary<Guid, List<DomainOperation>> UpdateTasks(FbTemplate template, NodeTemplate target, Guid nodeId, INativeTemplateProvider templateProvider)
        {
            var result = new Dictionary<Guid, List<DomainOperation>>();
            // Items with a null TaskTemplates are skipped before flattening. Every task is keyed
            // under the caller's nodeId, whatever node it sits in.
            foreach (var task in target.GetCollection().Where(n => n.TaskTemplates != null).SelectMany(n => n.TaskTemplates).Where(t => t.OriginalTemplateId == template.Id).ToList())
            {
                Merge(result, Update(template, task, nodeId, false, templateProvider));
            }
            return result;
        }

        /// <summary>
        /// Обновляет вложенные блоки шаблона ФБ, созданные по шаблону ФБ
        /// </summary>
        public static Dictionary<Guid, List<DomainOperation>> UpdateFbInstance(FbTemplate template, FbTemplate target, Guid nodeId)
        {
            var result = new Dictionary<Guid, List<DomainOperation>>();
            // A null InnerBlocks is treated as empty, so a target with no blocks gives an empty
            // map.
            foreach (var block in (target.InnerBlocks ?? Enumerable.Empty<FbTemplateInstance>()).Where(b => b.OriginalTemplateId == template.Id).ToList())
            {
                Merge(result, Update(template, block, nodeId, false, null));
            }
            return result;
        }

        /// <summary>
        /// Обновляет представления шаблона узла, созданные по шаблону представления
        /// </summary>
        public static Dictionary<Guid, List<DomainOperation>> UpdatePresentations(PresentationTemplate template, NodeTemplate target, Guid nodeId)
        {
            var result = new Dictionary<Guid, List<DomainOperation>>();
            // This follows the same pattern as UpdateTasks, using PresentationTemplates; nodes
            // without that list are skipped.
            foreach (var pres in target.GetCollection().Where(n => n.PresentationTemplates != null).SelectMany(n => n.PresentationTemplates).Where(p => p.OriginalTemplateId == template.Id).ToList())
            {
                Merge(result, Update(template, pres, nodeId, false));
            }
            return result;
        }

        /// <summary>
        /// Folds one updater's map into the running result. The null returned by Update for an
        /// unchanged instance is skipped.
        /// </summary>
        static void Merge(Dictionary<Guid, List<DomainOperation>> result, Dictionary<Guid, List<DomainOperation>> operations)
        {
            if (operations == null)
            {
                return;
            }
            foreach (var item in operations)
            {
                result.AddOrUpdateCollection(item.Key, item.Value);
            }
        }
		
        /// <summary>
        /// Returns a single operation that sets the "$TemplateVersion" attribute. An existing
        /// attribute is changed in place and reported as an edit. Otherwise a new attribute is
        /// built, owned through SourceId, and returned inside an add operation. It is not inserted
        /// into hasAttributes.Attributes here, including when that list is null.
        /// </summary>
        internal static DomainOperation SetVersion(IHasAttributes hasAttributes, string version)
        {
            AttributeItem attr = null;
            if (hasAttributes.Attributes != null)
            {
                attr = hasAttributes.Attributes.FirstOrDefault(a => a.Name == "$TemplateVersion");
            }

            if (attr != null)
            {
                attr.SetValue(version);
                return DomainOperation.CreateForEdit(attr);
            }
            else
            {
                attr = new AttributeItem()
                {
                    Id = Guid.NewGuid(),
                    CreationTime = DateTime.UtcNow,
                    Name = "$TemplateVersion",
                    SourceId = hasAttributes.Id,
                    StringVal = version,
                    UpdateTime = DateTime.UtcNow
                };
                return DomainOperation.CreateForAdd(attr);
            }
        }
    }

    #region Updaters
    internal abstract partial class Updater
    {
        /// <summary>
        /// Shared by the whole run of one updater instance. Subclasses and the generic Update add
        /// to it, and callers read it through Operations after Update returns.
        /// </summary>
        protected readonly Dictionary<Guid, List<DomainOperation>> _operations = new Dictionary<Guid, List<DomainOperation>>();
        public Dictionary<Guid, List<DomainOperation>> Operations => _operations;
        public abstract bool CanUpdate(IHasId template);

        public abstract bool Update(IHasId template, object obj, bool newItem, Guid nodeId, INativeTemplateProvider templateProvider = null);

        #region static

        /// <summary>
        /// Only results that are BaseEntity get an id, a creation time and template links; any
        /// other TObj comes back as freshly constructed. The origin link takes the template's own
        /// non-empty OriginalTemplateId, or else template.Id. For example, template A with an empty
        /// link gives A. An instance of A used as a template again still gives A, so copies keep
        /// pointing at the root template.
        /// </summary>
        public static TObj CreateEntity<TTemplate, TObj>(TTemplate template, bool setTempaltId, Guid id)
            where TTemplate : IHasId
            where TObj : IHasId
        {
            var r = Activator.CreateInstance<TObj>();

            if (r is BaseEntity)
            {
                var rb = r as BaseEntity;
                rb.Id = id;
                rb.CreationTime = DateTime.UtcNow;

                // A node keeps the same link in its nullable OriginalTemplateId.
                if (rb is IHasOriginalTemplateId || rb is Node)
                {
                    var originalTemplateId = Guid.Empty;
                    if (template is IHasOriginalTemplateId)
                    {
                        originalTemplateId = (template as IHasOriginalTemplateId).OriginalTemplateId;
                    }

                    if (originalTemplateId == Guid.Empty)
                    {
                        originalTemplateId = template.Id;
                    }
                    if (rb is Node node)
                    {
                        node.OriginalTemplateId = originalTemplateId;
                    }
                    else
                    {
                        (rb as IHasOriginalTemplateId).OriginalTemplateId = originalTemplateId;
                    }
                }

                // The TemplateId is only set when the caller asks for it and the entity type
                // supports it.
                if (setTempaltId)
                {
                    if (rb is IHasTemplateId)
                    {
                        (rb as IHasTemplateId).TemplateId = template.Id;
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// Convenience overload that gives the entity a new Guid.
        /// </summary>
        public static TObj CreateEntity<TTemplate, TObj>(TTemplate template, bool setTempaltId)
            where TTemplate : IHasId
            where TObj : IHasId
                    => CreateEntity<TTemplate, TObj>(template, setTempaltId, Guid.NewGuid());

        #endregion

        #region protected

        /// <summary>
        /// Writes parentId into the first public property marked ParentLinkAttribute. It throws
        /// when no such property exists, or when the first marked one is not of type Guid (a Guid?
        /// property is included in that case).
        /// </summary>
        protected void SetParentId(object obj, Guid parentId)
        {
            var prop = obj.GetType().GetProperties().FirstOrDefault(p => p.GetCustomAttribute(typeof(ParentLinkAttribute)) != null);
            if (prop != null && prop.PropertyType == typeof(Guid))
            {
                prop.SetValue(obj, parentId);
            }
            else
            {
                throw new Exception("В типе " + obj.GetType().Name + " не указана ссылка на родительский элемент");
            }
        }

        /// <summary>
        /// Copies each object property marked TemplatedProp from the template property named by
        /// TargetProperty, or else by the same name. Names in exceptFields are skipped. Properties
        /// with no matching template property are left alone. For an existing item, only
        /// Allways-mode properties are considered, and the result turns true only when a value
        /// differs by object.Equals. For a new item every marked property is written, and the
        /// method returns true.
        /// </summary>
        protected virtual bool UpdateEntity<TTemplate, TObj>(TTemplate template, TObj obj, bool newItem, Guid nodeId, params string[] exceptFields)

        {
            var templateProps = template.GetType().GetProperties();
            var objProps = obj.GetType().GetProperties();

            var r = false;

            foreach (var objProp in objProps)
            {
                if (!exceptFields.Contains(objProp.Name))
                {
                    var tplAttr = objProp.GetCustomAttribute<TemplatedPropAttribute>();
                    if (tplAttr != null && (tplAttr.UpdateMode == EUpdateValueMode.Allways || newItem))
                    {
                        var templPropName = tplAttr.TargetProperty ?? objProp.Name;

                        var templProp = templateProps.FirstOrDefault(t => t.Name == templPropName);
                        if (templProp != null)
                        {
                            var mv = templProp.GetValue(template);
                            var ov = objProp.GetValue(obj);

                            if (newItem)
                            {
                                objProp.SetValue(obj, mv);
                            }
                            else if(!object.Equals(mv, ov))
                            {
                                r = true;
                                objProp.SetValue(obj, mv);
                            }
                        }
                    }
                }
            }

            // Concrete objects get items built from the template definitions: tags, attributes and
            // access records. Objects that themselves hold template lists instead get the template
            // lists copied, in the blocks below. The negated checks stop one object from being
            // filled both ways for the same kind.
            if (template is IHasTagTemplates && obj is IHasTags && !(obj is IHasTagTemplates))
            {
                UpdateCollection<IHasTags, Tag, TagTemplate>((template as IHasTagTemplates).TagTemplates, obj as IHasTags, s => s.Tags, newItem, nodeId, true);
            }

            if (template is IHasAttributesTemplates && obj is IHasAttributes && !(obj is IHasAttributesTemplates))
            {
                // Attribute items go through UpdateAttributeItem, so a changed item also gets a
                // new UpdateTime.
                UpdateCollection<IHasAttributes, AttributeItem, AttributeTemplate>((template as IHasAttributesTemplates).AttributeTemplates, obj as IHasAttributes, s => s.Attributes, newItem, nodeId, true, UpdateAttributeItem);
            }

            if (template is IHasTagTemplates && obj is IHasTagTemplates)
            {
                UpdateCollection<IHasTagTemplates, TagTemplate, TagTemplate>((template as IHasTagTemplates).TagTemplates, obj as IHasTagTemplates, s => s.TagTemplates, newItem, nodeId, true);
            }

            if (template is IHasAttributesTemplates && obj is IHasAttributesTemplates)
            {
                UpdateCollection<IHasAttributesTemplates, AttributeTemplate, AttributeTemplate>((template as IHasAttributesTemplates).AttributeTemplates, obj as IHasAttributesTemplates, s => s.AttributeTemplates, newItem, nodeId, true);
            }

            if (template is IHasAccessListTemplates && obj is IHasAccessList && !(obj is IHasAccessListTemplates))
            {
                UpdateCollection<IHasAccessList, AccessControlRecord, AccessControlRecordTemplate>((template as IHasAccessListTemplates).AccessListTemplate, obj as IHasAccessList, s => s.AccessControlList, newItem, nodeId, true);
            }

            if (template is IHasAccessListTemplates && obj is IHasAccessListTemplates)
            {
                UpdateCollection<IHasAccessListTemplates, AccessControlRecordTemplate, AccessControlRecordTemplate>((template as IHasAccessListTemplates).AccessListTemplate, obj as IHasAccessListTemplates, s => s.AccessListTemplate, newItem, nodeId, true);
            }

            // A new item always reports a change, even though the loop above never sets r in that
            // case.
            return newItem || r;
        }

        /// <summary>
        /// Refreshes one attribute item from its template. UpdateTime is touched only when a value
        /// actually changed, or when the item is new.
        /// </summary>
        bool UpdateAttributeItem(AttributeTemplate template, AttributeItem obj, bool newItem, Guid nodeId)
        {
            var r = UpdateEntity(template, obj, newItem, nodeId);
            if (r)
            {
                obj.UpdateTime = DateTime.UtcNow;
            }
            return r;
        }

        #endregion
    }

    internal abstract class Updater<TTemplate, TObject> : Updater
    where TTemplate : class, IHasId
    where TObject : class, IHasId
    {
        /// <summary>
        /// Produces the same "TTemplateName|TObjectName" format that TemplateUpdater.Update builds,
        /// so registration and lookup match.
        /// </summary>
        public static string ClassKey
        {
            get
            {
                return typeof(TTemplate).Name + "|" + typeof(TObject).Name;
            }
        }

        public override bool CanUpdate(IHasId template)
        {
            return template is TTemplate;
        }

        /// <summary>
        /// Runs the typed OnUpdate, then records an edit operation for the changed entity under
        /// nodeId. A NodeHierarchy is unwrapped to its Data first, so the operation refers to the
        /// node entity itself.
        /// </summary>
        public override bool Update(IHasId template, object obj, bool newItem, Guid nodeId, INativeTemplateProvider templateProvider = null)
        {
            var r = OnUpdate(template as TTemplate, obj as TObject, newItem, nodeId, templateProvider);

            // The lookup happens before OnUpdate's additions are checked. It tells whether any
            // operations already exist for this node id.
            var isChageExist = _operations.TryGetValue(nodeId, out var changes);

            if (obj is NodeHierarchy)
            {
                obj = (obj as NodeHierarchy).Data;
            }
            if (r && obj is IDomainEntity)
            {
                // This skips adding a second operation when one for the same entity is already
                // queued under this node id.
                if (!isChageExist || changes.All(o => !Equals(o.DomainEntity, obj)))
                {
                    _operations.AddOrUpdateCollection(nodeId, DomainOperation.CreateForEdit(obj as IDomainEntity));
                }
            }

            return r;
        }

        /// <summary>
        /// The default implementation passes the object's own id as the node id to UpdateEntity,
        /// not the nodeId argument. Subclasses override this to add their own handling.
        /// </summary>
        protected virtual bool OnUpdate(TTemplate template, TObject obj, bool newItem, Guid nodeId, INativeTemplateProvider templateProvider = null)
             => UpdateEntity(template, obj, newItem, obj.Id);
    }
    #endregion
}
