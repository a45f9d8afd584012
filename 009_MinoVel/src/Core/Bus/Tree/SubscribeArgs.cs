/*
 * Event arguments for a tree subscription, given either by node ids or by a hierarchy path, with a
 * content kind that defaults to FullNode. Each constructor sets at most one target and leaves the
 * other null. The parameterless form leaves both null.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;

namespace MinoVel.Core.Bus.Tree
{
    public class SubscribeArgs : EventArgs
    {
        public IEnumerable<Guid> Nodes { get; private set; }
        
        public string HierarchyPath { get; private set; }

        public ENodeContent SubscribeType { get; private set; }

        public SubscribeArgs(IEnumerable<Guid> nodes, ENodeContent subscribeType = ENodeContent.FullNode)
        {
            Nodes = nodes;
            SubscribeType = subscribeType;
        }

        public SubscribeArgs(string hierarchyPath, ENodeContent subscribeType = ENodeContent.FullNode)
        {
            HierarchyPath = hierarchyPath;
            SubscribeType = subscribeType;
        }

        public SubscribeArgs(ENodeContent subscribeType = ENodeContent.FullNode)
        {
            SubscribeType = subscribeType;
        }
    }
}
