/*
 * Stores and reads node events in the PostgreSQL EventLog table over one IDbConnection, which the
 * repository closes and disposes on Dispose. Saving bulk-loads events with COPY, storing each old
 * and new value as bytes together with its data type as an integer. Reading selects the events of
 * the given nodes within a UTC-converted, inclusive time range and maps each EventRecord row to an
 * EventDesc.
 */
using Dapper;
using log4net;
using MinoVel.Core.Data;
using MinoVel.Data.Dapper.Models;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using PostgreSQLCopyHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MinoVel.Data.Dapper
{
    public class EventLogRepositoryPostgreSql : IEventLogRepository
    {
        public IDbConnection Connection { get; private set; }
        private readonly ILog _logger = LogManager.GetLogger("EventLogRepository");
        public EventLogRepositoryPostgreSql(IDbConnection connection)
        {
            Connection = connection;
        }

        public IEnumerable<EventDesc> GetEvents(IEnumerable<Guid> nodeIds, DateTime start, DateTime end)
        {
            // A null or empty node list returns an empty array without a query, since an empty IN
            // () list is not valid SQL.
            if (nodeIds == null || !nodeIds.Any())
                return new EventDesc[0];

            string sqlQuery = string.Format(@"
                SELECT * FROM EventLog
                WHERE NodeId in ({0}) AND CreationTime >= @start AND CreationTime <= @end
            ", string.Join(", ", nodeIds.Select(g => "'" + g.ToString() + "'")));

            // Rows are buffered, but the Select is deferred, so ToEventDesc runs each time the
            // caller enumerates the result.
            var events = Connection.Query<EventRecord>(sqlQuery, new { start = start.ToUniversalTime(), end = end.ToUniversalTime() }, buffered: true).Select(r => r.ToEventDesc());
            return events;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Closes and disposes the connection whatever the value of disposing.
            Connection.Close();
            Connection.Dispose();
        }

        public void SaveEvents(IEnumerable<EventDesc> events)
        {
            // A null sequence returns before the COPY mapping is built.
            if (events == null)
                return;

            try
            {
                var helper = new PostgreSQLCopyHelper.PostgreSQLCopyHelper<EventDesc>("EventLog")
                    .MapUUID("PropertyId", x => x.PropertyId)
                    .MapTimeStamp("CreationTime", x => x.CreationTime)
                    .MapUUID("UserId", x => x.UserId)
                    .MapInteger("EventType", x => (int)x.EventType)
                    .MapUUID("NodeId", x => x.NodeId)
                    .MapText("Description", x => x.Description)
                    .MapByteArray("OldValue", x => x.OldValue?.ConvertValueToBytes())
                    .MapByteArray("NewValue", x => x.NewValue?.ConvertValueToBytes())
                    .MapInteger("OldValueDataType", x => (int?)x.OldValue?.DataType)
                    .MapInteger("NewValueDataType", x => (int?)x.NewValue?.DataType);

                helper.SaveAll(Connection as Npgsql.NpgsqlConnection, events);
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the caller gets no exception when the
                // bulk save fails.
                _logger.Error("Ошибка при сохранении событий", ex);
            }
        }

        public bool IsOpen()
        {
            // Only Broken and Closed count as not open, so Connecting, Executing and Fetching also
            // report true.
            return (Connection.State != ConnectionState.Broken) && (Connection.State != ConnectionState.Closed);
        }
    }
}
