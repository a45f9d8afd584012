/*
 * Keeps a working copy of a node tree and marks what changed in the latest merge. Each merge call
 * first clears the previous markers and drops nodes that were marked deleted. It then marks this
 * batch's deletions and merges the added or edited nodes. The merge is either simple, accepting
 * every node, or strict (IsStricted), where a new node is attached only if its parent is already
 * stored. Full nodes and bare descriptions share one map, and descriptions become placeholder
 * nodes flagged IsEmpty. The getters then filter entries by their change marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// In-memory set of nodes keyed by id, each with the change type from the latest merge. Every
    /// public member locks _nodes except IsNodeChanged, and the node description merge passes run
    /// under that lock only when strict.
    /// </summary>
    public class NodeStorage
    {
        /// <summary>
        /// Maps node id to its context, and also serves as the lock object for every locked
        /// section.
        /// </summary>
        private readonly Dictionary<Guid, StorageContext> _nodes = new Dictionary<Guid, StorageContext>();

        public NodeStorage()
        {
            
        }

        /// <summary>
        /// SimpleMerge runs while IsStricted is still false, so the initial load accepts every node
        /// regardless of parents and marks each one "NodeAdded".
        /// </summary>
        public NodeStorage(IEnumerable<Node> nodes, bool isStricted = false)
        {
            SimpleMerge(nodes);
            IsStricted = isStricted;
        }

        /// <summary>
        /// IsStricted is false here, so these changes always go through the simple merge.
        /// </summary>
        public NodeStorage(IEnumerable<NodeChange> changes)
        {
            MergeChanges(changes);
        }

        /// <summary>
        /// Returns null for an unknown id. A node marked deleted is still returned until the next
        /// merge call resets the contexts.
        /// </summary>
        public Node this[Guid nodeId]
        {
            get
            {
                lock (_nodes)
                {
                    StorageContext storageContext;
                    if (_nodes.TryGetValue(nodeId, out storageContext))
                        return storageContext.Node;
                }
                return null;
            }
        }

        public bool MergeChanges(IEnumerable<NodeChange> changes)
        {
            // Clearing first means the markers afterwards describe only this batch.
            ResetContexts();

            var deletedChangeDictionary = new List<Guid>();
            var addedChangeDictionary = new List<Node>();
            foreach (var nodeChange in changes)
            {
                // Any change type other than "NodeDeleted" that carries a node is treated as an
                // add or edit. For example, a "NodeEdited" change with a node goes to the added
                // list.
                if (nodeChange.NodeChangeType == "NodeDeleted")
                    deletedChangeDictionary.Add(nodeChange.NodeId);
                else if (nodeChange.NodeChangeType != "NodeDeleted" &&
                         nodeChange.Node != null)
                    addedChangeDictionary.Add(nodeChange.Node);
            }
            
            // Deletions are marked before merging, so a node deleted and re-sent in one batch ends
            // as "NodeEdited". Both merge variants overwrite a "NodeDeleted" marker on an existing
            // id.
            var deleteResult = Remove(deletedChangeDictionary);
            // The merge call sits left of ||, so it always runs, and the result is true if either
            // step changed anything.
            var mergeResult = IsStricted
                ? BranchMerge(addedChangeDictionary) || deleteResult
                : SimpleMerge(addedChangeDictionary) || deleteResult;

            return mergeResult;
        }

        public bool MergeChanges(IEnumerable<NodeDescriptionChange> changes)
        {
            ResetContexts();
            
            var deletedDictionary = new List<Guid>();
            var addedDictionary = new List<NodeDescription>();
            foreach (var nodeChange in changes)
            {
                // Unlike the node overload, only "NodeAdded" entries are merged here, so edits of
                // descriptions are ignored.
                if (nodeChange.NodeChangeType == "NodeDeleted")
                    deletedDictionary.Add(nodeChange.NodeId);
                else if (nodeChange.NodeChangeType == "NodeAdded" &&
                         nodeChange.NodeDescription != null)
                    addedDictionary.Add(nodeChange.NodeDescription);
            }
            
            var deleteResult = Remove(deletedDictionary);
            var mergeResult = IsStricted
                ? BranchMerge(addedDictionary) || deleteResult
                : SimpleMerge(addedDictionary) || deleteResult;

            return mergeResult;
        }

        /// <summary>
        /// A null input returns an empty list without resetting the markers. Otherwise each value
        /// is matched by PropertyId against the properties of every stored node. Only values that
        /// fill an empty property or differ from the stored one are written, returned and used to
        /// mark their node "PropValueEdited". The cost grows with values × nodes × properties.
        /// </summary>
        public IEnumerable<PropertyValue> MergeDataChanges(IEnumerable<PropertyValue> values)
        {
            var changesList = new List<PropertyValue>();
            if (values == null)
                return changesList;
            ResetContexts();
            lock (_nodes)
            {
                foreach (var newProp in values)
                {
                    NodeProperty nodeProperty = null;
                    
                    foreach (var pair in _nodes)
                    {
                        if (pair.Value.Node == null)
                            continue;

                        nodeProperty = pair.Value.Node.Properties
                            .FirstOrDefault(p => p.Id == newProp.PropertyId);
                        if (nodeProperty == null)
                            continue;
                        
                        if (!nodeProperty.HasValue() || !nodeProperty.Value.Equals(newProp))
                        {
                            nodeProperty.Value = newProp;
                            pair.Value.NodeChangeType = "PropValueEdited";
                            changesList.Add(newProp);
                        }

                        // The scan stops at the first node found with that property, whether or
                        // not its value changed, so one value updates at most one node.
                        break;
                    }
                }
            }
            
            return changesList;
        }


        /// <summary>
        /// Read on every merge to choose between BranchMerge and SimpleMerge, so it can be switched
        /// between merges.
        /// </summary>
        public bool IsStricted { get; set; }

        /// <summary>
        /// Nodes marked deleted appear only with withDeleted, and placeholders built from
        /// descriptions only with withDescription. A deleted placeholder is returned with
        /// withDeleted alone.
        /// </summary>
        public Node[] GetNodes(bool withDeleted = false, bool withDescription = false)
        {
            var nodes = new List<Node>();

            lock (_nodes)
            {
                foreach (var pair in _nodes)
                {
                    if (pair.Value.NodeChangeType == "NodeDeleted")
                    {
                        if (withDeleted)
                            nodes.Add(pair.Value.Node);
                    }
                    else if (pair.Value.IsEmpty)
                    {
                        if(withDescription)
                            nodes.Add(pair.Value.Node);    
                    }
                    else
                        nodes.Add(pair.Value.Node);
                }
            }
            return nodes.ToArray();
        }

        public string GetLastChange(Guid nodeId)
        {
            lock (_nodes)
            {
                StorageContext storageContext;

                if (_nodes.TryGetValue(nodeId, out storageContext))
                {
                    return storageContext.NodeChangeType;
                }
            }
            // An empty string means either an unknown id or a node the last merge did not touch.
            return string.Empty;
        }

        public Node[] GetLastAdded()
        {
            return GetLastEdited("NodeAdded");    
        }

        public Node[] GetLastRemoved()
        {
            return GetLastEdited("NodeDeleted");
        }

        /// <summary>
        /// Matches the marker string exactly. "NodeEdited" and "PropValueEdited" are separate
        /// values, so each needs its own call.
        /// </summary>
        public Node[] GetLastEdited(string chaneType)
        {
            var nodes = new List<Node>();

            lock (_nodes)
            {
                foreach (var pair in _nodes)
                {
                    if (pair.Value.NodeChangeType == chaneType)
                        nodes.Add(pair.Value.Node);
                }
            }

            return nodes.ToArray();
        }

        /// <summary>
        /// Any non-empty marker counts, so deleted nodes and new placeholders are included. The
        /// list is a snapshot taken under the lock.
        /// </summary>
        public IEnumerable<Node> GetAnyEdited()
        {
            var nodes = new List<Node>();
            lock (_nodes)
            {
                nodes.AddRange(_nodes
                    .Where(storageContext => !string.IsNullOrEmpty(storageContext.Value.NodeChangeType))
                    .Select(storageContext => storageContext.Value.Node));
            }

            return nodes;
        }

        public bool Contains(Guid nodeId)
        {
            lock (_nodes)
            {
                return _nodes.ContainsKey(nodeId);
            }
        }

        /// <summary>
        /// True when any node in the hierarchy built from rootId has a marker from the last merge.
        /// False when no hierarchy can be built.
        /// </summary>
        public bool IsHierarchyChanged(Guid rootId)
        {
            lock (_nodes)
            {
                var hierarchy = NodeHierarchy.CreateHierarchy(_nodes.Values.Select(n => n.Node), rootId);
                if (hierarchy == null)
                    return false;
                var nodes = hierarchy.ToList();
                return nodes
                    .Any(i => !string.IsNullOrEmpty(_nodes[i.Id].NodeChangeType));
            }
        }

        /// <summary>
        /// Checks only the node itself, not its descendants as IsHierarchyChanged does.
        /// </summary>
        public bool IsNodeChanged(Guid rootId)
        {
            StorageContext storageContext;
            if (!_nodes.TryGetValue(rootId, out storageContext))
                return false;

            return !string.IsNullOrEmpty(storageContext.NodeChangeType); 
        }

        /// <summary>
        /// Only marks nodes. They are removed at the next ResetContexts, so they stay readable
        /// until then. Unknown ids are skipped, and the result is true if at least one known id was
        /// marked.
        /// </summary>
        private bool Remove(IEnumerable<Guid> change)
        {
            if (change == null)
                return false;

            var result = false;
            StorageContext storageContext;
            
            foreach (var nodeId in change)
            {
                if (!_nodes.TryGetValue(nodeId, out storageContext))
                    continue;
                _nodes[nodeId].NodeChangeType = "NodeDeleted";
                result = true;
            }

            return result;
        }

        /// <summary>
        /// An existing id is replaced and marked "NodeEdited" even if the node is equal, and its
        /// placeholder flag is cleared. A new id is added as "NodeAdded" with no parent check. The
        /// passed object is stored as is, and the result is true for any non-empty batch.
        /// </summary>
        private bool SimpleMerge(IEnumerable<Node> change)
        {
            var result = false;

            StorageContext storageContext;
            lock (_nodes)
            {
                foreach (var node in change)
                {
                    result = true;
                    if (_nodes.TryGetValue(node.Id, out storageContext))
                    {
                        storageContext.NodeChangeType = "NodeEdited";
                        storageContext.Node = node;
                        storageContext.IsEmpty = false;
                    }
                    else
                    {
                        _nodes.Add(node.Id, new StorageContext(node));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only unknown ids are added, as placeholders. Known ids keep their node and marker, yet
        /// the result is still true for any non-empty batch.
        /// </summary>
        private bool SimpleMerge(IEnumerable<NodeDescription> changes)
        {
            var result = false;

            StorageContext storageContext;
            lock (_nodes)
            {
                foreach (var node in changes)
                {
                    if (!_nodes.TryGetValue(node.Id, out storageContext))
                    {
                        _nodes.Add(node.Id, new StorageContext(GetEmptyNode(node), true));
                    }
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Repeats passes over the remaining nodes until a pass attaches none, so children listed
        /// before their parents are still attached. For example, [C under P, P under stored R]:
        /// pass 1 adds P, pass 2 adds C, and pass 3 finds nothing and stops. Nodes whose parent
        /// never becomes present are dropped silently, as are roots without ParentId that are not
        /// already stored.
        /// </summary>
        private bool BranchMerge(IEnumerable<Node> change)
        {
            if (!IsStricted || change == null)
                return false;

            bool result;

            lock (_nodes)
            {
                result = false;

                var nodesLeft = change.ToList();

                int counter;
                do
                {
                    counter = nodesLeft.Count;
                    // обработка потомков обрабатываестя большими пачками, например, 
                    // при переносе узла с длинным списком потомков
                    foreach (var node in nodesLeft.ToList())
                    {
                        StorageContext storageContext;

                        if (_nodes.TryGetValue(node.Id, out storageContext))
                        {
                            // An existing node is replaced only if it differs by Equals or was
                            // marked deleted in this batch. The placeholder flag is cleared either
                            // way, so a matching full node turns a placeholder real without a
                            // marker.
                            if (!storageContext.Node.Equals(node) || storageContext.NodeChangeType == "NodeDeleted")
                            {
                                storageContext.Node = node;
                                storageContext.NodeChangeType = "NodeEdited";
                                result = true;
                            }

                            storageContext.IsEmpty = false;

                            nodesLeft.Remove(node);
                        }
                        else if (node.ParentId.HasValue && _nodes.ContainsKey(node.ParentId.Value))
                        {
                            // A new node is stored as a clone, unlike existing ids, which keep the
                            // passed object.
                            _nodes.Add(node.Id, new StorageContext(node.Clone() as Node, false));
                            nodesLeft.Remove(node);
                            result = true;
                        }
                    }
                } while (nodesLeft.Count < counter);

                return result;
            }
        }

        /// <summary>
        /// Adds placeholders only for unknown ids whose parent is stored, using the same multi-pass
        /// loop. Known ids stay in the list until the loop ends, and the result is true only if
        /// something was added.
        /// </summary>
        private bool BranchMerge(IEnumerable<NodeDescription> change)
        {
            if (!IsStricted || change == null)
                return false;

            bool result;

            lock (_nodes)
            {
                result = false;

                var nodesLeft = change.ToList();

                int counter;
                do
                {
                    counter = nodesLeft.Count;
                    // обработка потомков обрабатывается большими пачками, например, 
                    // при переносе узла с длинным списком потомков
                    foreach (var node in nodesLeft.ToList())
                    {
                        if (!_nodes.ContainsKey(node.Id) && node.ParentId.HasValue && _nodes.ContainsKey(node.ParentId.Value))
                        {
                            _nodes.Add(node.Id, new StorageContext(GetEmptyNode(node), true));
                            nodesLeft.Remove(node);
                            result = true;
                        }
                    }
                } while (nodesLeft.Count < counter);

                return result;
            }
        }

        /// <summary>
        /// Iterates over a copy, so entries can be removed during the loop. Nodes marked deleted
        /// are dropped for good, and all other markers become empty.
        /// </summary>
        private void ResetContexts()
        {
            lock (_nodes)
            {
                foreach (var opt in _nodes.ToList())
                {
                    if (opt.Value.NodeChangeType == "NodeDeleted")
                    {
                        _nodes.Remove(opt.Key);
                        continue;
                    }
                    
                    opt.Value.NodeChangeType = string.Empty;
                }
            }
        }

        /// <summary>
        /// Removes nodes and markers alike. IsStricted is kept.
        /// </summary>
        public void Clear()
        {
            lock (_nodes)
            {
                _nodes.Clear();
            }
        }

        /// <summary>
        /// Behaves like the indexer. Only the lookup itself runs under the lock.
        /// </summary>
        public Node GetNode(Guid prefId)
        {
            StorageContext storageContext;
            lock (_nodes)
            {
                _nodes.TryGetValue(prefId, out storageContext);
            }
            
            if (storageContext != null)
            {
                return storageContext.Node;
            }

            return null;
        }

        /// <summary>
        /// The placeholder carries only Id and ParentId, which is enough for the parent checks in
        /// BranchMerge. A null description gives null.
        /// </summary>
        private static Node GetEmptyNode(NodeDescription nodeDescription)
        {
            if (nodeDescription == null) return null;
            return new Node{Id = nodeDescription.Id, ParentId = nodeDescription.ParentId};
        }

    }
}
