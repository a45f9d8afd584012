/*
 * Base for tree request items. It holds an Id, a Branch flag and a content kind.
 */
using System;
using MinoVel.Entities.Common;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public abstract class TreeRequestItemBase
    {
        protected TreeRequestItemBase(string id = null)
        {
            // A null id becomes a new GUID string, so Id is never null.
            Id = id ?? Guid.NewGuid().ToString();
        }

        public string Id { get; private set; }

        public bool Branch { get; protected set; }

        public ENodeContent NodeContent { get; protected set; }
    }
}
