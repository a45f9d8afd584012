/*
 * Event arguments for subscribing to events of a set of nodes, with the content kind wanted.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;

namespace MinoVel.Core.Bus.Event
{
    public sealed class EventsSubscribeArgs : EventArgs
    {
        public IEnumerable<Guid> NodeIds { get; private set; }

        public EEventContent SubscribeType { get; private set; }

        public EventsSubscribeArgs(IEnumerable<Guid> nodeIds, EEventContent subscribeType)
        {
            NodeIds = nodeIds;
            SubscribeType = subscribeType;
        }

        /// <summary>
        /// Leaves NodeIds null. SubscribeType defaults to Full.
        /// </summary>
        public EventsSubscribeArgs(EEventContent subscribeType = EEventContent.Full)
        {
            SubscribeType = subscribeType;
        }
    }
}
