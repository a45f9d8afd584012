/*
 * Turns an edit result from the editor view model into persistence operations for a node
 * hierarchy. It writes the edited names, template links, property values, tags, access lists, task
 * alias bindings and presentations onto the loaded entities, and records each change as a
 * NodeDomainOperation. GetChanges is the entry point: it creates or relinks the hierarchy from its
 * template, updates the root, then walks the edited items down through the child nodes, matching
 * them by template ids resolved through the shared IdStore. Changes and new property values build
 * up in two instance lists that nothing clears, so a second GetChanges call on the same instance
 * would also return the first call's operations. UpdateRights stands apart: it merges an edited
 * access list onto a node and reports whether anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using System.Data;
using log4net;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Value;
using MinoVel.Service.Interfaces;
using MinoVel.Entities.Interfaces;
using MinoVel.Service.Models.ViewModels.Edit;
using EntityHelper = MinoVel.Entities.EntityHelper;

namespace MinoVel.Service.Tools.Save
{
    internal class NodeSHelper
    {
        /// <summary>
        /// Translates identifiers that arrive as strings in the edit models into entity ids; the
        /// AddOrUpdate calls below register client ids against existing entity ids so later GetId
        /// calls on the same store resolve them.
        /// </summary>
        private readonly IdStore _idStore;
        private readonly ILog _logger;
        /// <summary>
        /// Id of the task template obtained from the template provider at construction;
        /// UpdateLinkedTasks only considers task templates whose OriginalTemplateId equals it.
        /// </summary>
        private readonly Guid _rwTaskId;
        /// <summary>
        /// Every update step appends here, and GetChanges returns this list itself rather than a
        /// copy; it is never cleared.
        /// </summary>
        private readonly List<NodeDomainOperation> _changes = new List<NodeDomainOperation>();
        /// <summary>
        /// Property values created by UpdateProps for changed values, handed out through the out
        /// parameter of GetChanges.
        /// </summary>
        private readonly List<MinoVel.Infrastructure.Common.PropertyValue> _newValues = new List<MinoVel.Infrastructure.Common.PropertyValue>();
        private readonly IWebCache _webCache;

        public NodeSHelper(IdStore idStore, ILog logger, INativeTemplateProvider templateProvider, IWebCache webCache)
        {
            _idStore = idStore;
            _logger = logger;
            _rwTaskId = templateProvider.GetEqTask().Id;
            _webCache = webCache;
        }

        /// <summary>
        /// Merges the edited access list into node.AccessControlList and returns true when at least
        /// one record was added or changed; null arguments give false and change nothing. It works
        /// on a copied list and assigns it back, so the node receives a new list instance even when
        /// nothing changed.
        /// </summary>
        public bool UpdateRights(NodeEditResult editResult, Node node)
        {
            if (editResult == null || node == null)
            {
                return false;
            }

            var res = false;

            var acl = node.AccessControlList.ToList();
            foreach (var accessControlResult in editResult.AccessControlList)
            {
                // Records are matched by GroupId only. A second entry for the same group in the
                // edit finds the record added for the first one, because acl already contains it,
                // and updates that record instead of adding another.
                var found = acl.FirstOrDefault(r => r.GroupId == accessControlResult.GroupId);
                if (found == null)
                {
                    // A group with no record gets a new one; a missing Allow or Denied side is
                    // first filled with an empty PermissionResult, which also changes the edit
                    // model object itself.
                    if (accessControlResult.Allow == null)
                    {
                        accessControlResult.Allow = new PermissionResult();
                    }
                    if (accessControlResult.Denied == null)
                    {
                        accessControlResult.Denied = new PermissionResult();
                    }
                    acl.Add(new AccessControlRecord
                    {
                        Allowed = accessControlResult.Allow.ToModel(),
                        Denied = accessControlResult.Denied.ToModel(),
                        GroupId = accessControlResult.GroupId,
                        Id = Guid.NewGuid(),
                        CreationTime = DateTime.UtcNow,
                        SourceId = node.Id
                    });
                    res = true;
                }
                else
                {
                    // For an existing record, a null side in the edit leaves the stored value
                    // alone; a non-null side replaces it only when the converted model differs, so
                    // resubmitting identical rights keeps res false.
                    if (accessControlResult.Allow != null)
                    {
                        var newAllow = accessControlResult.Allow.ToModel();
                        if (found.Allowed != newAllow)
                        {
                            res = true;
                            found.Allowed = newAllow;
                        }
                    }
                    if (accessControlResult.Denied != null)
                    {
                        var newDenies = accessControlResult.Denied.ToModel();
                        if (found.Denied != newDenies)
                        {
                            res = true;
                            found.Denied = newDenies;
                        }
                    }
                }
            }
            node.AccessControlList = acl;
            return res;
        }

        /// <summary>
        /// Copies the display name, description and template ids from the edit result onto the root
        /// node data, and queues one edit operation for the root if any of them differed.
        /// OriginalTemplateId and TemplateId are both set to OriginalTemplate.Id.
        /// </summary>
        private void UpdateRoot(NodeEditResult editResult)
        {
            var needUpdate = false;
            if (editResult.Object.Data.DisplayName != editResult.DisplayName)
            {
                editResult.Object.Data.DisplayName = editResult.DisplayName;
                needUpdate = true;
            }
            // The check runs after the copy, so it rejects an empty name from the edit and also an
            // empty stored name that the edit leaves unchanged. It throws before the root
            // operation is queued, but operations queued earlier in GetChanges stay in the list.
            if (string.IsNullOrEmpty(editResult.Object.Data.DisplayName))
            {
                throw new NoNullAllowedException("Название объекта не может быть пустым");
            }
            if (editResult.Object.Data.Description != editResult.Description)
            {
                editResult.Object.Data.Description = editResult.Description;
                needUpdate = true;
            }
            if (editResult.Object.Data.OriginalTemplateId != editResult.OriginalTemplate.Id)
            {
                editResult.Object.Data.OriginalTemplateId = editResult.OriginalTemplate.Id;
                needUpdate = true;
            }
            if (editResult.Object.Data.TemplateId != editResult.OriginalTemplate.Id)
            {
                editResult.Object.Data.TemplateId = editResult.OriginalTemplate.Id;
                needUpdate = true;
            }
            if (needUpdate)
            {
                _changes.Add(new NodeDomainOperation(DomainOperation.CreateForEdit(editResult.Object.Data), editResult.Object.Data.Id));
            }
        }

        /// <summary>
        /// Возвращает набор изменений для сохранения в БД  
        /// и out-параметр с набором новых значений свойств крейта
        /// </summary>
        public IEnumerable<NodeDomainOperation> GetChanges(NodeEditResult editResult, out IEnumerable<MinoVel.Infrastructure.Common.PropertyValue> newValues)
        {
            // newValues stays null on the early return and whenever no property value changed.
            newValues = null;
            // Nothing is processed unless at least one of the three flags is set; the empty list
            // returned here is a fresh one, not _changes.
            if (!editResult.IsEdited && !editResult.IsTmplEdited && !editResult.IsNew)
            {
                return new List<NodeDomainOperation>();
            }

            //если это новый крейт с нуля
            if (editResult.Object == null)
            {
                // A brand new node with no loaded object gets its whole hierarchy built from the
                // template, and the root's parent is resolved from the client's ParentId through
                // the id store.
                editResult.Object = TemplateUpdater.CreateNodes(editResult.OriginalTemplate);
                editResult.Object.Data.ParentId = _idStore.GetId(editResult.ParentId);
            }
            //если это шаблонный крейт, и пришли изменения структуры шаблона
            else if (editResult.OriginalTemplate != null && editResult.IsTmplEdited)
            {
                //если что-то обновилось до вышестоящего шаблона
                if (editResult.Object.Data.TemplateId != editResult.OriginalTemplate.Id)
                {
                    // UpdateTemplateLinks repoints items from the template's source ids to its own
                    // ids and queues those edits; it runs only when the root's TemplateId differs
                    // from OriginalTemplate.Id.
                    UpdateTemplateLinks(editResult.Object, editResult.OriginalTemplate);
                }
                //обновление крейта, после предыдущего действия, а также после загрузки объекта (нужно, чтобы инициировать корневые свойства), но до обработки результата (изменения этим обновлением переопределяются результатом)
                var templateChanges = TemplateUpdater.UpdateNodes(editResult.OriginalTemplate, editResult.Object, EUpdateOptions.ForNewBranch);
                if (templateChanges != null)
                {
                    foreach (var tmplSet in templateChanges)
                    {
                        // Each entry pairs a Key, used as the node id, with the operations in
                        // Value, giving one NodeDomainOperation per node.
                        _changes.Add(new NodeDomainOperation(tmplSet.Value, tmplSet.Key));
                    }
                }
            }

            // UpdateRoot dereferences OriginalTemplate, so every path that reaches this call needs
            // a non-null template.
            UpdateRoot(editResult);
            UpdateNode(editResult);

            // When non-empty, the shared list itself is exposed, not a copy.
            newValues = _newValues.Any() ? _newValues : null;
            if (editResult.IsNew)
            {
                // For a new node the accumulated _changes are not returned. Instead, every node of
                // the hierarchy, flattened by HierarchyHelper, becomes one add operation built
                // from the node data after the updates above were applied to it.
                return HierarchyHelper.GetCollectionData<Node, NodeHierarchy>(editResult.Object).Select(n => new NodeDomainOperation(DomainOperation.ParseAdd(n), n.Id)).ToList();
            }
            return _changes;
        }

        /// <summary>
        /// Walks a node and its template together, repointing items whose TemplateId is still the
        /// template entry's original source id to the entry's own id. Example: a property template
        /// with Id B and original source id A turns a node property with TemplateId A into
        /// TemplateId B and records an edit. Entries without a source id are skipped, and only the
        /// first matching item is repointed. Each level's edits become one NodeDomainOperation
        /// under that level's node id.
        /// </summary>
        private void UpdateTemplateLinks(NodeHierarchy hier, INodeTemplate nodeTemplate, List<DomainOperation> changes = null)
        {
            if (hier == null || nodeTemplate == null)
            {
                return;
            }
            var node = hier.Data;
            changes = changes ?? new List<DomainOperation>();
            if (nodeTemplate.PropertyTemplates != null)
            {
                foreach (var propTmpl in nodeTemplate.PropertyTemplates)
                {
                    var osid = EntityHelper.GetOriginalSourceId(propTmpl);
                    if (osid != null)
                    {
                        var nprop = node.Properties.FirstOrDefault(p => p.TemplateId == osid);
                        if (nprop != null && nprop.TemplateId != propTmpl.Id)
                        {
                            nprop.TemplateId = propTmpl.Id;
                            changes.Add(DomainOperation.CreateForEdit(nprop));
                        }
                    }
                }
            }
            if (nodeTemplate.PresentationTemplates != null)
            {
                foreach (var presTmpl in nodeTemplate.PresentationTemplates)
                {
                    var osid = EntityHelper.GetOriginalSourceId(presTmpl);
                    if (osid != null)
                    {
                        var npres = node.Presentations.FirstOrDefault(p => p.TemplateId == osid);
                        if (npres != null && npres.TemplateId != presTmpl.Id)
                        {
                            npres.TemplateId = presTmpl.Id;
                            changes.Add(DomainOperation.CreateForEdit(npres));
                        }
                    }
                }
            }
            if (nodeTemplate.TaskTemplates != null)
            {
                foreach (var taskTmpl in nodeTemplate.TaskTemplates)
                {
                    var osid = EntityHelper.GetOriginalSourceId(taskTmpl);
                    if (osid != null)
                    {
                        var ntask = node.Tasks.FirstOrDefault(t => t.TemplateId == osid);
                        if (ntask != null && ntask.TemplateId != taskTmpl.Id)
                        {
                            ntask.TemplateId = taskTmpl.Id;
                            changes.Add(DomainOperation.CreateForEdit(ntask));
                            //дочерние алиасы
                            if (taskTmpl.Aliases != null && ntask.Aliases != null)
                            {
                                foreach (var alias in taskTmpl.Aliases)
                                {
                                    var aliasOsid = EntityHelper.GetOriginalSourceId(alias);
                                    if (aliasOsid != null)
                                    {
                                        var nalias = ntask.Aliases.FirstOrDefault(t => t.TemplateId == aliasOsid);
                                        if (nalias != null && nalias.TemplateId != alias.Id)
                                        {
                                            nalias.TemplateId = alias.Id;
                                            changes.Add(DomainOperation.CreateForEdit(nalias));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (nodeTemplate.Children != null)
            {
                foreach (var itmpl in nodeTemplate.Children)
                {
                    var osid = EntityHelper.GetOriginalSourceId(itmpl);
                    if (osid != null)
                    {
                        // Children are matched the same way. A repointed child recurses with a
                        // change list already holding the edit of its own data, so its operations
                        // are queued under the child's id, not this node's.
                        var ncld = hier.Children.FirstOrDefault(ch => ch.Data.TemplateId == osid.Value);
                        if (ncld != null && ncld.Data.TemplateId != itmpl.Id)
                        {
                            ncld.Data.TemplateId = itmpl.Id;
                            UpdateTemplateLinks(ncld, itmpl, new List<DomainOperation>{ DomainOperation.CreateForEdit(ncld.Data) });
                        }
                    }
                }
            }
            // A level where nothing was repointed adds no operation.
            if (changes.Any())
            {
                _changes.Add(new NodeDomainOperation(changes, node.Id));
            }
        }

        /// <summary>
        /// Applies edits to the root node in a fixed order (tags, properties, access list, tasks,
        /// presentations), then descends into the children.
        /// </summary>
        private void UpdateNode(NodeEditResult editResult)
        {
            UpdateTags(editResult.Object.Data, editResult.Tags, editResult.Object.Data.Id);
            UpdateProps(editResult.Object.Data.Properties, editResult.OriginalTemplate, editResult.Object.Data, editResult);
            UpdateAcl(editResult.Object.Data, editResult, editResult.Object.Data.Id);
            UpdateTasks(editResult.Object.Data.Tasks, editResult.Tasks);
            UpdatePresentations(editResult.Object.Data.Presentations, editResult.Presentations);

            UpdateStruct(editResult);
        }

        /// <summary>
        /// Обновление структуры крейта
        /// </summary>
        public void UpdateStruct(NodeEditResult nodeEditResult)
        {
            // Returns when either is null, since no item could then be matched to a child.
            if (nodeEditResult.Object.Children == null || nodeEditResult.Items == null)
            {
                return;
            }

            // Only items already present in the loaded hierarchy are updated. An item is skipped
            // when its resolved template id matches no child node or no child of the template, so
            // nothing is created or removed here.
            foreach (var innerNodeResult in nodeEditResult.Items)
            {
                //получить ID шаблона добавляемого элемента
                var tmplId = _idStore.GetId(innerNodeResult.TemplateId);

                //проверка - этот элемент уже есть в текущем объекте
                var existInnerNode = nodeEditResult.Object.Children.FirstOrDefault(ch => ch.Data.TemplateId == tmplId);
                if (existInnerNode == null)
                {
                    continue;
                }

                var instTmpl = nodeEditResult.OriginalTemplate.Children.FirstOrDefault(ch => ch.Id == tmplId);
                if (instTmpl == null)
                {
                    continue;
                }

                // присутствует в принятой структуре - зарегистрировать в кеше id, обновить его параметры
                if (innerNodeResult.Id != null)
                {
                    // Maps the client's id for this item to the existing node id, so later GetId
                    // calls on the same store resolve to it.
                    _idStore.AddOrUpdate(innerNodeResult.Id, existInnerNode.Id);
                }

                //set tags
                UpdateTags(existInnerNode.Data, innerNodeResult.Tags, existInnerNode.Data.Id);

                //звписать свойства в слепок
                UpdateProps(existInnerNode.Data.Properties, instTmpl, existInnerNode.Data, innerNodeResult);

                //выставить разрешения
                UpdateAcl(existInnerNode.Data, innerNodeResult, existInnerNode.Data.Id);

                //обновить задачи
                UpdateTasks(existInnerNode.Data.Tasks, innerNodeResult.Tasks);

                //обновить представления
                UpdatePresentations(existInnerNode.Data.Presentations, innerNodeResult.Presentations);

                // Recurses with the matching template child and edit item, so every deeper level
                // is handled by UpdateInnerStruct.
                UpdateInnerStruct(instTmpl, existInnerNode, innerNodeResult);
            }
        }

        /// <summary>
        /// Обновление структуры вложенного слепка
        /// </summary>
        public void UpdateInnerStruct(NodeTemplateInstance template, NodeHierarchy innerNode, InnerNodeEditResult innerNodeEditResult)
        {
            // Uses the same matching and per-item updates as UpdateStruct, one level down:
            // children are looked up in innerNode and templates among the NodeTemplateInstance's
            // children. Recursion stops where either side has no children list or no items.
            if (innerNode.Children == null || innerNodeEditResult.Items == null)
            {
                return;
            }

            foreach (var innerNodeResult in innerNodeEditResult.Items)
            {
                //получить ID шаблона добавляемого элемента
                var tmplId = _idStore.GetId(innerNodeResult.TemplateId);

                //проверка - этот элемент уже есть в текущем объекте
                var existInnerNode = innerNode.Children.FirstOrDefault(ch => ch.Data.TemplateId == tmplId);
                if (existInnerNode == null)
                {
                    continue;
                }

                var instTmpl = template.Children.FirstOrDefault(ch => ch.Id == tmplId);
                if (instTmpl == null)
                {
                    continue;
                }

                // присутствует в принятой структуре - зарегистрировать в кеше id, обновить его параметры
                if (innerNodeResult.Id != null)
                {
                    _idStore.AddOrUpdate(innerNodeResult.Id, existInnerNode.Id);
                }

                //set tags
                UpdateTags(existInnerNode.Data, innerNodeResult.Tags, existInnerNode.Data.Id);

                //звписать свойства в слепок
                UpdateProps(existInnerNode.Data.Properties, instTmpl, existInnerNode.Data, innerNodeResult);

                //выставить разрешения
                UpdateAcl(existInnerNode.Data, innerNodeResult, existInnerNode.Data.Id);

                //обновить задачи
                UpdateTasks(existInnerNode.Data.Tasks, innerNodeResult.Tasks);

                //обновить представления
                UpdatePresentations(existInnerNode.Data.Presentations, innerNodeResult.Presentations);

                UpdateInnerStruct(instTmpl, existInnerNode, innerNodeResult);
            }
        }

        /// <summary>
        /// Presentations receive only tag and access list updates. They are matched by resolved
        /// template id, unknown ones are skipped, and operations are keyed to the presentation's
        /// NodeId.
        /// </summary>
        private void UpdatePresentations(IEnumerable<NodePresentation> presentations, IEnumerable<PresEditResult> presEditResults)
        {
            if (presentations == null || presEditResults == null)
            {
                return;
            }

            foreach (var presEditResult in presEditResults)
            {
                //получить ID шаблона добавляемого представления
                var tmplId = _idStore.GetId(presEditResult.TemplateId);

                //проверка - это представление уже есть в текущем объекте
                var existPres = presentations.FirstOrDefault(p => p.TemplateId == tmplId);
                if (existPres == null)
                {
                    continue;
                }

                //set tags
                UpdateTags(existPres, presEditResult.Tags, existPres.NodeId);

                //выставить разрешения
                UpdateAcl(existPres, presEditResult, existPres.NodeId);
            }
        }

        /// <summary>
        /// Matches each task edit to a loaded task by resolved template id, registers its client
        /// id, then applies alias binding edits; only the first task with that template id is
        /// updated.
        /// </summary>
        private void UpdateTasks(IEnumerable<NodeTask> tasks, IEnumerable<TaskEditResult> fbEditResults)
        {
            if (tasks == null || fbEditResults == null)
            {
                return;
            }
            foreach (var fbEditResult in fbEditResults)
            {
                //получить ID шаблона добавляемого задания
                var tmplId = _idStore.GetId(fbEditResult.TemplateId);
                //задание (их может быть несколько - по names)
                var existTask = tasks.FirstOrDefault(p => p.TemplateId == tmplId);
                if (existTask == null)
                {
                    continue;
                }

                // присутствует в принятой структуре - зарегистрировать в кеше id, обновить его параметры
                if (fbEditResult.Id != null)
                {
                    _idStore.AddOrUpdate(fbEditResult.Id, existTask.Id);
                }

                //алиасы
                var allAliases = fbEditResult.GetAllAlises();
                // GetAllAlises is called before this check, but the aliases are applied only when
                // the loaded task has an alias collection.
                if (existTask.Aliases != null)
                {
                    foreach (var fbAliasEditResult in allAliases)
                    {
                        UpdateAlias(fbAliasEditResult, existTask);
                    }
                }               
            }
        }

        private void UpdateAlias(TaskAliasEditResult fbAliasEditResult, NodeTask existedTask)
        {
            // Only aliases whose binding changed and that are not template bindings are touched.
            if (!fbAliasEditResult.BindChanged || fbAliasEditResult.IsTemplateBinding)
            {
                return;
            }

            var aliasTmplId = _idStore.GetId(fbAliasEditResult.TemplateId);

            //алиас задания
            var fbAlias = existedTask.Aliases.FirstOrDefault(a => a.TemplateId == aliasTmplId);
            if (fbAlias == null) 
            {
                return;
            }

            // An empty PropertyBindId means unbinding. Example: an alias bound to a property that
            // receives an empty bind gets PropertyId null and one edit operation; an unchanged
            // bind queues nothing.
            var propId = string.IsNullOrEmpty(fbAliasEditResult.PropertyBindId) 
                       ? (Guid?)null 
                       : _idStore.GetId(fbAliasEditResult.PropertyBindId);

            //сравнить бинд плановый и реальный
            if (fbAlias.PropertyId != propId)
            {
                fbAlias.PropertyId = propId;
                _changes.Add(new NodeDomainOperation(DomainOperation.CreateForEdit(fbAlias), existedTask.NodeId));
            }
        }

        /// <summary>
        /// For each property edit matched by resolved template id, it registers the client id,
        /// writes a new value if flagged, then updates tags, the access list and the task link.
        /// Edits with no matching loaded property are skipped.
        /// </summary>
        private void UpdateProps(IEnumerable<NodeProperty> existedProps, INodeTemplate template, Node existedObject, INodeEditResult nodeResult)
        {
            if (existedProps == null || nodeResult.Properties == null)
            {
                return;
            }
            foreach (var propModel in nodeResult.Properties)
            {
                //получить ID шаблона свойства
                var tmplId = _idStore.GetId(propModel.TemplateId);
                // свойство задания, прочитать значение
                var existedProp = existedProps.FirstOrDefault(p => p.TemplateId == tmplId);
                if (existedProp == null)
                {
                    continue;
                }

                //получено значение - записать его в полученное свойство (или очистить)  
                _idStore.AddOrUpdate(propModel.Id, existedProp.Id);

                //изменилось значение
                if (propModel.ValueChanged)
                {
                    // A null or empty string resets the property to its type's default instead of
                    // parsing. The same PropertyValue instance is set on the entity and collected
                    // for the out parameter of GetChanges; no edit operation is queued for the
                    // value itself.
                    var newValue = !string.IsNullOrEmpty(propModel.Value)
                        ? ValueContainer.Parse(propModel.Value, existedProp.DataType, false)
                        : ValueContainer.CreateDefault(existedProp.DataType, false);
                    var cur = MinoVel.Infrastructure.Common.PropertyValue.Create(existedProp.Id, newValue);

                    existedProp.Value = cur;
                    _newValues.Add(cur);
                }

                //set tags
                UpdateTags(existedProp, propModel.Tags, existedProp.NodeId);
                
                //выставить разрешения
                UpdateAcl(existedProp, propModel, existedProp.NodeId);

                //выставить привязку под задачу
                UpdateLinkedTasks(propModel, existedProp, template, existedObject);
            }
        }

        /// <summary>
        /// Обновить привязку свойства к задаче контроля
        /// </summary>
        private void UpdateLinkedTasks(PropEditResult propEditResult, NodeProperty existedProp, INodeTemplate template, Node existedObject)
        {
            // Runs only when the edit reports a bind change and both the template and the node
            // have task collections.
            if (template.TaskTemplates == null || existedObject.Tasks == null || !propEditResult.IsBindChanged)
            {
                return;
            }

            //привязка к шаблону задачи по свойству
            //задача контроля
            var propTemplateId = existedProp.TemplateId.ToString();
            // The linked task template must meet two conditions: it derives from the task template
            // cached at construction, and its "PropertyLink" attribute equals this property's
            // template id as a string.
            var linkedTmplTask = template.TaskTemplates.FirstOrDefault(t =>
                t.OriginalTemplateId == _rwTaskId &&                
                EntityHelper.GetTmplAttrValueString(t, "PropertyLink", null) == propTemplateId);
            if (linkedTmplTask == null)
            {
                return;
            }

            var linkedTask = existedObject.Tasks.FirstOrDefault(t => t.TemplateId == linkedTmplTask.Id);
            if (linkedTask == null)
            {
                return;
            }

            //алиас чтения
            var propInAlias = linkedTask.Aliases.First(a => a.NameInternal == "ChannelIn");
            var srcInAlias = linkedTmplTask.Aliases.FirstOrDefault(a => a.Id == propInAlias.TemplateId);

            //читать разрешено, привязка есть
            if (propEditResult.LinkRead && !string.IsNullOrEmpty(propEditResult.Bind))
            {
                // The comparison is textual: Bind is compared with PropertyId's default string
                // form. An unset nullable Guid gives an empty string, so a non-empty Bind always
                // counts as a change when nothing is bound yet.
                if (propEditResult.Bind != propInAlias.PropertyId.ToString())
                {
                    propInAlias.PropertyId = _idStore.GetId(propEditResult.Bind);

                    _changes.Add(new NodeDomainOperation(DomainOperation.CreateForEdit(propInAlias), existedObject.Id));
                }
            }
            else if (propInAlias.PropertyId != null)
            {
                propInAlias.PropertyId = null;
                _changes.Add(new NodeDomainOperation(DomainOperation.CreateForEdit(propInAlias), existedObject.Id));
            }

            //алиас записи
            var propOutAlias = linkedTask.Aliases.First(a => a.NameInternal == "ChannelOut");

            //писать разрешено, привязка есть
            if (propEditResult.LinkWrite && !string.IsNullOrEmpty(propEditResult.Bind))
            {
                if (propEditResult.Bind != propOutAlias.PropertyId.ToString())
                {
                    propOutAlias.PropertyId = _idStore.GetId(propEditResult.Bind);

                    _changes.Add(new NodeDomainOperation(DomainOperation.CreateForEdit(propOutAlias), existedObject.Id));
                }
            }
            else if (propOutAlias.PropertyId != null)
            {
                propOutAlias.PropertyId = null;
                _changes.Add(new NodeDomainOperation(DomainOperation.CreateForEdit(propOutAlias), existedObject.Id));
            }
        }

        /// <summary>
        /// Queues whatever CommonSTools.UpdateTags returns as a single operation under the given
        /// node id on every call, whatever tagModels holds.
        /// </summary>
        private void UpdateTags(IHasTags hasTags, IEnumerable<MinoVel.Service.ViewModels.Edit.TagEditResult> tagModels, Guid nodeId)
        {        
            _changes.Add(new NodeDomainOperation(CommonSTools.UpdateTags(hasTags, tagModels), nodeId));
        }

        /// <summary>
        /// May queue any number of operations, since CommonSTools.UpdateAcl returns a sequence that
        /// is added in full.
        /// </summary>
        private void UpdateAcl(IHasAccessList hasAcl, IHasAccessListResult aclModel, Guid nodeId)
        {
            _changes.AddRange(CommonSTools.UpdateAcl(hasAcl, aclModel, nodeId));
        }

        private void UpdateNetVarsName(Guid propertyId, NodeTaskAliasTemplate tmplAlias)
        {
            _webCache.FindProperty(propertyId);
        }
    }
}
