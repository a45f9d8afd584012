/*
 * Tree request item holding node ids and the content kind to return for them.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class NodesById : TreeRequestItemBase
    {
        public IEnumerable<Guid> NodeIds { get; private set; }

        public NodesById(ENodeContent nodeContent, IEnumerable<Guid> nodeIds, string id = null)
            : base(id)
        {
            NodeContent = nodeContent;
            NodeIds = nodeIds;
        }

        /// <summary>
        /// Wraps the single id in a one-element array, so both forms store a sequence in NodeIds.
        /// </summary>
        public NodesById(ENodeContent nodeContent, Guid nodeId, string id = null)
            : this(nodeContent, new[] {nodeId}, id)
        {
        }
    }
}
