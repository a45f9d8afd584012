using System.Collections.Generic;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Data.Dapper.Infrastructure
{
    /// <summary>
    /// События в порядке столбцов таблицы EventLog.
    /// </summary>
    public class EventLogReader : EnumerableDataReader<EventDesc>
    {
        public EventLogReader(IEnumerable<EventDesc> events)
            : base(events,
                new[] { "UserId", "CreationTime", "EventType", "NodeId", "PropertyId", "OldValueDataType", "OldValue", "NewValueDataType", "NewValue", "Description" },
                e => new object[] { e.UserId, e.CreationTime, e.EventType, e.NodeId, e.PropertyId, e.OldValue?.DataType, e.OldValue?.ConvertValueToBytes(),
                    e.NewValue?.DataType, e.NewValue?.ConvertValueToBytes(), e.Description })
        {
        }
    }
}
