/*
 * Builds and queries a tree of nodes, where each NodeHierarchy wraps one Node as Data and holds
 * child hierarchies beneath it. CreateHierarchy assembles the tree from a flat node list by
 * matching each ParentId to an Id. The search methods scan every node that
 * HierarchyHelper.GetCollectionData yields. Copy clones the whole tree under new ids and rebuilds
 * it through CreateHierarchy.
 */
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Entities.Interfaces;
using System;
using System.Linq;
using System.Collections.Generic;

namespace MinoVel.Core.Common
{
    /// <summary>
    /// Предоставляет данные в иерархическом порядке с возможностью вычислять родителя и потомков
    /// </summary>
    public partial class NodeHierarchy : HierarchyBase<Node, NodeHierarchy>, IHasId
    {
        public NodeHierarchy(Node node)
        {
            Data = node;
        }

        public Guid Id { get { return Data.Id; } }
        /// <summary>
        /// Returns the first matching property in the order GetCollectionData visits nodes,
        /// skipping nodes whose Properties is null; returns null if nothing matches.
        /// </summary>
        public NodeProperty FindProperty(Func<NodeProperty, bool> predicate)
        {
            foreach(var node in HierarchyHelper.GetCollectionData(this))
            {
                if(node.Properties != null)
                {
                    var result = node.Properties.FirstOrDefault(predicate);
                    if (result != null)
                        return result;
                }
            }
            return null;
        }

        public NodeProperty FindProperty(string tag)
        {
            // Tag names are compared with exact, case-sensitive string equality.
            return FindProperty(p=>p.Tags.Any(t=>t.Name == tag));
        }

        #region Override Methods
        /// <summary>
        /// Метод переопределен для клонирования самого узла
        /// </summary>
        /// <param name="data">Узел</param>
        /// <returns>Клон Node</returns>
        protected override Node CloneData(Node data)
        {
            return data.Clone() as Node;
        }

        public override string ToString()
        {
            if (Data != null)
                return Data.ToString();
            return base.ToString();
        }

        #endregion


        public bool Contains(Guid id)
        {
            return HierarchyHelper.GetCollectionData(this).Any(c => c.Id == id);
        }

        /// <summary>
        /// The first node yielded becomes the root. A later clone's ParentId is remapped only if
        /// its parent was visited earlier, so parents must come before their children. After every
        /// clone exists, RelinkNode runs on each one with the full old-to-new id map. The copied
        /// root is then attached under parentId.
        /// </summary>
        public NodeHierarchy Copy(Guid parentId)
        {
            // коллекция с клонами
            var clones = new List<Node>();
            // кэш для обновления ссылок
            var idCache = new Dictionary<string, Guid>();
            // корневой узел иерархии
            Node root = null;
            foreach (var node in HierarchyHelper.GetCollectionData(this))
            {
                var clone = node.Copy() as Node;
                // обновляем id-шники
                idCache.Add(node.Id.ToString(), clone.Id);
                if(root == null)
                {
                    root = clone;
                }
                else
                {
                    // обновляем Id родительского узла в клоне
                    if (node.ParentId != null && idCache.ContainsKey(node.ParentId.ToString()))
                        clone.ParentId = idCache[node.ParentId.ToString()];
                }
                
                clones.Add(clone);

                CollectIds(clone, idCache);
            }
            foreach (var c in clones)
            {
                RelinkNode(c, idCache);
            }
            var result = CreateHierarchy(clones, root.Id);
            result.Data.ParentId = parentId;
            return result;
        }
        
        public static NodeHierarchy CreateHierarchy(IEnumerable<Node> nodes, Guid nodeId)
        {
            // First throws InvalidOperationException when no node has nodeId; a node that names
            // itself as its parent is rejected before the recursion starts.
            var node = nodes.First(n => n.Id == nodeId);
            if (node.Id == node.ParentId)
                throw new Exception("Can't not create Hierachy without cicles. Node id equal Parent id");
            
            var hierarchy = new NodeHierarchy(node);
            // The children are all nodes whose ParentId equals this node's Id, built recursively.
            // For example, nodes A, B (parent A) and C (parent B) give A with child B, which has
            // child C.
            hierarchy.AddRange(nodes.Where(n => n.ParentId == nodeId).Select(n => CreateHierarchy(nodes, n, hierarchy)));
            return hierarchy;
        }
        public static NodeHierarchy CreateHierarchy(IEnumerable<Node> nodes, Node node, NodeHierarchy parent = null)
        {
            if (node.Id == node.ParentId)
                throw new Exception("Can't not create Hierachy without cicles. Node id equal Parent id");
            var hierarchy = new NodeHierarchy(node);
            hierarchy.AddRange(nodes.Where(n => n.ParentId == node.Id).Select(n => CreateHierarchy(nodes, n, hierarchy)));
            return hierarchy;
        }
    }
}
