/*
 * Converts nodes and node changes into descriptive forms and arranges nodes into a tree. A
 * NodeDescriptionChange records either an added node, carrying its description, or a deleted node,
 * carrying only its id, plus an extra key/value bag. ToDynamic and FromDynamic move a change to
 * and from a DynamicData bag in which the keys "NodeChangeType" and "Value" are reserved.
 * NodeHierarchy wraps a Node with its child hierarchies and a parent link. CreateHierarchy builds
 * the tree from a flat list through ParentId, and the Find methods search it level by level.
 */
using MinoVel.Entities;
using MinoVel.Infrastructure.ObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MinoVel.Infrastructure.Common
{
    public static class NodeDescriptionHelper
    {
        /// <summary>
        /// Returns null for a null node instead of throwing, which lets ToNodeDescriptionChange
        /// pass through a missing Node.
        /// </summary>
        public static NodeDescription ToDescription(this Node node)
        {
            if (node == null)
                return null;
            return new NodeDescription(node);
        }
    }

    #region NodeDescriptionChange

    /// <summary>
    /// The change kind is fixed by the constructor used and held as the string "NodeAdded" or
    /// "NodeDeleted"; later code branches on those exact strings.
    /// </summary>
    public class NodeDescriptionChange
    {
        private Guid _nodeId;
        private DynamicData _data;

        /// <summary>
        /// A null data argument becomes an empty bag, so after either constructor _data is non-null
        /// unless the Data setter later assigns null.
        /// </summary>
        public NodeDescriptionChange(NodeDescription nodeDescription, DynamicData data = null)
        {
            NodeChangeType = "NodeAdded";
            NodeDescription = nodeDescription;
            Data = data ?? new DynamicData();
        }

        public NodeDescriptionChange(Guid nodeId, DynamicData data = null)
        {
            NodeChangeType = "NodeDeleted";
            NodeId = nodeId;
            Data = data ?? new DynamicData();
        }

        public string NodeChangeType { get; private set; }

        public NodeDescription NodeDescription { get; private set; }

        public DynamicData Data
        {
            get { return _data; }
            set { _data = value; }
        }

        public Guid NodeId
        {
            // When a description is present its Id wins, so assigning NodeId on an added change
            // has no visible effect.
            get { return NodeDescription != null ? NodeDescription.Id : _nodeId; }
            set { _nodeId = value; }
        }

        public DynamicData ToDynamic()
        {
            // "Value" holds the whole description for an addition or the Guid for a deletion; the
            // cast to object lets the two types meet in the ?? expression. Extra data entries are
            // appended after these two keys.
            var change = new DynamicData() { { "NodeChangeType", NodeChangeType }, { "Value", NodeDescription ?? (object)NodeId } };
            if (_data != null)
                foreach (var d in _data)
                {
                    change.Add(d.Key, d.Value);
                }
            return change;
        }

        public static NodeDescriptionChange FromDynamic(DynamicData change)
        {
            NodeDescriptionChange descriptionChange;
            // Only "NodeAdded" and "NodeDeleted" are accepted; any other value, including a
            // missing one, ends in the exception below.
            var type = change.GetString("NodeChangeType");
            if (type == "NodeDeleted")
            {
                descriptionChange = new NodeDescriptionChange(change.GetGuidOrDefault("Value"));
            }
            else if (type == "NodeAdded")
            {
                descriptionChange = new NodeDescriptionChange(change.GetObject<NodeDescription>("Value"));
            }
            else
            {
                throw new Exception("Неизвестный тип изменнеия нода");
            }

            // Every entry except the two reserved keys goes back into the extra data, so a
            // ToDynamic then FromDynamic round trip restores the same extra entries.
            foreach (var d in change)
            {
                if (d.Key == "NodeChangeType" || d.Key == "Value")
                    continue;
                descriptionChange._data.Add(d.Key, d.Value);
            }

            return descriptionChange;
        }

        public object Clone()
        {
            return CloneNodeChange();
        }

        public NodeDescriptionChange CloneNodeChange()
        {
            // The copy receives the same Data reference, because the constructor keeps any
            // non-null bag, so both changes share one extra-data bag.
            var change = NodeChangeType == "NodeDeleted"
                ? new NodeDescriptionChange(NodeId, Data)
                : new NodeDescriptionChange(NodeDescription, Data);
            return change;
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", NodeChangeType, NodeDescription ?? (object)NodeId);
        }
    }

    public static class NodeDescriptionChangeHelper
    {
        public static NodeDescriptionChange ToNodeDescriptionChange(this NodeChange nodeChange)
        {
            if (nodeChange == null)
                return null;
            // Only the two known change types are converted; any other type yields null.
            if (nodeChange.NodeChangeType == "NodeDeleted")
            {
                return new NodeDescriptionChange(nodeChange.NodeId);
            }
            if (nodeChange.NodeChangeType == "NodeAdded")
            {
                return new NodeDescriptionChange(nodeChange.Node.ToDescription());
            }
            return null;
        }
    }
    #endregion

    #region NodeHierarchy

    public class NodeHierarchy : ICloneable, IHasId
    {
        private List<NodeHierarchy> _items;

        public NodeHierarchy(Node node)
        {
            Node = node;
            _items = new List<NodeHierarchy>();
        }

        public Node Node { get; private set; }

        public Guid Id
        {
            get { return Node.Id; }
        }

        public IEnumerable<NodeHierarchy> Items
        {
            get { return _items; }
        }

        public bool HasItems
        {
            get
            {
                return _items.Any();
            }
        }

        public NodeHierarchy HierarchyParent { get; private set; }

        #region Find

        /// <summary>
        /// Breadth-first: each pass tests one whole level and gathers that level's children for the
        /// next pass. The first match in level order is returned, so a match on this node beats any
        /// child, and a child beats any grandchild. There is no visited set, so the structure must
        /// be a tree.
        /// </summary>
        public NodeHierarchy FindNodeHierarchy(Func<NodeHierarchy, bool> predicate)
        {
            IEnumerable<NodeHierarchy> nodes = new List<NodeHierarchy>() { this };

            while (nodes.Any())
            {
                var items = new List<NodeHierarchy>();

                foreach (var n in nodes)
                {
                    if (predicate(n))
                        return n;
                    items.AddRange(n.Items);
                }
                nodes = items;
            }
            return null;
        }

        public NodeHierarchy FindNodeHierarchy(string tag)
        {
            return FindNodeHierarchy(n => n.Node.HasTag(tag));
        }

        public Node FindNode(string tag)
        {
            var node = FindNodeHierarchy(tag);
            return node != null ? node.Node : null;
        }

        /// <summary>
        /// A null id returns null without searching.
        /// </summary>
        public NodeHierarchy FindNodeHierarchy(Guid? id)
        {
            if (!id.HasValue)
                return null;
            return FindNodeHierarchy(n => n.Node.Id == id);
        }

        public Node FindNode(Guid id)
        {
            var node = FindNodeHierarchy(id);
            return node != null ? node.Node : null;
        }

        public Node FindNode(Func<Node, bool> predicate)
        {
            var node = FindNodeHierarchy(h => predicate(h.Node));
            return node != null ? node.Node : null;
        }

        /// <summary>
        /// Finds the first node in breadth-first order that has any matching property, then returns
        /// that node's first matching property.
        /// </summary>
        public NodeProperty FindProperty(Func<NodeProperty, bool> predicate)
        {
            var node = FindNodeHierarchy(n => n.Node.Properties.Any(predicate));
            if (node != null)
            {
                return node.Node.Properties.FirstOrDefault(predicate);
            }
            return null;
        }

        public NodeProperty FindProperty(string tag)
        {
            return FindProperty(p => p.HasTag(tag));
        }


        #endregion
        #region Create structure
        /// <summary>
        /// Throws for a null or empty source and returns null when rootId is absent. The children
        /// are the nodes whose ParentId equals the root's Id, each built recursively over the full
        /// list; Distinct drops children that share an Id. Example: A as root, B and C with
        /// ParentId A, and D with ParentId B give A{B{D}, C}.
        /// </summary>
        public static NodeHierarchy CreateHierarchy(IEnumerable<Node> source, Guid rootId)
        {
            if (source == null || !source.Any())
                throw new ArgumentNullException("source");
            var nodes = source.ToList();
            var root = nodes.FirstOrDefault(n => n.Id == rootId);
            if (root == null)
                return null;
            var hierarchy = new NodeHierarchy(root)
            {
                _items = nodes.Where(n => n.ParentId == root.Id).Select(n => NodeHierarchy.CreateHierarchy(nodes, n.Id)).Where(n => n != null).Distinct(new HasIdComparer<NodeHierarchy>()).ToList()
            };
            // The object initializer bypasses AddItem, so the parent links are set here.
            foreach (var item in hierarchy.Items)
            {
                item.HierarchyParent = hierarchy;
            }
            return hierarchy;
        }
        #endregion
        public override string ToString()
        {
            if (Node != null)
            {
                return Node.ToString();
            }
            return base.ToString();
        }

        public object Clone()
        {
            return CloneHierarchy();
        }

        public NodeHierarchy CloneHierarchy()
        {
            // Deep copy: the node and every subtree are cloned and their parent links point to the
            // copies. The copy's own HierarchyParent stays null.
            var hierarchy = new NodeHierarchy(Node.Clone() as Node)
            {
                _items = _items.Select(i => i.CloneHierarchy()).ToList()
            };
            foreach (var item in hierarchy._items)
            {
                item.HierarchyParent = hierarchy;
            }
            return hierarchy;
        }




        /// <summary>
        /// Pre-order list that always includes this node. The predicate filters children only, and
        /// a rejected child drops its whole subtree. Example: root R with child X rejected and X's
        /// child Y accepted gives just [R].
        /// </summary>
        public List<Node> ToList(Predicate<Node> predicate = null)
        {
            var nodes = new List<Node>() { Node };
            nodes.AddRange(Items.Where(i => predicate == null || predicate(i.Node)).SelectMany(i => i.ToList(predicate)));
            return nodes;
        }

        /// <summary>
        /// Unfiltered pre-order, with the same node order as ToList with no predicate.
        /// </summary>
        public Node[] ToArray()
        {
            var nodes = new List<Node>() { Node };
            nodes.AddRange(Items.SelectMany(i => i.ToArray()));
            return nodes.ToArray();
        }

        /// <summary>
        /// The item is not removed from any earlier parent's list; only its HierarchyParent is
        /// overwritten.
        /// </summary>
        public void AddItem(NodeHierarchy hierarchy)
        {
            _items.Add(hierarchy);
            hierarchy.HierarchyParent = this;
        }

        public void AddRange(IEnumerable<NodeHierarchy> items)
        {
            if (items == null)
                return;
            foreach (var item in items)
            {
                AddItem(item);
            }
        }

        /// <summary>
        /// Removes direct children only, and the removed items keep their HierarchyParent.
        /// </summary>
        public void DeleteItem(Guid id)
        {
            _items.RemoveAll(i => i.Id == id);
        }

        public void ClearItems()
        {
            _items.Clear();
        }

        /// <summary>
        /// Depth-first recursive check that counts this node itself as a match.
        /// </summary>
        public bool Contains(Guid id)
        {
            if (Node.Id == id)
                return true;
            foreach (var item in Items)
            {
                if (item.Contains(id))
                    return true;
            }
            return false;
        }
    }
    #endregion
}
