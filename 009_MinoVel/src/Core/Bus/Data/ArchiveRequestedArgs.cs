/*
 * Asynchronous request for archived property values of the given items between two dates. The
 * responder completes Task with the values through SetResponse. Both constructors complete on a
 * new background thread, and only the first lets a token cancel the task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MinoVel.Core.Bus.Common;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Data
{
    public class ArchiveRequestedArgs : AsyncRequest<IEnumerable<PropertyValue>>
    {
        public IEnumerable<RequestArchiveItem> RequestItems { get; private set; }

        public DateTime DateStart { get; private set; }

        public DateTime DateEnd { get; private set; }

        public ArchiveRequestedArgs(IEnumerable<RequestArchiveItem> items, DateTime dateStart, DateTime dateEnd,
                                    CancellationToken cancellationToken)
            : base(cancellationToken, SetResponseStrategy.NewThread)
        {
            DateEnd = dateEnd;
            DateStart = dateStart;
            RequestItems = items;
        }

        /// <summary>
        /// Without a token, Task can finish only through a response or an exception.
        /// </summary>
        public ArchiveRequestedArgs(IEnumerable<RequestArchiveItem> items, DateTime dateStart, DateTime dateEnd)
            : base(null, SetResponseStrategy.NewThread)
        {
            DateEnd = dateEnd;
            DateStart = dateStart;
            RequestItems = items;
        }
    }
}
