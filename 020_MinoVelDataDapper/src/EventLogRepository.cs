/*
 * Reads and writes event-log rows over the single IDbConnection given to the constructor, which
 * the repository then owns and closes on Dispose. GetEvents builds a query for a set of node ids
 * and an inclusive time window, lets Dapper fill EventRecord rows by column name, and maps each
 * one to an EventDesc. SaveEvents streams events into the EventLog table with SqlBulkCopy, so it
 * needs the connection to be a SqlConnection. IsOpen reports whether the shared connection can
 * still be used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using log4net;
using MinoVel.Core.Data;
using MinoVel.Data.Dapper.Infrastructure;
using MinoVel.Data.Dapper.Models;
using Dapper;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Data.Dapper
{
    public class EventLogRepository : IEventLogRepository, IDisposable
    {
        private ILog _logger = LogManager.GetLogger("EventLogRepository");

        public IDbConnection Connection { get; private set; }

        public EventLogRepository(IDbConnection connection)
        {
            Connection = connection;
        }

        #region ctrl

        public IEnumerable<EventDesc> GetEvents(IEnumerable<Guid> nodeIds, DateTime start, DateTime end)
        {
            // A null or empty id set returns an empty array without querying, which also avoids
            // emitting "IN ()", which SQL Server rejects.
            if (nodeIds == null || !nodeIds.Any())
            {
                return new EventDesc[0];
            }

            // Node ids go into the text as quoted GUID literals, e.g. two ids give "IN ('…',
            // '…')"; only the two time bounds are parameters, and both bounds are inclusive.
            var query = $@"
                SELECT * FROM EventLog
                WHERE NodeId in ({string.Join(", ", nodeIds.Select(g => $"'{g.ToString()}'"))}) AND CreationTime >= @start AND CreationTime <= @end
            ";

            // ToUniversalTime treats both Local and Unspecified kinds as local time, so a caller
            // already holding UTC should pass Kind Utc to avoid a shift.
            var records = Connection.Query<EventRecord>(query, new
            {
                start = start.ToUniversalTime(),
                end = end.ToUniversalTime()
            });

            // Select is lazy, so every enumeration of the result maps the rows and parses their
            // values again.
            return records.Select(r => r.ToEventDesc());
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both paths close and dispose the shared connection, so it cannot be reused after the
        /// repository is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Connection.Close();
            Connection.Dispose();
        }

        #endregion

        #region QueryRepository

        public void SaveEvents(IEnumerable<EventDesc> events)
        {
            if (events == null)
            {
                return;
            }

            try
            {
                // The cast throws for any other IDbConnection type, and the catch below logs it.
                // CheckConstraints makes the server check table constraints during the copy, and
                // the null transaction runs the copy outside any caller transaction.
                var bulkCopy = new SqlBulkCopy(((SqlConnection)Connection), SqlBulkCopyOptions.CheckConstraints, null)
                {
                    DestinationTableName = "EventLog"
                };

                // With no ColumnMappings, the reader's columns map to EventLog by ordinal, so
                // their order must match the table's column order.
                bulkCopy.WriteToServer(new EventLogReader(events));
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so the caller gets no sign that the events
                // were not stored.
                _logger.Error("Ошибка при сохранении событий", e);
            }
        }

        public bool IsOpen()
        {
            // Open, Connecting, Executing and Fetching all count as open.
            return Connection.State != ConnectionState.Broken && Connection.State != ConnectionState.Closed;
        }

        #endregion
    }
}
