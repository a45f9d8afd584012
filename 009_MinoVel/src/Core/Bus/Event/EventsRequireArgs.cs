/*
 * Asynchronous request for the event descriptions of the given nodes between two dates. It is
 * answered through SetResponse, which completes Task on a new background thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MinoVel.Core.Bus.Common;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Event
{
    public class EventsRequireArgs : AsyncRequest<IEnumerable<EventDesc>>
    {
        public IEnumerable<Guid> NodeIds { get; private set; }

        public DateTime DateStart { get; private set; }

        public DateTime DateEnd { get; private set; }
        
        /// <summary>
        /// Only this constructor ties Task to a token.
        /// </summary>
        public EventsRequireArgs(IEnumerable<Guid> nodeIds, DateTime dateStart, DateTime dateEnd, CancellationToken cancellationToken) 
            : base(cancellationToken, SetResponseStrategy.NewThread)
        {
            NodeIds = nodeIds;
            DateStart = dateStart;
            DateEnd = dateEnd;
        }

        /// <summary>
        /// Takes an array where the other constructor takes any sequence. Either way it is stored
        /// in the same NodeIds property.
        /// </summary>
        public EventsRequireArgs(Guid[] nodeIds, DateTime dateStart, DateTime dateEnd)
            : base(null, SetResponseStrategy.NewThread)
        {
            NodeIds = nodeIds;
            DateStart = dateStart;
            DateEnd = dateEnd;
        }
    }
}
