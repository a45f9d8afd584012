/*
 * Internal holder for a subscription: a mutable list of node ids and a content kind.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;

namespace MinoVel.Core.Bus.Tree
{
    class ServerSubscribeContext
    {
        public List<Guid> NodeIds { get; private set; }

        public ENodeContent SubscribeType { get; set; }

        public ServerSubscribeContext()
        {
            NodeIds = new List<Guid>();
            // Zero is the enum's default value, the same as an unset field.
            SubscribeType = 0;
        }
    }
}
