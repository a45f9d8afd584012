// Stand-in for the OPC UA stack's in-memory address space nodes (package Opc.Ua, not served):
// folders and variables with their children and references, as MinoVel's OPC UA server (026)
// builds them. No subscriptions or publishing: a reader sees a node's state on its next read.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    public interface ISystemContext
    {
        INodeIdFactory NodeIdFactory { get; set; }
    }

    /// <summary>Supplies ids for nodes created without one.</summary>
    public interface INodeIdFactory
    {
        NodeId New(ISystemContext context, NodeState node);
    }

    public interface IReference
    {
        NodeId ReferenceTypeId { get; }
        bool IsInverse { get; }
        ExpandedNodeId TargetId { get; }
    }

    public class NodeStateReference : IReference
    {
        public NodeStateReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            ReferenceTypeId = referenceTypeId;
            IsInverse = isInverse;
            TargetId = targetId;
        }

        public NodeId ReferenceTypeId { get; }
        public bool IsInverse { get; }
        public ExpandedNodeId TargetId { get; }
    }

    /// <summary>A reference from a node of one node manager to a node of another.</summary>
    public class LocalReference
    {
        public LocalReference(NodeId sourceId, NodeId referenceTypeId, bool isInverse, NodeId targetId)
        {
            SourceId = sourceId;
            ReferenceTypeId = referenceTypeId;
            IsInverse = isInverse;
            TargetId = targetId;
        }

        public NodeId SourceId { get; }
        public NodeId ReferenceTypeId { get; }
        public bool IsInverse { get; }
        public NodeId TargetId { get; }
    }

    public abstract class NodeState
    {
        private readonly List<BaseInstanceState> _children = new List<BaseInstanceState>();
        private readonly List<IReference> _references = new List<IReference>();

        public NodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public string SymbolicName { get; set; }
        public AttributeWriteMask WriteMask { get; set; }
        public AttributeWriteMask UserWriteMask { get; set; }

        public void AddChild(BaseInstanceState child)
        {
            child.Parent = this;
            _children.Add(child);
        }

        /// <summary>Detaches the child; its Parent becomes null.</summary>
        public void RemoveChild(BaseInstanceState child)
        {
            if (_children.Remove(child))
                child.Parent = null;
        }

        public void GetChildren(ISystemContext context, IList<BaseInstanceState> children)
        {
            foreach (var child in _children)
                children.Add(child);
        }

        public void AddReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            _references.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));
        }

        public bool RemoveReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            return _references.RemoveAll(r => r.ReferenceTypeId == referenceTypeId && r.IsInverse == isInverse &&
                                              Equals(r.TargetId, targetId)) > 0;
        }

        public void GetReferences(ISystemContext context, IList<IReference> references)
        {
            foreach (var reference in _references)
                references.Add(reference);
        }

        /// <summary>Ends a change of the node's state. Without subscriptions there is nobody to
        /// notify: readers get the new state through the node manager.</summary>
        public void ClearChangeMasks(ISystemContext context, bool includeChildren)
        {
        }
    }

    public abstract class BaseInstanceState : NodeState
    {
        protected BaseInstanceState(NodeState parent)
        {
            Parent = parent;
        }

        public NodeState Parent { get; internal set; }
        public NodeId ReferenceTypeId { get; set; }
        public NodeId TypeDefinitionId { get; set; }
    }

    public class FolderState : BaseInstanceState
    {
        public FolderState(NodeState parent) : base(parent)
        {
        }

        public byte EventNotifier { get; set; }
    }

    public class BaseDataVariableState : BaseInstanceState
    {
        public BaseDataVariableState(NodeState parent) : base(parent)
        {
        }

        public object Value { get; set; }
        public DateTime Timestamp { get; set; }
        public StatusCode StatusCode { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public byte AccessLevel { get; set; }
        public byte UserAccessLevel { get; set; }
        public bool Historizing { get; set; }
    }

    /// <summary>A value with its quality and source time, as read or written.</summary>
    public class DataValue
    {
        public DataValue(object value, StatusCode statusCode, DateTime sourceTimestamp)
        {
            Value = value;
            StatusCode = statusCode;
            SourceTimestamp = sourceTimestamp;
        }

        public object Value { get; }
        public StatusCode StatusCode { get; }
        public DateTime SourceTimestamp { get; }
    }

    public class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue Value { get; set; }

        /// <summary>Set by the node manager that took the write, so the others skip it.</summary>
        public bool Processed { get; set; }
    }

    public class ServiceResult
    {
        public static readonly ServiceResult Good = new ServiceResult(StatusCodes.Good);

        public ServiceResult(StatusCode code)
        {
            StatusCode = code;
        }

        public StatusCode StatusCode { get; }
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(uint code, string message) : base(message)
        {
            StatusCode = code;
        }

        public StatusCode StatusCode { get; }
    }
}
