// Stand-in for the OPC UA stack's server-side node managers (package Opc.Ua.Server, not served):
// the master node manager that routes to the managers of each namespace, the base class of a
// custom node manager, and the manager of namespace 0 that holds the Objects folder. They keep the
// address space in memory and answer the stand-in's in-process Session; there is no wire protocol.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.Ua.Server
{
    public interface IServerInternal
    {
        MasterNodeManager NodeManager { get; }
        NamespaceTable NamespaceUris { get; }
    }

    internal class ServerInternal : IServerInternal
    {
        public const string StandardNamespaceUri = "http://opcfoundation.org/UA/";

        public ServerInternal(ApplicationConfiguration configuration)
        {
            NamespaceUris.GetIndexOrAppend(StandardNamespaceUri);
            NamespaceUris.GetIndexOrAppend(configuration.ApplicationUri ?? "urn:" + configuration.ApplicationName);
        }

        public MasterNodeManager NodeManager { get; set; }
        public NamespaceTable NamespaceUris { get; } = new NamespaceTable();
    }

    public class ServerSystemContext : ISystemContext
    {
        public INodeIdFactory NodeIdFactory { get; set; }
    }

    /// <summary>The context of one service call: the session that made it.</summary>
    public class OperationContext
    {
        public OperationContext(Session session)
        {
            Session = session;
        }

        public Session Session { get; }
    }

    public class NodeHandle
    {
        public NodeId NodeId { get; set; }
        public NodeState Node { get; set; }
        public bool Validated { get; set; }
    }

    public interface INodeManager : IDisposable
    {
        void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);

        /// <summary>The handle of a node this manager owns, else null.</summary>
        object GetManagerHandle(NodeId nodeId);

        void AddReferences(IDictionary<NodeId, IList<IReference>> references);

        void DeleteReference(NodeId sourceId, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId);

        /// <summary>Null when the node is not this manager's.</summary>
        DataValue Read(OperationContext context, NodeId nodeId);

        /// <summary>The targets of the node's children and forward references; null when the node is
        /// not this manager's.</summary>
        IList<NodeId> Browse(OperationContext context, NodeId nodeId);

        void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors);
    }

    public class CustomNodeManager2 : INodeManager, INodeIdFactory
    {
        private readonly Dictionary<NodeId, NodeState> _predefinedNodes = new Dictionary<NodeId, NodeState>();
        private uint _lastId;

        protected CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, string namespaceUri)
        {
            Server = server;
            NamespaceIndex = server.NamespaceUris.GetIndexOrAppend(namespaceUri);
        }

        public object Lock { get; } = new object();

        public IServerInternal Server { get; }

        public ushort NamespaceIndex { get; }

        public ServerSystemContext SystemContext { get; } = new ServerSystemContext();

        protected IDictionary<NodeId, NodeState> PredefinedNodes => _predefinedNodes;

        public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
        }

        public NodeId New(ISystemContext context, NodeState node) => new NodeId(++_lastId, NamespaceIndex);

        protected bool IsNodeIdInNamespace(NodeId nodeId) => nodeId != null && nodeId.NamespaceIndex == NamespaceIndex;

        protected virtual NodeHandle GetManagerHandle(ServerSystemContext context, NodeId nodeId,
            IDictionary<NodeId, NodeState> cache)
        {
            lock (Lock)
            {
                if (!IsNodeIdInNamespace(nodeId) || !_predefinedNodes.TryGetValue(nodeId, out var node))
                    return null;
                return new NodeHandle { NodeId = nodeId, Node = node, Validated = true };
            }
        }

        object INodeManager.GetManagerHandle(NodeId nodeId) => GetManagerHandle(SystemContext, nodeId, null);

        public NodeState FindPredefinedNode(NodeId nodeId, Type expectedType)
        {
            lock (Lock)
            {
                if (nodeId == null || !_predefinedNodes.TryGetValue(nodeId, out var node))
                    return null;
                return expectedType == null || expectedType.IsInstanceOfType(node) ? node : null;
            }
        }

        /// <summary>Adds the node and its children, giving an id to those that have none.</summary>
        protected void AddPredefinedNode(ISystemContext context, NodeState node)
        {
            lock (Lock)
            {
                if (node.NodeId == null)
                    node.NodeId = (context.NodeIdFactory ?? this).New(context, node);
                _predefinedNodes[node.NodeId] = node;
                var children = new List<BaseInstanceState>();
                node.GetChildren(context, children);
                foreach (var child in children)
                    AddPredefinedNode(context, child);
            }
        }

        /// <summary>Removes the node and its children; the references that nodes of other managers
        /// hold to them are added to referencesToRemove.</summary>
        protected void RemovePredefinedNode(ISystemContext context, NodeState node, List<LocalReference> referencesToRemove)
        {
            lock (Lock)
            {
                _predefinedNodes.Remove(node.NodeId);
                var references = new List<IReference>();
                node.GetReferences(context, references);
                foreach (var reference in references.Where(r => !IsNodeIdInNamespace(r.TargetId.NodeId)))
                {
                    referencesToRemove.Add(new LocalReference(reference.TargetId.NodeId, reference.ReferenceTypeId,
                        !reference.IsInverse, node.NodeId));
                }

                var children = new List<BaseInstanceState>();
                node.GetChildren(context, children);
                foreach (var child in children)
                    RemovePredefinedNode(context, child, referencesToRemove);
            }
        }

        /// <summary>Makes the node a source of events for the server. This stand-in publishes no
        /// events, so nothing is kept.</summary>
        protected void AddRootNotifier(NodeState notifier)
        {
        }

        protected void RemoveRootNotifier(NodeState notifier)
        {
        }

        public void AddReferences(IDictionary<NodeId, IList<IReference>> references)
        {
            lock (Lock)
            {
                foreach (var pair in references)
                {
                    if (!_predefinedNodes.TryGetValue(pair.Key, out var source))
                        continue;
                    foreach (var reference in pair.Value)
                        source.AddReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
                }
            }
        }

        public void DeleteReference(NodeId sourceId, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            lock (Lock)
            {
                if (_predefinedNodes.TryGetValue(sourceId, out var source))
                    source.RemoveReference(referenceTypeId, isInverse, targetId);
            }
        }

        public DataValue Read(OperationContext context, NodeId nodeId)
        {
            var handle = GetManagerHandle(SystemContext, nodeId, null);
            if (handle == null)
                return null;
            lock (Lock)
            {
                if (!(handle.Node is BaseDataVariableState variable))
                    return new DataValue(handle.Node.DisplayName?.Text, StatusCodes.Good, DateTime.MinValue);
                if ((variable.UserAccessLevel & AccessLevels.CurrentRead) == 0)
                    return new DataValue(null, StatusCodes.BadUserAccessDenied, DateTime.UtcNow);
                return new DataValue(variable.Value, variable.StatusCode, variable.Timestamp);
            }
        }

        public IList<NodeId> Browse(OperationContext context, NodeId nodeId)
        {
            var handle = GetManagerHandle(SystemContext, nodeId, null);
            if (handle == null)
                return null;
            lock (Lock)
            {
                var children = new List<BaseInstanceState>();
                handle.Node.GetChildren(SystemContext, children);
                var references = new List<IReference>();
                handle.Node.GetReferences(SystemContext, references);
                return children.Select(c => c.NodeId)
                    .Concat(references.Where(r => !r.IsInverse).Select(r => ExpandedNodeId.ToNodeId(r.TargetId, Server.NamespaceUris)))
                    .ToList();
            }
        }

        /// <summary>Writes the values of the variables this manager owns, where their access levels
        /// allow it.</summary>
        public virtual void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors)
        {
            for (var i = 0; i < nodesToWrite.Count; i++)
            {
                var writeValue = nodesToWrite[i];
                if (writeValue.Processed)
                    continue;
                var handle = GetManagerHandle(SystemContext, writeValue.NodeId, null);
                if (handle == null)
                    continue;
                writeValue.Processed = true;
                lock (Lock)
                {
                    if (!(handle.Node is BaseDataVariableState variable) || (variable.AccessLevel & AccessLevels.CurrentWrite) == 0)
                    {
                        errors[i] = new ServiceResult(StatusCodes.BadNotWritable);
                        continue;
                    }

                    if ((variable.UserAccessLevel & AccessLevels.CurrentWrite) == 0)
                    {
                        errors[i] = new ServiceResult(StatusCodes.BadUserAccessDenied);
                        continue;
                    }

                    variable.Value = writeValue.Value.Value;
                    variable.StatusCode = writeValue.Value.StatusCode;
                    variable.Timestamp = writeValue.Value.SourceTimestamp;
                    variable.ClearChangeMasks(SystemContext, false);
                    errors[i] = ServiceResult.Good;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>The manager of namespace 0: the Objects folder under which the other managers hang
    /// their nodes.</summary>
    public class ConfigurationNodeManager : CustomNodeManager2
    {
        public ConfigurationNodeManager(IServerInternal server, ApplicationConfiguration configuration)
            : base(server, configuration, ServerInternal.StandardNamespaceUri)
        {
        }

        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            AddPredefinedNode(SystemContext, new FolderState(null)
            {
                NodeId = ObjectIds.ObjectsFolder,
                BrowseName = new QualifiedName("Objects", 0),
                DisplayName = "Objects"
            });
        }
    }

    public class MasterNodeManager : IDisposable
    {
        private readonly List<INodeManager> _nodeManagers = new List<INodeManager>();

        /// <summary>The configuration manager (namespace 0) comes first, then the given ones.</summary>
        public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration,
            string dynamicNamespaceUri, params INodeManager[] additionalManagers)
        {
            _nodeManagers.Add(new ConfigurationNodeManager(server, configuration));
            _nodeManagers.AddRange(additionalManagers);
        }

        /// <summary>Builds every manager's address space, then adds the references they ask for on
        /// nodes of other managers.</summary>
        internal void Startup()
        {
            var externalReferences = new Dictionary<NodeId, IList<IReference>>();
            foreach (var nodeManager in _nodeManagers)
                nodeManager.CreateAddressSpace(externalReferences);
            foreach (var pair in externalReferences)
                AddReferences(pair.Key, pair.Value);
        }

        public object GetManagerHandle(NodeId nodeId, out INodeManager nodeManager)
        {
            foreach (var manager in _nodeManagers)
            {
                var handle = manager.GetManagerHandle(nodeId);
                if (handle != null)
                {
                    nodeManager = manager;
                    return handle;
                }
            }

            nodeManager = null;
            return null;
        }

        public void AddReferences(NodeId sourceId, IList<IReference> references)
        {
            if (GetManagerHandle(sourceId, out var manager) != null)
                manager.AddReferences(new Dictionary<NodeId, IList<IReference>> { { sourceId, references } });
        }

        public void RemoveReferences(List<LocalReference> referencesToRemove)
        {
            foreach (var reference in referencesToRemove)
            {
                if (GetManagerHandle(reference.SourceId, out var manager) != null)
                    manager.DeleteReference(reference.SourceId, reference.ReferenceTypeId, reference.IsInverse,
                        reference.TargetId);
            }
        }

        internal DataValue Read(OperationContext context, NodeId nodeId) =>
            _nodeManagers.Select(m => m.Read(context, nodeId)).FirstOrDefault(v => v != null)
            ?? new DataValue(null, StatusCodes.BadNodeIdUnknown, DateTime.UtcNow);

        internal IList<ReferenceDescription> Browse(OperationContext context, NodeId nodeId)
        {
            var targets = _nodeManagers.Select(m => m.Browse(context, nodeId)).FirstOrDefault(t => t != null)
                          ?? throw new ServiceResultException(StatusCodes.BadNodeIdUnknown, "Unknown node " + nodeId);
            return targets.Select(t => (GetManagerHandle(t, out _) as NodeHandle)?.Node).Where(n => n != null)
                .Select(n => new ReferenceDescription(n.NodeId, n.BrowseName, n.DisplayName,
                    n is BaseDataVariableState ? NodeClass.Variable : NodeClass.Object))
                .ToList();
        }

        internal void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors)
        {
            foreach (var manager in _nodeManagers)
                manager.Write(context, nodesToWrite, errors);
        }

        public void Dispose()
        {
            foreach (var manager in _nodeManagers)
                manager.Dispose();
        }
    }
}
