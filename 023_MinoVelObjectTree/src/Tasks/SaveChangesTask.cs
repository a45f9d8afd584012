/*
 * Applies a batch of per-node domain operations to a tree repository inside one transaction and
 * then reports what changed. OnExecute handles the batch in stages: node deletions, then parent
 * changes, then the remaining entity operations grouped by entity type and saved in TypeComparator
 * rank order, then property and template values, and finally template version bumps and a reload
 * of the affected nodes. Deletion, parent-change and version stages each return NodeChange
 * records. After a successful commit these records go to the tree server with the user id, and the
 * saved property values go to the data client. A failure in any stage rolls back the whole
 * transaction and rethrows.
 */
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Common;
using MinoVel.Core.Data;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using Microsoft.Practices.ObjectBuilder2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MinoVel.ObjectTree.Tasks
{
    internal partial class SaveChangesTask : ObjectDataBaseTask
    {
        #region Fields

        /// <summary>
        /// Batch to apply; each item targets one node by NodeId. When it is null or empty,
        /// OnExecute returns before opening a transaction.
        /// </summary>
        private NodeDomainOperation[] _operations;
        /// <summary>
        /// Receiver of the NodeChange list after commit; when null, as with the single-argument
        /// factory, no changes are sent.
        /// </summary>
        private ITreeServer _server;
        /// <summary>
        /// Receives the saved PropertyValue list after commit; when null, that notification is
        /// skipped.
        /// </summary>
        private IDataClient _dataClient;
        /// <summary>
        /// User id passed with the change notification; left as Guid.Empty by the single-argument
        /// factory.
        /// </summary>
        private Guid _userId;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Private, so instances come only from the CreateForTree factories, and each of them sets
        /// the base-class CanExecuteOnEmptyBase flag.
        /// </summary>
        private SaveChangesTask()
        {
            CanExecuteOnEmptyBase = true;
        }

        #endregion Constructors

        #region Static

        /// <summary>
        /// Takes the operations and the user id from the request args.
        /// </summary>
        public static SaveChangesTask CreateForTree(ITreeServer sender, IDataClient dataClient, ChangeNodesRequestArgs args)
        {
            return new SaveChangesTask()
            {
                _operations = args.Data,
                _server = sender,
                _dataClient = dataClient,
                _userId = args.UserId
            };
        }

        public static SaveChangesTask CreateForTree(ITreeServer sender, IDataClient dataClient, NodeDomainOperation[] operations, Guid userId)
        {
            return new SaveChangesTask()
            {
                _operations = operations,
                _dataClient = dataClient,
                _server = sender,
                _userId = userId
            };
        }

        /// <summary>
        /// Builds a task with no server and no data client, so the changes are saved but nobody is
        /// notified.
        /// </summary>
        public static SaveChangesTask CreateForTree(NodeDomainOperation[] operations)
        {
            return new SaveChangesTask()
            {
                _operations = operations
            };
        }

        /// <summary>
        /// Flattens the operations into (node id, operation) pairs, with Replace already expanded,
        /// and groups them by the runtime type of each entity. A type carrying
        /// TablePerTypeAttribute also has its list merged under its BaseType. The result is then
        /// re-inserted in TypeComparator rank order, so SaveEntities visits lower ranks first. This
        /// relies on Dictionary enumerating in insertion order when nothing is removed. OrderBy is
        /// stable, so keys with equal rank keep their earlier order.
        /// </summary>
        private static IDictionary<Type, List<Tuple<Guid, DomainOperation>>> PrepareOperations(IEnumerable<NodeDomainOperation> operations)
        {
            var typeDict = operations
                .SelectMany(PrepareNodeDomainOperation)
                .GroupBy(t => t.Item2.DomainEntity.GetType())
                .ToDictionary(t => t.Key);

            var ret = new Dictionary<Type, List<Tuple<Guid, DomainOperation>>>(typeDict.Count);

            foreach (var item in typeDict)
            {
                // For a derived type D with the attribute and base type B, D's pairs are stored
                // under both B and D, so they are written once per table.
                if (IsInherit(item.Key))
                {
                    ret.AddOrUpdateCollection(item.Key.BaseType, item.Value);
                }

                ret.AddOrUpdateCollection(item.Key, item.Value);
            }

            var dict = new Dictionary<Type, List<Tuple<Guid, DomainOperation>>>();

            foreach (var item in ret.OrderBy(TypeComparator))
            {
                dict.Add(item.Key, item.Value);
            }

            return dict;
        }

        /// <summary>
        /// Tags every operation of one node with that node's NodeId. A Replace becomes a delete of
        /// the entity followed by the add operations from DomainOperation.ParseAdd. Any other type
        /// passes through unchanged, so one Replace of an entity may yield 1 + n pairs.
        /// </summary>
        private static IEnumerable<Tuple<Guid, DomainOperation>> PrepareNodeDomainOperation(NodeDomainOperation operation)
        {
            return operation.Operations.SelectMany(op =>
            {
                if (op.OperationType == EChangeType.Replace)
                {
                    var list = new List<Tuple<Guid, DomainOperation>>
                    {
                        new Tuple<Guid, DomainOperation>(operation.NodeId, DomainOperation.CreateForDelete(op.DomainEntity))
                    };
                    list.AddRange(DomainOperation.ParseAdd(op.DomainEntity).Select(o => new Tuple<Guid, DomainOperation>(operation.NodeId, o)));

                    return list;
                }
                return new List<Tuple<Guid, DomainOperation>>
                {
                    new Tuple<Guid, DomainOperation>(operation.NodeId, op)
                };
            });
        }

        /// <summary>
        /// The stages run in a fixed order on one transaction. Deleted and re-parented nodes are
        /// taken out of the batch before the general save, and versions are handled last, so the
        /// reload sees every earlier write.
        /// </summary>
        protected override void OnExecute(ITreeRepository repository, ILog logger)
        {
            if (_operations == null || _operations.Length == 0)
            {
                return;
            }

            var ret = new List<NodeChange>();

            var props = new List<PropertyValue>();

            // Checked after the transaction, so notification is decided by which factory built the
            // task, not by what was saved.
            var objChanged = _server != null;

            logger.DebugFormat("Сохранение нодов, количество: " + _operations.Length);

            var sw = Stopwatch.StartNew();
            using (var transaction = repository.BeginTransaction())
            {
                try
                {
                    // A node counts as deleted only if its own Node entity has a Delete operation.
                    // Its whole NodeDomainOperation is then left out of SaveEntities and
                    // SaveVersions.
                    ret.AddRange(DeleteNodes(
                            _operations
                                .Where(op => IsNodeDeleted(op))
                                .Select(op => op.NodeId),
                            repository,
                            logger,
                            transaction
                            )
                    );

                    // From each re-parented node's operations, every Node entity is taken whatever
                    // its own operation type is. All other entities in that operation are not
                    // saved by SaveEntities.
                    ret.AddRange(SaveChangeParentNodes(
                        _operations
                            .Where(op => IsNodeChangeParent(op))
                            .SelectMany(op => op.Operations)
                            .Select(op => op.DomainEntity)
                            .OfType<Node>()
                            .ToList(),
                        repository,
                        logger,
                        transaction)
                    );

                    // Only operations that are neither deletions nor parent changes reach the
                    // type-ordered save and the version stage.
                    var operations = _operations
                        .Where(op => !IsNodeDeleted(op) && !IsNodeChangeParent(op))
                            .ToList();

                    SaveEntities(operations, repository, logger, transaction);

                    // Read from the full batch, including deleted and re-parented nodes. Only Add,
                    // Edit and Replace entries of type NodePropertyTemplate with a ValueContainer
                    // count.
                    var templateValues = _operations.SelectMany(nd => nd.Operations)
                                                    .Where(s => (s.OperationType == EChangeType.Add || s.OperationType == EChangeType.Edit || s.OperationType == EChangeType.Replace))
                                                    .Select(s => s.DomainEntity)
                                                    .OfType<NodePropertyTemplate>()
                                                    .Where(pt => pt.ValueContainer != null)
                                                    .ToList();
                    // Assigned to the outer variable so it can be sent to the data client after
                    // commit. Null values are dropped.
                    props = _operations.SelectMany(nd => nd.Operations)
                                                    .Where(s => (s.OperationType == EChangeType.Add || s.OperationType == EChangeType.Edit || s.OperationType == EChangeType.Replace))
                                                 .Select(s => s.DomainEntity)
                                                 .OfType<NodeProperty>()
                                                 .Select(s => s.Value)
                                                 .WhereNotNull()
                                                 .ToList();
                    SaveValues(templateValues, props, repository, logger, transaction);

                    // Runs after the values are saved, so the reloaded nodes carry the new state.
                    // Its NodeChange records join the deletion and parent-change records.
                    ret.AddRange(SaveVersions(operations, repository, logger, transaction));

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Rolls back everything written so far in every stage before rethrowing, so no
                    // partial batch stays in the repository.
                    sw.Stop();
                    transaction.Rollback();
                    throw ex;
                }
            }

            sw.Stop();

            logger.DebugFormat("Сохранение нодов завершено за {0} мс.", sw.ElapsedMilliseconds);

            // Reached only when the commit succeeded. Nulls are filtered because
            // CreateRemovedChanged returns null for a null node.
            if (objChanged)
            {
                _server.SendChanges(ret.Where(c => c != null).ToArray(), _userId);
            }

            if (_dataClient != null && props.Count > 0)
            {
                _dataClient.SendPropertyChangedRequest(props);
            }
        }

        /// <summary>
        /// Writes the remaining operations with one DoEntityOperations call per entity type, in the
        /// order set by PrepareOperations. Any error is wrapped with a save message.
        /// </summary>
        private static void SaveEntities(List<NodeDomainOperation> operations, ITreeRepository repository, ILog log, System.Data.IDbTransaction transaction = null)
        {
            if (operations.Count == 0)
            {
                return;
            }

            log.DebugFormat("Сохранение обновлений нодов, количество: {0}", operations.Count);
            var sw = new Stopwatch();
            sw.Start();

            try
            {
                var opsDict = PrepareOperations(operations);

                foreach (var typeItem in opsDict)
                {
                    repository.DoEntityOperations(typeItem.Key, typeItem.Value, transaction);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при сохранении изменений нодов", e);
            }

            sw.Stop();
            log.DebugFormat("Сохранение обновлений нодов завершено за {0} мс.", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Deletes the whole branch under each given root, not only the roots. It returns one
        /// delete NodeChange per loaded node. The id sequence is a lazy query, so it is enumerated
        /// by Count and again by the repository.
        /// </summary>
        private static IEnumerable<NodeChange> DeleteNodes(IEnumerable<Guid> nodeIds, ITreeRepository repository, ILog log, System.Data.IDbTransaction transaction = null)
        {
            var length = nodeIds.Count();
            if (length == 0)
            {
                return new NodeChange[0];
            }

            log.DebugFormat("Удаление нодов, колличество: {0}", length);
            var sw = Stopwatch.StartNew();
            List<NodeChange> ret;
            try
            {
                // Map, FunctionalBlock and Presentations content is loaded so CreateRemovedChanged
                // can list each node's properties, tasks and presentations.
                var res = repository.LoadBrancesByRoots(ENodeContent.Map | ENodeContent.FunctionalBlock | ENodeContent.Presentations, nodeIds, transaction);

                repository.DoEntityOperations(typeof(Node), res.Select(n => new Tuple<Guid, DomainOperation>(n.Id, DomainOperation.CreateForDelete(n))).ToList(), transaction);

                ret = res.Select(CreateRemovedChanged).ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при удалении нодов", e);
            }

            sw.Stop();
            log.DebugFormat("Удаление нодов завершено за {0} мс.", sw.ElapsedMilliseconds);

            return ret;
        }

        /// <summary>
        /// Saves each node as an Edit carrying its new parent, and updates stored paths of the
        /// moved branches when they have descendants. Every node is reported as an edit change.
        /// </summary>
        private IEnumerable<NodeChange> SaveChangeParentNodes(IEnumerable<Node> nodes, ITreeRepository repository, ILog log, System.Data.IDbTransaction transaction = null)
        {
            var length = nodes.Count();

            if (length == 0)
            {
                return new NodeChange[0];
            }
            log.DebugFormat("Изменения родителей нодов, колличество: {0}", length);
            var sw = Stopwatch.StartNew();
            List<NodeChange> ret;
            try
            {
                var ids = nodes.Select(n => n.Id).ToList();

                // Branches are loaded before the edit is written, with Map content only.
                var children = repository.LoadBrancesByRoots(ENodeContent.Map, ids, transaction);

                repository.DoEntityOperations(typeof(Node), nodes.Select(n => new Tuple<Guid, DomainOperation>(n.Id, DomainOperation.CreateForEdit(n))), transaction);

                // Path updates run only when the branches hold more nodes than were moved. For
                // example, 2 moved nodes with 5 loaded gives an update, while 2 loaded skips it.
                if (length < children.Count())
                {
                    repository.UpdateNodePathForRoots(ids, children, transaction);
                }

                ret = nodes.Select(n => NodeChange.CreateForEdit(n, new DomainOperation[] { DomainOperation.CreateForEdit(n) })).ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при изменении родителей нодов", e);
            }

            sw.Stop();

            log.DebugFormat("Изменение родителей нодов завершено за {0} мс", sw.ElapsedMilliseconds);

            return ret;
        }

        /// <summary>
        /// Saves template-held values and plain property values in two separate repository calls,
        /// each timed and logged. An empty list skips its call, and both lists empty skips the
        /// method.
        /// </summary>
        public void SaveValues(List<NodePropertyTemplate> templateValues, List<PropertyValue> values, ITreeRepository repository, ILog log, System.Data.IDbTransaction transaction = null)
        {
            if (templateValues.Count == 0 && values.Count == 0)
            {
                return;
            }

            try
            {
                if (templateValues.Count > 0)
                {
                    log.DebugFormat("Сохранение шаблонных значений свойств нодов, количество: {0}", templateValues.Count);
                    var sw = Stopwatch.StartNew();
                    repository.SaveTemplatedValues(templateValues, transaction);
                    sw.Stop();
                    log.DebugFormat("Сохранение шаблонных значений свойств нодов завершено за {0} мс.", sw.ElapsedMilliseconds);
                }

                if (values.Count > 0)
                {
                    log.DebugFormat("Сохранение значений свойств нодов, количество: {0}", values.Count);
                    var sw = Stopwatch.StartNew();
                    repository.SaveValues(values, transaction);
                    sw.Stop();
                    log.DebugFormat("Сохранение значений свойств нодов завершено за {0} мс.", sw.ElapsedMilliseconds);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при сохранении значений нодов", e);
            }
        }

        /// <summary>
        /// Builds a map from node id to its operations, reloads those nodes, and saves an increased
        /// version for every template among them. Each version operation is added to its node's
        /// list, and one NodeChange is made per reloaded node found in the map.
        /// </summary>
        private static IEnumerable<NodeChange> SaveVersions(List<NodeDomainOperation> operations, ITreeRepository repository, ILog log, System.Data.IDbTransaction transaction = null)
        {
            if (operations == null || operations.Count == 0)
            {
                return new NodeChange[0];
            }

            log.DebugFormat("Загрузка нодов, количество {0}", operations.Count);
            var sw = Stopwatch.StartNew();

            var ret = new List<NodeChange>();

            var opsDict = new Dictionary<Guid, List<DomainOperation>>();
            foreach (var nodeOp in operations)
            {
                opsDict.AddOrUpdate(nodeOp.NodeId, nodeOp.Operations.ToList());
            }

            List<Node> loadNodes;
            try
            {
                // Errors from loading or versioning are wrapped, while building the change list
                // below runs outside the try.
                loadNodes = LoadNodes(operations.Select(o => o.NodeId), repository, transaction);

                var templates = loadNodes.Where(n => n.IsTemplate).ToList();

                log.DebugFormat("Сохранение версий шаблонов, количество {0}", templates.Count);

                var swt = Stopwatch.StartNew();
                // Version operations are grouped by the runtime type of their entity, so each
                // template kind is written in one DoEntityOperations call.
                foreach (var item in templates.Select(t => new Tuple<Guid, DomainOperation>(t.Id, IncreaseVersion(t))).ToList().GroupBy(t => t.Item2.DomainEntity.GetType()))
                {
                    repository.DoEntityOperations(item.Key, item, transaction);
                    // The version operation is appended so it is part of that node's notification;
                    // GetOrCreate covers a node that had no list yet.
                    item.ForEach(o => opsDict.GetOrCreate(o.Item1).Add(o.Item2));
                }
                swt.Stop();
                log.DebugFormat("Сохранение версий шаблонов за {0} мс.", swt.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при сохранении версий нодов", e);
            }

            foreach (var node in loadNodes)
            {
                List<DomainOperation> list;
                if (opsDict.TryGetValue(node.Id, out list))
                {
                    // The change is Add if any operation adds a Node, otherwise Edit. For example,
                    // a list with a NodeProperty Edit and a Node Add gives Add.
                    ret.Add(new NodeChange(node, list.Any(o => o.DomainEntity is Node && o.OperationType == EChangeType.Add) ? EChangeType.Add : EChangeType.Edit, list));
                }
            }

            sw.Stop();

            log.DebugFormat("Загрузка нодов завершена за {0} мс", sw.ElapsedMilliseconds);

            return ret;
        }

        /// <summary>
        /// Loads the nodes and drops nulls, keeping non-template nodes as loaded. Node,
        /// presentation and functional-block templates are reloaded through their own repository
        /// method and appended after the plain nodes.
        /// </summary>
        private static List<Node> LoadNodes(IEnumerable<Guid> ids, ITreeRepository repository, System.Data.IDbTransaction transaction = null)
        {
            var loadNodes = repository
                .LoadNodes(ENodeContent.Map | ENodeContent.FunctionalBlock | ENodeContent.Presentations, ids, transaction)
                .Where(n => n != null)
                .ToList();

            var ret = loadNodes.Where(n => !n.IsTemplate).ToList();

            var nts = loadNodes.Where(n => n.IsNodeTemplate).Select(n => n.Id).ToList();
            var pts = loadNodes.Where(n => n.IsPresTemplate).Select(n => n.Id).ToList();
            var fts = loadNodes.Where(n => n.IsFbTemplate).Select(n => n.Id).ToList();

            if (nts.Count > 0)
            {
                ret.AddRange(repository.LoadObjTemplate(nts, transaction));
            }
            if (pts.Count > 0)
            {
                ret.AddRange(repository.LoadPresTemplates(pts, transaction));
            }
            if (fts.Count > 0)
            {
                ret.AddRange(repository.LoadFbTemplates(fts, transaction));
            }

            return ret;
        }

        /// <summary>
        /// Builds the delete notification for one node. It holds the node's delete plus a delete
        /// for each of its properties, tasks and presentations where those collections are not
        /// null.
        /// </summary>
        private static NodeChange CreateRemovedChanged(Node node)
        {
            if (node == null)
            {
                return null;
            }

            var ops = new List<DomainOperation>()
            {
                { DomainOperation.CreateForDelete(node)}
            };
            if (node.Properties != null)
            {
                ops.AddRange(node.Properties.Select(DomainOperation.CreateForDelete));
            }
            if (node.Tasks != null)
            {
                ops.AddRange(node.Tasks.Select(DomainOperation.CreateForDelete));
            }
            if (node.Presentations != null)
            {
                ops.AddRange(node.Presentations.Select(DomainOperation.CreateForDelete));
            }

            return NodeChange.CreateForDelete(node, ops);
        }

        /// <summary>
        /// True when the operation deletes the Node whose Id equals the operation's NodeId; a
        /// Guid.Empty NodeId never counts. A delete of some other Node inside the list does not
        /// qualify.
        /// </summary>
        private static bool IsNodeDeleted(NodeDomainOperation operation)
        {
            if (operation.NodeId == Guid.Empty)
            {
                return false;
            }
            return operation.Operations.Any(t => t.DomainEntity is Node &&
            ((Node)t.DomainEntity).Id == operation.NodeId && t.OperationType == EChangeType.Delete);
        }

        /// <summary>
        /// Same test as IsNodeDeleted, for ChangeParent. If both apply, deletion wins, because
        /// IsNodeChangeParent is only used on operations that are not deleted.
        /// </summary>
        private static bool IsNodeChangeParent(NodeDomainOperation operation)
        {
            if (operation.NodeId == Guid.Empty)
            {
                return false;
            }
            return operation.Operations.Any(t => t.DomainEntity is Node &&
            ((Node)t.DomainEntity).Id == operation.NodeId && t.OperationType == EChangeType.ChangeParent);
        }

        /// <summary>
        /// Sort key for entity types when saving: lower values are written first. Node is 1, so
        /// nodes exist before their templates, presentations, tasks and properties. Instances and
        /// template parts come later, in ranks 9 to 16. Any type not listed gets 20 and is saved
        /// last.
        /// </summary>
        private static int TypeComparator(KeyValuePair<Type, List<Tuple<Guid, DomainOperation>>> o)
        {
            if (o.Key == typeof(Node))
            {
                return 1;
            }
            if (o.Key == typeof(NodeTemplate) ||
                o.Key == typeof(FbTemplate) ||
                o.Key == typeof(PresentationTemplate))
            {
                return 2;
            }
            if (o.Key == typeof(NodePresentation))
            {
                return 3;
            }
            if (o.Key == typeof(NodeTask))
            {
                return 4;
            }
            if (o.Key == typeof(NodeProperty))
            {
                return 5;
            }
            if (o.Key == typeof(PresentationProperty))
            {
                return 6;
            }
            if (o.Key == typeof(TaskAlias))
            {
                return 7;
            }
            if (o.Key == typeof(NodeTemplateInstance) ||
                o.Key == typeof(FbTemplateInstance))
            {
                return 9;
            }
            if (o.Key == typeof(NodePresentationTemplate))
            {
                return 10;
            }
            if (o.Key == typeof(NodeTaskTemplate))
            {
                return 11;
            }
            if (o.Key == typeof(NodePropertyTemplate))
            {
                return 12;
            }
            if (o.Key == typeof(PresentationPropertyTemplate))
            {
                return 13;
            }
            if (o.Key == typeof(NodeTaskAliasTemplate))
            {
                return 14;
            }
            if (o.Key == typeof(FbAliasTemplate))
            {
                return 15;
            }
            if (o.Key == typeof(NodePresentationPropertyTemplate))
            {
                return 16;
            }
            return 20;
        }

        /// <summary>
        /// A type counts as inheriting when it or a base class carries TablePerTypeAttribute,
        /// because the lookup is called with inherit set to true.
        /// </summary>
        private static bool IsInherit(Type type)
        {
            return type.GetCustomAttributes(typeof(TablePerTypeAttribute), true).Any();
        }

        #endregion Static
    }
}
