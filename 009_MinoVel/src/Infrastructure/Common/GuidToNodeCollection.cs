/*
 * A dictionary of nodes keyed by their Id, with a null-tolerant add-or-replace helper and the
 * protected constructor that deserialization through Dictionary's ISerializable support requires.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Beldeno.Tools;
using MinoVel.Entities.Main;

namespace MinoVel.Infrastructure.Common
{
    [Serializable]
    public class GuidToNodeCollection : Dictionary<Guid, Node>
    {
        public GuidToNodeCollection()
        {

        }

        protected GuidToNodeCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public void AddOrUpdate(Node node)
        {
            // Null nodes are ignored without error.
            if (node == null)
                return;

            this.AddOrUpdate(node.Id, node);
        }
    }
}
