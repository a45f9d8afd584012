/*
 * Stores event descriptions in batches and reads them back by node ids and time range. IsOpen
 * reports whether the store is available.
 */
using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Data
{
    public interface IEventLogRepository: IDisposable
    {
        IEnumerable<EventDesc> GetEvents(IEnumerable<Guid> nodeId, DateTime start, DateTime end);
        
        void SaveEvents(IEnumerable<EventDesc> events);

        bool IsOpen();
    }
}
