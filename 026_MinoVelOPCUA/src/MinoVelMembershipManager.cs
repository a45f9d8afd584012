/*
 * Publishes the cache's object tree as an OPC UA address space: each cache node becomes a folder,
 * and each readable property becomes a variable inside it. The constructor finds the objects root
 * and subscribes to value changes from both bus clients. CreateAddressSpace builds the initial
 * tree under the standard Objects folder, then subscribes the clients and listens for cache
 * updates. Incoming values refresh variables, client writes are forwarded to the data client, and
 * cache updates add, rebuild, move or delete folders. All changes to the tree run under the base
 * class's Lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using log4net;
using MinoVel.Core.Bus;
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Cache;
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using Opc.Ua;
using Opc.Ua.Server;

namespace MinoVel.OPCUA
{
    internal class MinovelNodeManager : CustomNodeManager2
    {
        private readonly IDataClient _dataClient;
        private readonly IDataClient _commandClient;
        private readonly ICache _cache;

        private readonly Guid _objectFolderId;
        private readonly ILog _log;
        private bool _disposed;

        /// <summary>
        /// Every cache lookup and permission check in this class is made with these groups, so they
        /// decide what the server can see and write.
        /// </summary>
        private readonly IEnumerable<Guid> _securityTokens = new List<Guid>()
        {
            SecurityConstants.CommonGroup,
            SecurityConstants.NetworkGroup,
            SecurityConstants.OpcUser
        };

        /// <summary>
        /// Throws if the cache has no objects root for these groups. Value events can arrive before
        /// CreateAddressSpace runs; they find no variables and are skipped.
        /// </summary>
        public MinovelNodeManager(IServerInternal server, ApplicationConfiguration configuration,
            IDataClient dataClient, IDataClient commandClient, ICache cache, ILog log) :
            base(server, configuration, "Nordero/Minovel/OPCUA/Objects")
        {
            _dataClient = dataClient;
            _commandClient = commandClient;
            _cache = cache;
            _log = log;
            var cache_root = _cache.GetObjectsRootNode(_securityTokens, out _);
            if (cache_root == null)
            {
                throw new Exception("MinoVel object folder node not found");
            }

            _objectFolderId = cache_root.Id;

            _dataClient.ValuesChanged += MinovelPropertyValuesChanged;
            _commandClient.ValuesChanged += MinovelPropertyValuesChanged;
            // New nodes created in SystemContext get their ids from this manager.
            SystemContext.NodeIdFactory = this;
        }

        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            lock (Lock)
            {
                // Makes sure the Objects folder has a reference list that the top-level folders
                // can be added to.
                if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out var references))
                {
                    externalReferences[ObjectIds.ObjectsFolder] = references = new List<IReference>();
                }

                // ConvertNodes is lazy, so the folders are built during this loop, under the lock.
                var nodes = _cache.GetObjects(_securityTokens).ToArray();
                var foldersNodes = ConvertNodes(nodes);
                foreach (var node in foldersNodes)
                {
                    // Each top-level folder gets an inverse Organizes reference to Objects here
                    // and the matching forward reference below, so browsing works in both
                    // directions.
                    node.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
                    node.EventNotifier = EventNotifiers.SubscribeToEvents;
                    AddRootNotifier(node);
                    references.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, node.NodeId));
                    AddPredefinedNode(SystemContext, node);
                }
            }

            // Subscribing and listening for cache updates come after the tree exists and outside
            // the lock, so update handlers can find the nodes they change.
            _dataClient.SubscribeAll();
            _commandClient.SubscribeAll();
            _cache.CacheUpdated += MwNodesUpdated;
        }

        /// <summary>
        /// Claims only ids in this namespace that are already predefined nodes; returning null
        /// leaves any other id to other node managers.
        /// </summary>
        protected override NodeHandle GetManagerHandle(ServerSystemContext context, NodeId nodeId,
            IDictionary<NodeId, NodeState> cache)
        {
            lock (Lock)
            {
                if (!IsNodeIdInNamespace(nodeId))
                {
                    return null;
                }

                if (!PredefinedNodes.TryGetValue(nodeId, out var node))
                {
                    return null;
                }

                return new NodeHandle
                {
                    NodeId = nodeId,
                    Node = node,
                    Validated = true
                };
            }
        }

        /// <summary>
        /// Runs in two passes. The first, under the lock, collects values only for Value-attribute
        /// writes to known variables whose Guid id maps to a cache property with Edit permission.
        /// The second sends them to the data client outside the lock, then lets the base class
        /// apply the write to the OPC nodes.
        /// </summary>
        public override void Write(OperationContext context, IList<WriteValue> nodesToWrite,
            IList<ServiceResult> errors)
        {
            var updateValues = new List<PropertyValue>();
            lock (Lock)
            {
                foreach (var writeValue in nodesToWrite)
                {
                    var foundNode = FindPredefinedNode(writeValue.NodeId, typeof(BaseDataVariableState));
                    if (foundNode == null || writeValue.AttributeId != Attributes.Value)
                    {
                        continue;
                    }

                    if (!(writeValue.NodeId.Identifier is Guid guid))
                    {
                        continue;
                    }

                    var property = _cache.FindProperty(guid, _securityTokens, out var permissions);
                    // Writing a value needs the Edit permission on the property.
                    if (property == null || !permissions.HasFlag(EPermissionType.Edit))
                        continue;
                    updateValues.Add(PropertyValue.Create(guid,
                        Infrastructure.Value.ValueContainer.Parse(writeValue.Value.Value, false),
                        DateTime.UtcNow, Quality.GOOD, DateTime.UtcNow));
                }
            }

            _dataClient.SendPropertyChangedRequest(updateValues);
            base.Write(context, nodesToWrite, errors);
        }

        /// <summary>
        /// Handles values from both the data and the command client. A property id is turned into a
        /// node id in this namespace; properties with no variable here are ignored.
        /// </summary>
        private void MinovelPropertyValuesChanged(object sender, ValuesChangedArgs e)
        {
            lock (Lock)
            {
                foreach (var propertyValue in e.PropertyValues)
                {
                    if (!(FindPredefinedNode(new NodeId(propertyValue.PropertyId, NamespaceIndex),
                            typeof(BaseDataVariableState)) is BaseDataVariableState opcNode))
                    {
                        continue;
                    }
                    
                    opcNode.Value = propertyValue.ValueContainer.GetObject();
                    opcNode.Timestamp = propertyValue.UpdateTime;
                    // The cache quality is mapped to an OPC status code, so clients see the
                    // quality together with the value and timestamp.
                    opcNode.StatusCode = OpcUtils.GetOpcStatusCode(propertyValue.Quality);
                    // This will ensure the new value is published
                    opcNode.ClearChangeMasks(SystemContext, false);
                }
            }
        }

        /// <summary>
        /// Applies the batch in a fixed order: adds, then edits, then deletes. Any exception is
        /// only logged, so one failing batch leaves the tree partly updated but does not stop later
        /// updates.
        /// </summary>
        private void MwNodesUpdated(object sender, IEnumerable<INodeChange> changes)
        {
            try
            {
                lock (Lock)
                {
                    // An add is taken only when the node lies under the objects root and these
                    // groups may read it.
                    var addNodes = changes.Where(nc =>
                            nc.NodeChangeType == EChangeType.Add && _cache.ContainsInObjects(nc.NodeId))
                        .Select(nc =>
                        {
                            var foundNode = _cache.FindNode(nc.NodeId, _securityTokens, out var permissions);
                            return permissions.HasFlag(EPermissionType.Read) ? foundNode : null;
                        })
                        .Where(n => n != null).ToList();
                    OnAddNodes(addNodes);

                    // Edits are not filtered by permission here; OnEditNodes decides whether to
                    // add, rebuild, move or delete.
                    var editNodes = changes.Where(nc => nc.NodeChangeType == EChangeType.Edit)
                        .Select(nc => _cache.FindNode(nc.NodeId, _securityTokens, out var permissions))
                        .Where(n => n != null).ToList();
                    OnEditNodes(editNodes);

                    // Deletes apply only to ids that already have a folder in this namespace.
                    var deleteNodes = changes.Where(nc => nc.NodeChangeType == EChangeType.Delete)
                        .Select(nc =>
                            FindPredefinedNode(new NodeId(nc.NodeId, NamespaceIndex), typeof(FolderState)) as
                                FolderState).Where(ns => ns != null).ToList();
                    OnDeleteNodes(deleteNodes);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Ошибка при обновлении нодов opc сервера: {0}", ex.Message);
            }
        }

        private void OnAddNodes(IEnumerable<INodeCache> nodes)
        {
            foreach (var node in nodes)
            {
                AddNode(node);
            }
        }

        /// <summary>
        /// A node with no parent is ignored. If its parent folder exists, the new folder goes under
        /// it. If the parent is the objects root id, it becomes a top-level folder. Otherwise the
        /// built folder is dropped and nothing is registered.
        /// </summary>
        private void AddNode(INodeCache node)
        {
            if (node.ParentId == null)
            {
                return;
            }

            var opcNode = CreateOpcNodeFromNodeCache(node);
            FolderState parent;
            if (FindPredefinedNode(new NodeId(node.ParentId.Value, NamespaceIndex),
                typeof(FolderState)) is FolderState parentFolder)
            {
                parent = parentFolder;
                parent.AddChild(opcNode);
            }
            else if (node.ParentId == null || node.ParentId.Value == _objectFolderId)
            {
                AddRootNode(opcNode);
            }
            else
            {
                return;
            }

            AddPredefinedNode(SystemContext, opcNode);
        }

        /// <summary>
        /// Makes the folder a top-level one. It gets an inverse reference to Objects and an event
        /// notifier, and a forward reference is added to Objects through the server's master node
        /// manager.
        /// </summary>
        private void AddRootNode(FolderState opcNode)
        {
            opcNode.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
            opcNode.EventNotifier = EventNotifiers.SubscribeToEvents;

            AddRootNotifier(opcNode);
            Server.NodeManager.AddReferences(ObjectIds.ObjectsFolder, new List<IReference>()
            {
                new NodeStateReference(ReferenceTypeIds.Organizes, false, opcNode.NodeId)
            });
        }

        private void OnDeleteNodes(IEnumerable<FolderState> opcNodes)
        {
            foreach (var node in opcNodes)
            {
                DeleteOpcNode(node, true);
            }
        }

        /// <summary>
        /// A folder with no parent is treated as top-level. It is removed from the root notifiers
        /// here and, at the end, from the Objects folder.
        /// </summary>
        private void DeleteOpcNode(FolderState opcNode, bool setDeleteStatus = false)
        {
            var deleteFromRoot = opcNode.Parent == null;
            if (opcNode.Parent != null)
            {
                opcNode.Parent.RemoveChild(opcNode);
            }
            else
            {
                RemoveRootNotifier(opcNode);
            }

            if (setDeleteStatus)
            {
                OpcUtils.SetChildDeleteStatus(SystemContext, opcNode);
            }

            var referencesToRemove = new List<LocalReference>();
            // Removing the node collects references that other node managers hold to it, and those
            // are removed next.
            RemovePredefinedNode(SystemContext, opcNode, referencesToRemove);
            if (referencesToRemove.Count > 0)
            {
                Server.NodeManager.RemoveReferences(referencesToRemove);
            }

            if (deleteFromRoot)
            {
                RemoveFromObjectsFolder(opcNode.NodeId);
            }
        }

        /// <summary>
        /// Objects is owned by another manager. The reference is removed only when that owner is a
        /// ConfigurationNodeManager; otherwise it stays.
        /// </summary>
        private void RemoveFromObjectsFolder(NodeId nodeid)
        {
            var rootNodeId = ExpandedNodeId.ToNodeId(ObjectIds.ObjectsFolder, Server.NamespaceUris);
            if (Server.NodeManager.GetManagerHandle(rootNodeId, out var manager) != null)
            {
                if (manager is ConfigurationNodeManager configManager)
                {
                    var root = configManager.FindPredefinedNode(ObjectIds.ObjectsFolder, typeof(NodeState));
                    root.RemoveReference(ReferenceTypeIds.Organizes, false, new ExpandedNodeId(nodeid));
                }
            }
        }

        /// <summary>
        /// Four cases. A node without a folder is added, together with the children the cache
        /// returns, if it is under the objects root and readable. A folder whose node is no longer
        /// readable is deleted. A node whose parent is unchanged is rebuilt in place. Any other
        /// node is moved.
        /// </summary>
        private void OnEditNodes(IEnumerable<INodeCache> nodes)
        {
            foreach (var node in nodes)
            {
                var opcNode = FindPredefinedNode(new NodeId(node.Id, NamespaceIndex),
                    typeof(FolderState)) as FolderState;
                var isAllowed = EntityHelper.IsAllowed(node, EPermissionType.Read, _securityTokens);
                if (opcNode == null)
                {
                    if (_cache.ContainsInObjects(node.Id) && isAllowed)
                    {
                        AddNode(node);
                        var children = _cache.GetNodeChilden(node.Id, _securityTokens);
                        if (children != null)
                        {
                            OnAddNodes(children);
                        }
                    }

                    continue;
                }

                if (!isAllowed)
                {
                    DeleteOpcNode(opcNode, true);
                    continue;
                }

                // && binds tighter than ||, so the parent is unchanged when the folder's parent
                // Guid equals ParentId, or when the folder is top-level and ParentId is the
                // objects root id.
                if (opcNode.Parent != null && opcNode.Parent.NodeId.Identifier is Guid guid &&
                    guid == node.ParentId ||
                    opcNode.Parent == null && node.ParentId == _objectFolderId)
                {
                    UpdateOpcNode(node, opcNode, opcNode.Parent as FolderState);
                    continue;
                }

                ChangeParentOpcNode(node, opcNode);
            }
        }

        /// <summary>
        /// Folder children are detached first, so deleting the old folder leaves them and their
        /// subtrees registered. A new folder is then built from the current cache node, with
        /// variables taken from its properties, and the children are attached to it. With no
        /// parent, the new folder is hooked under Objects.
        /// </summary>
        private void UpdateOpcNode(INodeCache node, FolderState oldOpcNode, FolderState parent = null)
        {
            var children = new List<BaseInstanceState>();
            oldOpcNode.GetChildren(SystemContext, children);
            var folderList = children.Where(c => c is FolderState).ToList();

            foreach (var child in folderList)
            {
                oldOpcNode.RemoveChild(child);
            }

            DeleteOpcNode(oldOpcNode, true);
            var newOpcNode = CreateOpcNodeFromNodeCache(node, parent);
            AddPredefinedNode(SystemContext, newOpcNode);
            foreach (var child in folderList)
            {
                newOpcNode.AddChild(child);
            }

            if (parent == null)
            {
                AddRootNode(newOpcNode);
            }
        }

        /// <summary>
        /// The node is deleted when it has no parent, or when its new parent is neither the objects
        /// root nor an existing folder. For example, a ParentId equal to _objectFolderId with no
        /// folder found gives a null parent, and UpdateOpcNode makes the node top-level.
        /// </summary>
        private void ChangeParentOpcNode(INodeCache node, FolderState opcNode)
        {
            var parent = node.ParentId.HasValue
                ? FindPredefinedNode(new NodeId(node.ParentId.Value, NamespaceIndex),
                    typeof(FolderState)) as FolderState
                : null;

            if (node.ParentId == null || node.ParentId != _objectFolderId && parent == null)
            {
                DeleteOpcNode(opcNode, true);
                return;
            }

            UpdateOpcNode(node, opcNode, parent);
        }

        private FolderState CreateOpcNodeFromNodeCache(INodeCache node, FolderState parent = null)
        {
            var opcNode = OpcUtils.CreateFolder(parent, node, NamespaceIndex);
            // A variable is writable only if the node and the property allow Edit, and
            // it is not read-only.
            var isWritable = EntityHelper.IsAllowed(node, EPermissionType.Edit, _securityTokens);
            foreach (var property in node.Properties)
            {
                // Properties these groups cannot read get no variable at all.
                if (!EntityHelper.IsAllowed(property, EPermissionType.Read, _securityTokens))
                    continue;

                var writable = !property.ReadOnly && isWritable &&
                               EntityHelper.IsAllowed(property, EPermissionType.Edit, _securityTokens);
                OpcUtils.TryCreateVariable(opcNode, property, out _, NamespaceIndex, writable);
            }
           
            return opcNode;
        }

        /// <summary>
        /// Builds depth first. Each child in the parent-to-children map is built with this folder
        /// as its parent.
        /// </summary>
        private FolderState CreateOpcNodeFromMinovelNode(INodeCache node,
            Dictionary<Guid, INodeCache[]> childrenCollection, FolderState parent = null)
        {
            var opcNode = CreateOpcNodeFromNodeCache(node, parent);
            if (childrenCollection.TryGetValue(node.Id, out var children))
            {
                foreach (var child in children)
                {
                    CreateOpcNodeFromMinovelNode(child, childrenCollection, opcNode);
                }
            }

            return opcNode;
        }

        /// <summary>
        /// The top of the tree is the set of orphans, meaning nodes whose parent is null or not in
        /// the set. A null ParentId is grouped under Guid.Empty. For example, A (parent R, not in
        /// the set) and B (parent A) give orphans [A] and the map {R:[A], A:[B]}, so folder A
        /// contains folder B.
        /// </summary>
        private IEnumerable<FolderState> ConvertNodes(IReadOnlyCollection<INodeCache> nodes)
        {
            if (nodes == null)
            {
                return Array.Empty<FolderState>();
            }

            var orphanNodes = NodeUtils.GetOrphanNodes(nodes);
            var childrenCollection = nodes
                .GroupBy(n => n.ParentId == null ? Guid.Empty : n.ParentId.GetValueOrDefault())
                .ToDictionary(g => g.Key, g => g.ToArray());

            // The result is deferred, so no folder is built until the caller enumerates it.
            var response = orphanNodes.Select(n => CreateOpcNodeFromMinovelNode(n, childrenCollection));
            return response;
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing. Both value-change handlers are
        /// removed before the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _commandClient.ValuesChanged -= MinovelPropertyValuesChanged;
            _dataClient.ValuesChanged -= MinovelPropertyValuesChanged;
            _disposed = true;
            base.Dispose(disposing);
        }
    }

    internal static class NodeUtils
    {
        public static IReadOnlyCollection<INodeCache> GetOrphanNodes(
            IReadOnlyCollection<INodeCache> nodes)
        {
            // ToDictionary throws on duplicate Ids. The map is only used to test whether an id is
            // present.
            var nodeDictionary = nodes.ToDictionary(n => n.Id, n => 1);
            return nodes.Where(n => n.ParentId == null || !nodeDictionary.ContainsKey(n.ParentId.Value)).ToArray();
        }
    }
}
