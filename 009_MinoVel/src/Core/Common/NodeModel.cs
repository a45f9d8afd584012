/*
 * Two mechanisms live here. NodeModel is a base class that pushes incoming property values into a
 * subclass, either through reflection onto its own properties or through callbacks. It keys both
 * by the property ids of the node given to Register, and Register must run before OnValueChanged
 * can route anything. NodeStorage keeps the latest Node per id, and each entry's StorageContext
 * carries the change mark from the most recent MergeChanges batch. Readers query those marks to
 * find what was added, edited or deleted. Every access to the storage dictionary goes through one
 * lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities.Main;
using System.Reflection;
using Beldeno.Tools;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Value;

namespace MinoVel.Core.Common
{
    #region Nested types

    /// <summary>
    /// Subclasses declare name-based bindings through MapProps and MapActions; Register turns those
    /// names into property-id keys, so incoming values can be routed by id alone.
    /// </summary>
    public abstract class NodeModel
    {
        #region Fields

        /// <summary>
        /// Maps a node property id to the public property of the runtime model type that receives
        /// its converted value.
        /// </summary>
        private readonly Dictionary<Guid, PropertyInfo> _propMappings = new Dictionary<Guid, PropertyInfo>();
        /// <summary>
        /// Maps a node property id to a callback that receives the raw PropertyValue; the same id
        /// may also appear in the property map, and then both fire.
        /// </summary>
        private readonly Dictionary<Guid, Action<MinoVel.Infrastructure.Common.PropertyValue>> _actMappings = new Dictionary<Guid, Action<MinoVel.Infrastructure.Common.PropertyValue>>();

        #endregion

        #region Properties

        public Guid Id { get; private set; }

        public string DisplayName { get; private set; }

        public string Description { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Each key must name both a node property and a public property of the model; the string
        /// array value is only checked for null here, and a null value skips the entry.
        /// </summary>
        protected virtual IReadOnlyDictionary<string, string[]> MapProps()
        {
            return null;
        }

        /// <summary>
        /// Each key lists candidate node property names; only the first node property whose name is
        /// in the array gets the action.
        /// </summary>
        protected virtual IReadOnlyDictionary<string[], Action<MinoVel.Infrastructure.Common.PropertyValue>> MapActions()
        {
            return null;
        }

        /// <summary>
        /// Called by Register after the mappings are built and before stored values are replayed,
        /// so mapped values replayed afterwards override whatever this hook sets.
        /// </summary>
        protected virtual void UpdateValue(Node node)
        {
        }

        #endregion

        #region Service Methods

        /// <summary>
        /// Copies identity from the node, rebuilds both maps, calls UpdateValue, then replays every
        /// non-null property value through OnValueChanged so the model starts in sync with the
        /// node.
        /// </summary>
        public void Register(Node node)
        {
            Id = node.Id;
            DisplayName = node.DisplayName;
            Description = node.Description;
            var propMapProps = MapProps();
            // GetType returns the runtime subclass, so properties declared on the derived model
            // are found by name.
            var propModelProps = GetType().GetProperties();

            // The maps are rebuilt only when the node carries a property list; with a null list
            // the previous mappings stay in place.
            if (node.Properties != null)
            {
                // PropertyMapping
                lock (_propMappings)
                {
                    // Clearing inside the lock means a concurrent OnValueChanged sees either the
                    // old map or the new complete one, never a half-filled one.
                    _propMappings.Clear();

                    if (propMapProps != null)
                        foreach (var kvp in propMapProps)
                        {
                            if (kvp.Value == null)
                                continue;

                            // A mapped name that the node lacks is skipped silently; a name the
                            // node has but the model lacks throws below.
                            var modelProp = node.Properties.FirstOrDefault(p => p.Name == kvp.Key);

                            if (modelProp == null)
                                continue;

                            var nodeProp = propModelProps.FirstOrDefault(p => p.Name == kvp.Key);

                            if (nodeProp == null)
                                throw new KeyNotFoundException("Не найдено свойство " + kvp.Key);

                            _propMappings.AddOrUpdate(modelProp.Id, nodeProp);
                        }
                }

                //ActionMapping
                var actMapProps = MapActions();

                lock (_actMappings)
                {
                    _actMappings.Clear();

                    if (actMapProps != null)
                        foreach (var kvp in actMapProps)
                        {
                            if (kvp.Value == null)
                                continue;

                            // For a key of {"A","B"}, whichever node property named A or B comes
                            // first in node.Properties supplies the id.
                            var modelProp = node.Properties.FirstOrDefault(p => kvp.Key.Contains(p.Name));

                            if (modelProp == null)
                                continue;

                            _actMappings.AddOrUpdate(modelProp.Id, kvp.Value);
                        }
                }
            }

            // Runs after the lock blocks close, so the hook can itself call OnValueChanged or
            // GetPropSubscribes without nesting locks.
            UpdateValue(node);

            if (node.Properties != null)
            {
                foreach (var property in node.Properties)
                {
                    if (property.Value != null)
                        OnValueChanged(property.Value);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true when the value's property id hit either map; values for unmapped ids are
        /// ignored and return false.
        /// </summary>
        public bool OnValueChanged(MinoVel.Infrastructure.Common.PropertyValue value)
        {
            var isChanged = false;
            PropertyInfo nodeProp; lock (_propMappings) { nodeProp = _propMappings.GetValueOrDefault(value.PropertyId); }
            var valueContainer = value.ValueContainer;

            if (nodeProp != null)
            {
                object propValue;

                // Converts by the exact target type: when a Safe getter yields null, an Int32
                // property gets 0 while an Int32? property keeps null, and the same pattern
                // applies to double, DateTime, Guid and bool; any other type throws.
                if (nodeProp.PropertyType == typeof(Int32))
                    propValue = valueContainer.GetInt32Safe() ?? default(Int32);
                else if (nodeProp.PropertyType == typeof(Int32?))
                    propValue = valueContainer.GetInt32Safe();
                else if (nodeProp.PropertyType == typeof(double))
                    propValue = valueContainer.GetDoubleSafe() ?? default(double);
                else if (nodeProp.PropertyType == typeof(double?))
                    propValue = valueContainer.GetDoubleSafe();
                else if (nodeProp.PropertyType == typeof(DateTime))
                    propValue = valueContainer.GetDateTimeSafe() ?? default(DateTime);
                else if (nodeProp.PropertyType == typeof(DateTime?))
                    propValue = valueContainer.GetDateTimeSafe();
                else if (nodeProp.PropertyType == typeof(Guid))
                    propValue = valueContainer.GetGuidSafe() ?? default(Guid);
                else if (nodeProp.PropertyType == typeof(Guid?))
                    propValue = valueContainer.GetGuidSafe();
                else if (nodeProp.PropertyType == typeof(String))
                    propValue = valueContainer.GetString();
                else if (nodeProp.PropertyType == typeof(bool))
                    propValue = valueContainer.GetBoolSafe() ?? default(bool);
                else if (nodeProp.PropertyType == typeof(bool?))
                    propValue = valueContainer.GetBoolSafe();
                else
                    throw new Exception(
                        string.Format("Тип привязанного значения не может быть обработан. Название свойства: {0}, тип свойства: {1}", nodeProp.Name, nodeProp.PropertyType)
                    );

                // Reflection assignment, so the mapped property needs a setter reachable on this
                // instance.
                nodeProp.SetValue(this, propValue);
                isChanged = true;
            }

            // Checked independently of the property map, so one value can both set a property and
            // run a callback.
            Action<MinoVel.Infrastructure.Common.PropertyValue> actProp; lock (_actMappings) { actProp = _actMappings.GetValueOrDefault(value.PropertyId); }

            if (actProp != null)
            {
                actProp(value);
                isChanged = true;
            }

            return isChanged;
        }

        /// <summary>
        /// Applies values in enumeration order; the per-value result is discarded, so callers
        /// cannot tell which ones were mapped.
        /// </summary>
        public void OnValueRangeChanged(IEnumerable<MinoVel.Infrastructure.Common.PropertyValue> values)
        {
            if (values == null)
                throw new ArgumentNullException("values");

            foreach (var property in values)
            {
                OnValueChanged(property);
            }
        }

        /// <summary>
        /// Returns a fresh list built under each lock in turn; an id present in both maps appears
        /// twice.
        /// </summary>
        public IEnumerable<Guid> GetPropSubscribes()
        {
            List<Guid> readPropIds; lock (_propMappings) { readPropIds = _propMappings.Keys.ToList(); }
            lock (_actMappings) { readPropIds.AddRange(_actMappings.Keys); }
            return readPropIds;
        }

        #endregion
    }

    /// <summary>
    /// Holds the current node set keyed by id, with a per-entry mark describing what the last
    /// MergeChanges batch did to it.
    /// </summary>
    public class NodeStorage
    {
        #region Fields

        private readonly Dictionary<Guid, StorageContext> _nodes = new Dictionary<Guid, StorageContext>();
        /// <summary>
        /// Guards _nodes; every public reader and writer takes it, and results are copied out so
        /// callers enumerate without holding it.
        /// </summary>
        private readonly object _nodesLocker = new object();

        #endregion

        #region Constructors

        public NodeStorage()
        {
        }

        /// <summary>
        /// SimpleMerge runs before IsStricted is assigned, so the initial load always uses the
        /// non-strict path and marks every node Add.
        /// </summary>
        public NodeStorage(IEnumerable<Node> nodes, bool isStricted = false)
        {
            SimpleMerge(nodes);
            IsStricted = isStricted;
        }

        /// <summary>
        /// IsStricted is still false here, so these changes go through SimpleMerge.
        /// </summary>
        public NodeStorage(IEnumerable<NodeChange> changes)
        {
            MergeChanges(changes);
        }

        #endregion

        #region Indexator

        /// <summary>
        /// Returns null for an unknown id rather than throwing.
        /// </summary>
        public Node this[Guid nodeId]
        {
            get
            {
                lock (_nodesLocker)
                {
                    StorageContext currContext;
                    if (_nodes.TryGetValue(nodeId, out currContext))
                        return currContext.Node;

                    return null;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// First clears the previous batch's marks, then applies deletes before adds and edits. It
        /// returns true if either step touched the storage.
        /// </summary>
        public bool MergeChanges(IEnumerable<NodeChange> changes)
        {
            // Drops entries that the previous batch marked Delete and nulls every other mark, so
            // marks only ever describe this batch.
            ResetContexts();

            var removing = new List<Guid>();
            var adding = new List<Node>();

            foreach (var change in changes)
            {
                // A Delete change needs only NodeId; any other type is kept only when it carries a
                // Node, otherwise it is ignored.
                if (change.NodeChangeType == MinoVel.Infrastructure.Common.EChangeType.Delete)
                    removing.Add(change.NodeId);
                else if (change.NodeChangeType != MinoVel.Infrastructure.Common.EChangeType.Delete && change.Node != null)
                    adding.Add(change.Node);
            }

            // Deletes are applied first, so a node deleted and resent in the same batch ends up
            // marked Edit, not Delete.
            var isMerged = Remove(removing);

            // The merge call comes first in the ||, so it always runs; with isMerged first, a
            // successful removal would skip the merge entirely.
            if (IsStricted)
                return BranchMerge(adding) || isMerged;

            return SimpleMerge(adding) || isMerged;
        }

        /// <summary>
        /// Chooses BranchMerge over SimpleMerge in MergeChanges; new nodes then need their parent
        /// already stored.
        /// </summary>
        public bool IsStricted { get; set; }

        /// <summary>
        /// Live nodes are always returned; nodes marked Delete need withDeleted, and placeholder
        /// entries with IsEmpty need withDescription.
        /// </summary>
        public Node[] GetNodes(bool withDeleted = false, bool withDescription = false)
        {
            var result = new List<Node>();

            lock (_nodesLocker)
            {
                foreach (var kvp in _nodes)
                {
                    if (kvp.Value.NodeChangeType == MinoVel.Infrastructure.Common.EChangeType.Delete)
                    {
                        if (withDeleted)
                            result.Add(kvp.Value.Node);
                    }
                    else
                    {
                        if (kvp.Value.IsEmpty)
                        {
                            if (withDescription)
                                result.Add(kvp.Value.Node);
                        }
                        else
                        {
                            result.Add(kvp.Value.Node);
                        }
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Null means either the id is not stored or it was not touched by the last batch; use
        /// Contains to tell them apart.
        /// </summary>
        public MinoVel.Infrastructure.Common.EChangeType? GetLastChange(Guid nodeId)
        {
            lock (_nodesLocker)
            {
                StorageContext context;

                if (_nodes.TryGetValue(nodeId, out context))
                    return context.NodeChangeType;
            }

            return null;
        }

        public Node[] GetLastAdded()
        {
            return GetLastEdited(MinoVel.Infrastructure.Common.EChangeType.Add);
        }

        public Node[] GetLastRemoved()
        {
            return GetLastEdited(MinoVel.Infrastructure.Common.EChangeType.Delete);
        }

        /// <summary>
        /// Pass Edit to get nodes replaced in the last batch; entries with a null mark never match.
        /// </summary>
        public Node[] GetLastEdited(MinoVel.Infrastructure.Common.EChangeType chaneType)
        {
            var result = new List<Node>();

            lock (_nodesLocker)
            {
                result.AddRange(
                    _nodes.Where(kvp => kvp.Value.NodeChangeType == chaneType)
                          .Select(kvp => kvp.Value.Node));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Any non-null mark counts, so added, edited and deleted nodes all appear.
        /// </summary>
        public IEnumerable<Node> GetAnyEdited()
        {
            var result = new List<Node>();

            lock (_nodesLocker)
            {
                result.AddRange(_nodes.Where(storageContext => storageContext.Value.NodeChangeType.HasValue)
                .Select(storageContext => storageContext.Value.Node));
            }

            return result;
        }

        public bool Contains(Guid nodeId)
        {
            lock (_nodesLocker)
            {
                return _nodes.ContainsKey(nodeId);
            }
        }

        /// <summary>
        /// Builds a tree of all stored nodes under rootId and reports whether any node in it
        /// carries a mark from the last batch; a null tree yields false.
        /// </summary>
        public bool IsHierarchyChanged(Guid rootId)
        {
            lock (_nodesLocker)
            {
                var tree = NodeHierarchy.CreateHierarchy(_nodes.Values.Select(n => n.Node), rootId);
                if (tree == null)
                    return false;

                return tree.GetCollectionData().ToList().Any(i => _nodes[i.Id].NodeChangeType.HasValue);
            }
        }

        /// <summary>
        /// False both for unmarked nodes and for ids not in the storage.
        /// </summary>
        public bool IsNodeChanged(Guid rootId)
        {
            return (GetLastChange(rootId) != null);
        }

        #endregion

        #region Service Methods

        /// <summary>
        /// Only marks known ids as Delete; the entry stays readable until the next ResetContexts
        /// removes it, and unknown ids are ignored.
        /// </summary>
        private bool Remove(IEnumerable<Guid> change)
        {
            if (change == null)
                return false;

            var result = false;

            lock (_nodesLocker)
            {
                foreach (var name in change)
                {
                    StorageContext context;
                    if (_nodes.TryGetValue(name, out context))
                    {
                        _nodes[name].NodeChangeType = MinoVel.Infrastructure.Common.EChangeType.Delete;
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true for any non-empty input. Known ids are replaced and marked Edit, and new
        /// ids are added with the Add mark from StorageContext. The caller's Node instance is
        /// stored as is.
        /// </summary>
        private bool SimpleMerge(IEnumerable<Node> change)
        {
            var result = false;

            lock (_nodesLocker)
            {
                foreach (var node in change)
                {
                    result = true;

                    StorageContext context;
                    if (_nodes.TryGetValue(node.Id, out context))
                    {
                        context.NodeChangeType = MinoVel.Infrastructure.Common.EChangeType.Edit;
                        context.Node = node;
                        context.IsEmpty = false;
                    }
                    else
                    {
                        _nodes.Add(node.Id, new StorageContext(node));
                    }
                }
            }

            return result;
        }

        private bool SimpleMerge(IEnumerable<NodeDescription> changes)
        {
            var result = false;

            lock (_nodesLocker)
            {
                foreach (var change in changes)
                {
                    StorageContext context;

                    if (!_nodes.TryGetValue(change.Id, out context))
                        _nodes.Add(change.Id, new StorageContext(GetEmptyNode(change), true));

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Repeats passes until one pass places nothing. Known ids are updated in place, while a
        /// new node is added only when its parent id is already stored. Nodes whose parent never
        /// arrives, and unknown nodes without a parent, are dropped silently.
        /// </summary>
        private bool BranchMerge(IEnumerable<Node> change)
        {
            if (!IsStricted || change == null)
                return false;

            lock (_nodesLocker)
            {
                var remains = change.ToList();

                int oldRemCount;
                var result = false;

                do
                {
                    oldRemCount = remains.Count;

                    foreach (var node in remains.ToList())
                    {
                        StorageContext context;
                        var isContain = _nodes.TryGetValue(node.Id, out context);

                        if (isContain)
                        {
                            // An unchanged node keeps its current mark unless it was just removed,
                            // so resending identical data reports no edit.
                            if (!context.Node.Equals(node) || context.NodeChangeType == MinoVel.Infrastructure.Common.EChangeType.Delete)
                            {
                                context.Node = node;
                                context.NodeChangeType = MinoVel.Infrastructure.Common.EChangeType.Edit;
                                result = true;
                            }

                            // A placeholder entry becomes a full one as soon as its real node
                            // arrives, even when nothing else changed.
                            context.IsEmpty = false;
                            remains.Remove(node);
                        }
                        else
                            if (node.ParentId.HasValue)
                            {
                                var isObjIn = _nodes.ContainsKey(node.ParentId.Value);

                                if (isObjIn)
                                {
                                    // New nodes are stored as clones here, whereas an existing
                                    // entry takes the incoming instance itself.
                                    _nodes.Add(node.Id, new StorageContext(node.Clone() as Node));
                                    remains.Remove(node);
                                    result = true;
                                }
                            }
                    }
                } while (remains.Count < oldRemCount);

                return result;
            }
        }

        private bool BranchMerge(IEnumerable<NodeDescription> change)
        {
            if (!IsStricted || change == null)
                return false;

            lock (_nodesLocker)
            {
                var remains = change.ToList<NodeDescription>();

                int oldRemCount;
                var result = false;

                do
                {
                    oldRemCount = remains.Count;

                    foreach (var node in remains.ToList())
                    {
                        var isContain = _nodes.ContainsKey(node.Id);

                        if (!isContain)
                        {
                            if (node.ParentId.HasValue)
                            {
                                var isObjIn = _nodes.ContainsKey(node.ParentId.Value);

                                if (isObjIn)
                                {
                                    _nodes.Add(node.Id, new StorageContext(GetEmptyNode(node), true));
                                    remains.Remove(node);
                                    result = true;
                                }
                            }
                        }
                    }
                } while (remains.Count < oldRemCount);

                return result;
            }
        }

        /// <summary>
        /// Run at the start of MergeChanges so marks from earlier batches never leak into the next
        /// round of queries.
        /// </summary>
        private void ResetContexts()
        {
            lock (_nodesLocker)
            {
                // Iterates a copy, because removing from a Dictionary while enumerating it throws
                // InvalidOperationException.
                foreach (var keyValuePair in _nodes.ToList())
                {
                    if (keyValuePair.Value.NodeChangeType == MinoVel.Infrastructure.Common.EChangeType.Delete)
                        _nodes.Remove(keyValuePair.Key);
                    else
                        keyValuePair.Value.NodeChangeType = null;
                }
            }
        }

        /// <summary>
        /// Removes everything without setting Delete marks, so removed nodes are not reported by
        /// GetLastRemoved.
        /// </summary>
        public void Clear()
        {
            lock (_nodesLocker)
            {
                _nodes.Clear();
            }
        }

        /// <summary>
        /// Same lookup as the indexer; only the dictionary read happens under the lock.
        /// </summary>
        public Node GetNode(Guid prefId)
        {
            StorageContext context;
            lock (_nodesLocker)
            {
                _nodes.TryGetValue(prefId, out context);
            }
            return context == null ? null : context.Node;
        }

        private static Node GetEmptyNode(NodeDescription nodeDescription)
        {
            if (nodeDescription == null)
                return null;

            var nodeEnity = new Node { Id = nodeDescription.Id, ParentId = nodeDescription.ParentId };

            return nodeEnity;
        }

        #endregion
    }

    /// <summary>
    /// One storage entry: the latest Node, the mark from the last batch (null when untouched), and
    /// whether it is only a placeholder.
    /// </summary>
    internal class StorageContext
    {
        #region Constructor

        public StorageContext(Node node, bool isEmpty = false)
        {
            Node = node;
            // Every new entry starts marked Add until the next ResetContexts clears it.
            NodeChangeType = MinoVel.Infrastructure.Common.EChangeType.Add;
            IsEmpty = isEmpty;
        }

        #endregion

        #region Properties

        public MinoVel.Infrastructure.Common.EChangeType? NodeChangeType { get; set; }

        public Node Node { get; set; }

        /// <summary>
        /// True for entries holding only identity and parent; GetNodes hides them unless
        /// withDescription is set.
        /// </summary>
        public bool IsEmpty { get; set; }

        #endregion

        #region Public Methods

        public void Reset()
        {
            NodeChangeType = null;
        }

        #endregion
    }

    /// <summary>
    /// Exposes a PropertyStorage created with a null argument at construction and keeps a private
    /// tag list.
    /// </summary>
    public class NodeSubscriber
    {
        #region Properties

        public PropertyStorage PropertyStorage { get; private set; }

        private readonly List<string> _nodeTags = new List<string>();

        #endregion

        #region Constructor

        public NodeSubscriber()
        {
            PropertyStorage = new PropertyStorage(null);
        }

        #endregion

        #region Methods

        public void RegisterNodeTag(string nodeTag)
        {

        }

        #endregion
    }

    #endregion
}
