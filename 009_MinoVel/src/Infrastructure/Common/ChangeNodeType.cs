/*
 * Defines NodeChange, a single change to a tree node made of a change-type string, either the Node
 * itself or only its id, and extra Data entries. It converts to and from a flat DynamicData map
 * keyed by "NodeChangeType" and "Value". NodeChangeComparer counts two changes as equal when their
 * NodeId matches. The NodeChangedInfo classes pair an EChangeNodeType with an edited node or a
 * deleted id.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities;

namespace MinoVel.Infrastructure.Common
{
    public class NodeChange : ICloneable
    {
        private Guid _nodeId;
        private DynamicData _data;

        public NodeChange()
        {
            _data = new DynamicData();
        }

        /// <summary>
        /// Data is left null here, unlike in the parameterless constructor; ToDynamic and
        /// CloneNodeChange both allow for that.
        /// </summary>
        public NodeChange(Node node, string changeType = "NodeEdited")
        {
            NodeChangeType = changeType;
            Node = node;
        }

        /// <summary>
        /// Carries only an id and marks the change as a deletion.
        /// </summary>
        public NodeChange(Guid nodeId)
        {
            NodeChangeType = "NodeDeleted";
            NodeId = nodeId;
        }

        public string NodeChangeType { get; set; }
        public Node Node { get; set; }
        public string Flag { get; set; }

        public DynamicData Data
        {
            get
            {
                return _data;
            }

            set
            {
                _data = value;
            }
        }

        public Guid NodeId
        {
            // A set Node takes precedence: its Id is returned and the stored _nodeId is ignored.
            get
            {
                if (Node != null) return Node.Id;
                return _nodeId;
            }

            set
            {
                _nodeId = value;
            }
        }

        public DynamicData ToDynamic()
        {
            // "Value" holds the whole Node when there is one and otherwise the bare id, and
            // FromDynamic reads it back according to NodeChangeType.
            var data = new DynamicData
            {
                { "NodeChangeType", NodeChangeType },
                { "Value", Node ?? (object)NodeId },
            };
            if (Data != null)
            {
                foreach (var pair in Data)
                {
                    data.Add(pair.Key, pair.Value);
                }
            }

            return data;
        }

        public static NodeChange FromDynamic(DynamicData change)
        {
            var result = new NodeChange();
            var changeType = change.GetString("NodeChangeType");
            result.NodeChangeType = changeType;
            // Only "NodeDeleted" reads Value as a Guid; any other change type expects a serialized
            // Node.
            if (result.NodeChangeType == "NodeDeleted")
            {
                result.NodeId = change.GetGuidOrDefault("Value");
            }
            else
            {
                result.Node = change.GetObject<Node>("Value");
            }

            foreach (var pair in change)
            {
                // Every remaining key goes into Data, which reverses how ToDynamic merged Data in.
                if (pair.Key == "NodeChangeType" || pair.Key == "Value") continue;
                result._data.Add(pair.Key, pair.Value);
            }

            return result;
        }

        public object Clone()
        {
            return CloneNodeChange();
        }

        /// <summary>
        /// The Node is shared by reference, while Data is copied through CloneData.
        /// </summary>
        public NodeChange CloneNodeChange()
        {
            return new NodeChange
            {
                Node = Node,
                NodeChangeType = NodeChangeType,
                _nodeId = _nodeId,
                _data = _data?.CloneData()
            };
        }

        public override string ToString()
        {
            return $"{NodeChangeType} {Node ?? (object)NodeId}";
        }
    }

    public class NodeChangeComparer : IEqualityComparer<NodeChange>
    {
        public bool Equals(NodeChange x, NodeChange y)
        {
            // object.Equals covers the both-null and same-instance cases before NodeId is
            // compared.
            if (object.Equals(x, y)) return true;
            if (x == null || y == null) return false;

            return x.NodeId == y.NodeId;
        }

        public int GetHashCode(NodeChange obj)
        {
            // Hashing on NodeId alone agrees with Equals, so changes for the same node land in one
            // bucket of a set or dictionary.
            return obj.NodeId.GetHashCode();
        }


    }


    public abstract class NodeChangedInfo
    {
        protected NodeChangedInfo(EChangeNodeType changeNodeType)
        {
            ChangeNodeType = changeNodeType;
        }

        public EChangeNodeType ChangeNodeType { get; private set; }
    }

    public class NodeEditedInfo : NodeChangedInfo
    {
        public NodeEditedInfo(Node node, EChangeNodeType changeNodeType)
            : base(changeNodeType)
        {
            Node = node;
        }

        public NodeEditedInfo(Node node) : base(EChangeNodeType.Edit)
        {
            Node = node;
        }

        public Node Node { get; private set; }
    }

    public class NodeDeletedInfo : NodeChangedInfo
    {
        public NodeDeletedInfo(Guid nodeId) : base(EChangeNodeType.Delete)
        {
            NodeId = nodeId;
        }

        public Guid NodeId { get; private set; }
    }
}
