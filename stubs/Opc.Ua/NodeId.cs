// Stand-in for the OPC UA stack's node identifiers (package Opc.Ua, not served): NodeId,
// ExpandedNodeId, QualifiedName, LocalizedText and the namespace table, as far as MinoVel's
// OPC UA server (026) uses them.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    /// <summary>Identifier of a node: a value (number, Guid, string) in a namespace.</summary>
    public class NodeId : IEquatable<NodeId>
    {
        public NodeId(object identifier, ushort namespaceIndex)
        {
            Identifier = identifier;
            NamespaceIndex = namespaceIndex;
        }

        public object Identifier { get; }

        public ushort NamespaceIndex { get; }

        public static implicit operator NodeId(uint value) => new NodeId(value, 0);

        public bool Equals(NodeId other) =>
            !ReferenceEquals(other, null) && NamespaceIndex == other.NamespaceIndex && Equals(Identifier, other.Identifier);

        public override bool Equals(object obj) => Equals(obj as NodeId);

        public override int GetHashCode() => (Identifier?.GetHashCode() ?? 0) ^ NamespaceIndex;

        public static bool operator ==(NodeId a, NodeId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        public static bool operator !=(NodeId a, NodeId b) => !(a == b);

        public override string ToString() => $"ns={NamespaceIndex};{Identifier}";
    }

    /// <summary>A node id that may name its namespace by URI instead of by index.</summary>
    public class ExpandedNodeId
    {
        public ExpandedNodeId(NodeId nodeId)
        {
            NodeId = nodeId;
        }

        public ExpandedNodeId(NodeId nodeId, string namespaceUri)
        {
            NodeId = nodeId;
            NamespaceUri = namespaceUri;
        }

        public NodeId NodeId { get; }

        public string NamespaceUri { get; }

        public static implicit operator ExpandedNodeId(NodeId nodeId) => new ExpandedNodeId(nodeId);

        /// <summary>The local node id, its namespace index taken from the table when the URI is given;
        /// null when the table lacks that URI.</summary>
        public static NodeId ToNodeId(ExpandedNodeId nodeId, NamespaceTable namespaces)
        {
            if (nodeId?.NodeId == null || nodeId.NamespaceUri == null)
                return nodeId?.NodeId;
            var index = namespaces.GetIndex(nodeId.NamespaceUri);
            return index < 0 ? null : new NodeId(nodeId.NodeId.Identifier, (ushort)index);
        }

        public override bool Equals(object obj) => obj is ExpandedNodeId other && NodeId == other.NodeId;

        public override int GetHashCode() => NodeId?.GetHashCode() ?? 0;
    }

    public class QualifiedName
    {
        public QualifiedName(string name, ushort namespaceIndex)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public string Name { get; }

        public ushort NamespaceIndex { get; }

        public override string ToString() => Name;
    }

    public class LocalizedText
    {
        public LocalizedText(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public static implicit operator LocalizedText(string text) => new LocalizedText(text);

        public override string ToString() => Text;
    }

    /// <summary>The server's namespace URIs; a node id's namespace index is the position here.</summary>
    public class NamespaceTable
    {
        private readonly List<string> _uris = new List<string>();

        public int GetIndex(string uri) => _uris.IndexOf(uri);

        public ushort GetIndexOrAppend(string uri)
        {
            var index = _uris.IndexOf(uri);
            if (index < 0)
            {
                _uris.Add(uri);
                index = _uris.Count - 1;
            }
            return (ushort)index;
        }
    }
}
