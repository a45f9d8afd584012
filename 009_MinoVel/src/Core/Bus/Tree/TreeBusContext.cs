/*
 * Tracks, per server id, which tree nodes a subscriber wants and how much of each node it
 * receives, plus a separate list of published node ids. Each server id, or "$all" when none is
 * given, maps to a ServerSubscribeContext that holds a NodeIds set and a SubscribeType. AddRange,
 * RemoveRange and SetSubscribeType edit these contexts. GetSubscribedNodes filters a batch of
 * NodeChange objects against one context and returns copies whose nodes are cut down by the
 * subscribe type. Members that take both locks take the dictionary lock before the context lock,
 * and that order has to be kept to avoid deadlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using MinoVel.Infrastructure;
using MinoVel.Infrastructure.Bus.Tree;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Tree
{
    public class TreeBusContext
    {
        /// <summary>
        /// Shared key for calls made without a server id.
        /// </summary>
        public const string All = "$all";
        private readonly Dictionary<string, ServerSubscribeContext> _subscribedBranches = new Dictionary<string, ServerSubscribeContext>();
        private readonly List<Guid> _publishedNodes = new List<Guid>();

        private bool isPublishAllNodes;


        public TreeBusContext()
        {
            _subscribedBranches.Add(All, new ServerSubscribeContext());
        }

        public IEnumerable<Guid> AddRange(IEnumerable<Guid> nodeIds, string serverId = null)
        {
            List<Guid> result = new List<Guid>();

            // A null input gives an empty list rather than an exception.
            if (nodeIds == null) return result;

            serverId = serverId ?? All;
            lock (_subscribedBranches)
            {
                // The context is fetched under the dictionary lock and then locked itself, the
                // same order RemoveRange uses.
                var cntx = _subscribedBranches.GetOrCreate(serverId);

                lock (cntx)
                {
                    foreach (var nodeId in nodeIds)
                    {
                        // Only ids not already present are added and returned, so the result lists
                        // just the newly subscribed nodes, and a duplicate in the input is added
                        // once.
                        if (cntx.NodeIds.Contains(nodeId)) continue;

                        cntx.NodeIds.Add(nodeId);
                        result.Add(nodeId);
                    }
                }
            }

            return result;
        }

        public IEnumerable<Guid> RemoveRange(IEnumerable<Guid> nodeIds, string serverId = null)
        {
            List<Guid> result = new List<Guid>();

            lock (_subscribedBranches)
            {
                serverId = serverId ?? All;

                ServerSubscribeContext cntx;
                // An unknown server id is not created here; the method then returns an empty list.
                _subscribedBranches.TryGetValue(serverId, out cntx);
                if (cntx != null)
                {
                    lock (cntx)
                    {
                        // Remove doubles as the Where predicate, so only ids that were actually
                        // present are kept. AddRange enumerates the lazy query at once, so every
                        // removal happens inside the context lock.
                        result.AddRange(nodeIds.Where(cntx.NodeIds.Remove));
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// This also drops the "$all" entry and then recreates it empty, so GetSubscribeContext
        /// still has something to fall back to.
        /// </summary>
        public void RemoveAll()
        {
            lock (_subscribedBranches)
            {
                _subscribedBranches.Clear();
                _subscribedBranches.Add(All, new ServerSubscribeContext());
            }
        }

        /// <summary>
        /// Returns copies of the changes this server's context accepts. As a side effect it adds
        /// the ids of newly matched children to NodeIds, so the subscription spreads down the tree
        /// over time.
        /// </summary>
        public IEnumerable<NodeChange> GetSubscribedNodes(IEnumerable<NodeChange> changes, string serverId = null)
        {
            var sid = serverId ?? All;
            var c = changes.ToList();
            var i = c.Count;

            var result = new List<NodeChange>();

            ServerSubscribeContext cntx;
            lock (_subscribedBranches)
            {
                // Only the lookup runs under the dictionary lock; the context is locked afterwards
                // on its own.
                _subscribedBranches.TryGetValue(sid, out cntx);
            }

            // A missing context or SubscribeType None yields nothing.
            if (cntx == null || cntx.SubscribeType == ESubscribeType.None) return result;

            lock (cntx)
            {
                // since node can be added into cntx.NodeIds in future,
                // We have to retry finding nodes
                int i2;
                // Each pass can add child ids, which may let changes skipped earlier match, so
                // passes repeat while the last pass removed anything. Example: with NodeIds {A}
                // and a batch [C with parent P, P with parent A], pass 1 skips C, matches P and
                // adds P; pass 2 matches C; pass 3 removes nothing and the loop ends.
                do
                {
                    i2 = i;
                    // Iterates over a copy because matched changes are removed from c during the
                    // pass.
                    foreach (var change in c.ToList())
                    {
                        var isFound = false;
                        // An empty NodeIds set means the context takes every change.
                        if (!cntx.NodeIds.Any()) isFound = true;
                        else if (cntx.NodeIds.Contains(change.NodeId))
                        {
                            isFound = true;
                        }
                        else
                        {
                            var containsParent = change.Node != null && change.Node.ParentId != null &&
                                                 cntx.NodeIds.Contains(change.Node.ParentId.Value);
                            if (containsParent)
                            {
                                cntx.NodeIds.Add(change.NodeId);
                                isFound = true;
                            }
                        }

                        if (isFound)
                        {
                            c.Remove(change);
                            result.Add(CopyNodeChange(change, cntx.SubscribeType));
                        }
                    }

                    i = c.Count;
                } while (c.Count < i2);
            }

            return result.Where(n => n != null).ToArray();
        }

        /// <summary>
        /// Clones the change, with Data copied and Node shared, and then replaces Node with a
        /// trimmed copy.
        /// </summary>
        private NodeChange CopyNodeChange(NodeChange change, ESubscribeType subscribeType)
        {
            var node = change.CloneNodeChange();
            if (change.Node != null)
            {
                node.Node = GetStrictedNode(change.Node, subscribeType);
            }

            return node;
        }

        private Node GetStrictedNode(Node node, ESubscribeType subscribeType)
        {
            if (subscribeType == ESubscribeType.None) return null;

            // dp collects the names handed to CloneContainer, chosen by the subscribe type.
            var dp = new List<string>();
            // Map request PresentationItem, NodePropery.Value, FunctionalBlock
            if (subscribeType == ESubscribeType.Map)
            {
                dp.Add("PresentationItem");
                dp.Add("NodeProperty.Value");
                dp.Add("FunctionalBlock");
            }
            else
            {
                // node edited in Presentation
                if (!subscribeType.HasFlag(ESubscribeType.Presentations))
                {
                    dp.Add("PresentationItem");
                }

                // node edited in value
                if (!subscribeType.HasFlag(ESubscribeType.PropertyValues))
                {
                    dp.Add("NodeProperty.Value");
                }

                // node edited in functional block
                if (!subscribeType.HasFlag(ESubscribeType.FunctionalBlock))
                {
                    dp.Add("FunctionBlock.DllContent");
                }
            }


            var n = node.CloneContainer(dp) as Node;

            return n;
        }

        public void SetSubscribeType(ESubscribeType subscribeType, string serverId = null)
        {
            var sid = serverId ?? All;
            lock (_subscribedBranches)
            {
                var cntx = _subscribedBranches.GetOrCreate(sid);
                cntx.SubscribeType = subscribeType;
            }
        }

        /// <summary>
        /// Falls back to the "$all" context for a null or unknown id. That key is added in the
        /// constructor and in RemoveAll, and no other shown member removes it, so the indexer finds
        /// it.
        /// </summary>
        internal ServerSubscribeContext GetSubscribeContext(string serverId)
        {
            lock (_subscribedBranches)
            {
                var sid = serverId;
                if (serverId == null || !_subscribedBranches.ContainsKey(serverId))
                {
                    sid = All;
                }

                return _subscribedBranches[sid];
            }
        }


        /// <summary>
        /// Exposes the live list, not a copy, so callers see later PublishRange and UnpublishRange
        /// changes.
        /// </summary>
        public IEnumerable<Guid> RegisteredNodes => _publishedNodes;


        public bool IsPublishAllNodes
        {
            get
            {
                return isPublishAllNodes;
            }

            set
            {
                isPublishAllNodes = value;
            }
        }

        /// <summary>
        /// Adds only ids not yet listed, which keeps the list free of duplicates; null is ignored.
        /// </summary>
        public void PublishRange(IEnumerable<Guid> nodes)
        {
            if (nodes == null) return;

            foreach (var id in nodes)
            {
                if (_publishedNodes.Contains(id)) continue;
                _publishedNodes.Add(id);
            }
        }

        public void UnpublishRange(IEnumerable<Guid> nodes)
        {
            if (nodes == null) return;

            foreach (var id in nodes)
            {
                // List.Remove drops a single occurrence, which is enough because PublishRange
                // never stores a duplicate.
                _publishedNodes.Remove(id);
            }
        }
    }
}
