/*
 * Reads, aggregates and deletes archived property values in the PostgreSQL table
 * PropertyValueArch, over one IDbConnection given at construction and closed on Dispose. Writes go
 * through a COPY bulk load. Reads go through Dapper, which maps rows onto ArchiveValue records
 * that are then turned into PropertyValue objects. Date filters convert their bounds to UTC and
 * include both ends. Sum, average, minimum and maximum fetch all matching rows, keep only numeric
 * data types, group them by property id and compute in memory. Deletions run in batches of up to
 * 100000 rows until a batch removes none.
 */
using Dapper;
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Data;
using MinoVel.Data.Dapper.Models;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;
using MinoVel.Infrastructure.Value;
using PostgreSQLCopyHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;

namespace MinoVel.Data.Dapper
{
    public class ArchiveRepositoryPostgreSql : IArchiveRepository
    {
        public IDbConnection Connection { get; private set; }

        /// <summary>
        /// Starts a transaction on the shared connection, which must already be open.
        /// </summary>
        public IDbTransaction BeginTransaction()
        {
            return Connection.BeginTransaction();
        }
        private readonly ILog _logger = LogManager.GetLogger("ArchiveRepository");
        /// <summary>
        /// Every query uses this connection, and Dispose closes and disposes it, so the repository
        /// owns it from here on.
        /// </summary>
        public ArchiveRepositoryPostgreSql(IDbConnection connection)
        {
            Connection = connection;
        }
        /// <summary>
        /// Bulk-loads values with the PostgreSQL COPY protocol through PostgreSQLCopyHelper. A null
        /// sequence is a no-op. Errors are logged and rethrown, so the caller rolls the batch back.
        /// </summary>
        public void SaveArchiveValues(IEnumerable<PropertyValue> values, IDbTransaction transaction = null)
        {
            // A null sequence returns before the COPY mapping is built, so the connection is not
            // touched.
            if (values == null)
                return;

            try
            {
                // Each column takes its value from one PropertyValue. Enums are written as
                // integers, and a null ValueContainer gives a NULL DataValue instead of bytes.
                var helper = new PostgreSQLCopyHelper.PostgreSQLCopyHelper<PropertyValue>("PropertyValueArch")
                    .MapUUID("PropertyId", x => x.PropertyId)
                    .MapTimeStamp("CreationTime", x => x.CreationTime)
                    .MapInteger("Quality", x => (int)x.Quality)
                    .MapTimeStamp("UpdateTime", x => x.UpdateTime)
                    .MapUUID("UserId", x => x.UserId)
                    .MapInteger("DataType", x => (int)x.DataType)
                    .MapByteArray("DataValue", x => x.ValueContainer?.ConvertValueToBytes());

                // SaveAll enumerates the whole sequence once and streams it in a single COPY
                // operation.
                helper.SaveAll(Connection as Npgsql.NpgsqlConnection, values);
            }
            catch (Exception ex)
            {
                _logger.Error("Ошибка при сохранении архивов", ex);
                throw;
            }
        }

        public IEnumerable<PropertyValue> GetData(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            // Returns an empty list without querying, since an empty IN () list is not valid SQL.
            if (propertyIds == null || !propertyIds.Any())
                return new List<PropertyValue>();

            // Ids go into the IN list as quoted text literals, so two ids give 'id1', 'id2'. The
            // dates are bound as parameters after conversion to UTC, and a Local or Unspecified
            // DateTime is shifted by the local offset.
            string sqlQuery = string.Format(@"
                                SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue FROM PropertyValueArch
                                WHERE PropertyId in ({0}) AND CreationTime>=@DateStart AND CreationTime<=@DateEnd",
                        string.Join(", ", propertyIds.Select(g => "'" + g.ToString() + "'")));

            var r = Connection.Query<ArchiveValue>(sqlQuery, new { DateStart = dateStart.ToUniversalTime(), DateEnd = dateEnd.ToUniversalTime() }, buffered: true);

            // Rows are already buffered, but the conversion to PropertyValue runs lazily each time
            // the caller enumerates the result.
            return r.Select(o => o.ToPropertyValue());
        }

        public IEnumerable<PropertyValue> GetSum(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            // An empty id array returns an empty list without a query. The query itself is the
            // same as in GetData.
            if (!propertyIds.Any())
                return new List<PropertyValue>();

            string sqlQuery = string.Format(@"
                                SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue FROM PropertyValueArch
                                WHERE PropertyId in ({0}) AND CreationTime>=@DateStart AND CreationTime<=@DateEnd",
                         string.Join(", ", propertyIds.Select(g => "'" + g.ToString() + "'")));

            var archives = Connection.Query<ArchiveValue>(sqlQuery, new { DateStart = dateStart.ToUniversalTime(), DateEnd = dateEnd.ToUniversalTime() }, buffered: true);
            var resultValues = new List<PropertyValue>();

            // Non-numeric rows are dropped before grouping, so a property with only non-numeric
            // values in the period gets no entry. Example: values 2, 3 and 5 for one property give
            // a single value 10, stamped with the current UTC time and carrying the lowest Quality
            // of the three.
            foreach (var group in archives.Where(o => o.DataType.IsNumType()).Select(o=>o.ToPropertyValue()).GroupBy(o=>o.PropertyId))
            {
                resultValues.Add(PropertyValue.Create(group.Key,
                                    ValueContainer.Create(group.Select(g => g.ValueContainer.GetDouble()).Sum()),
                                    DateTime.UtcNow,
                                    group.Select(g => g.Quality).Min())
                                );
            }
            return resultValues;
        }

        public IEnumerable<PropertyValue> GetOneForPeriod(Guid[] propertyIds, DateTime? dateStart, DateTime? dateEnd, ERecordPosition position, IDbTransaction transaction = null)
        {
            if (propertyIds == null || !propertyIds.Any())
                return new List<PropertyValue>();

            // Date conditions are appended only for the bounds that are given. The ordering is
            // descending for ERecordPosition.Last, which gives the newest record, and ascending
            // for any other position, which gives the oldest; LIMIT 1 keeps that one row.
            string sqlQuery = @"
                    SELECT * FROM PropertyValueArch p
                    WHERE p.PropertyId=@PropId";
            if (dateStart != null)
                sqlQuery += " AND p.CreationTime>=@DateStart";
            if (dateEnd != null)
                sqlQuery += " AND p.CreationTime<=@DateEnd";
            sqlQuery = sqlQuery + " ORDER BY p.CreationTime" +
                (position == ERecordPosition.Last ? " DESC" : "") + " LIMIT 1";

            var ret = new List<PropertyValue>();
            // Runs one query per id. An id with no record in the range adds nothing, so the result
            // can be shorter than propertyIds.
            foreach (Guid id in propertyIds)
            {
                // Both date parameters are always bound, falling back to the current time when a
                // bound is null, but the SQL text only references the ones whose condition was
                // appended.
                var v = Connection.Query<ArchiveValue>(sqlQuery, new { DateStart = (dateStart ?? DateTime.Now).ToUniversalTime(), DateEnd = (dateEnd ?? DateTime.Now).ToUniversalTime(), PropId = id }, buffered: true)
                    .Select(o => o.ToPropertyValue()).FirstOrDefault();
                if (v != null)
                    ret.Add(v);
            }
            return ret;
        }

        public IEnumerable<PropertyValue> GetAverage(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            if (!propertyIds.Any())
                return new List<PropertyValue>();

            string sqlQuery = string.Format(@"
                                SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue FROM PropertyValueArch
                                WHERE PropertyId in ({0}) AND CreationTime>=@DateStart AND CreationTime<=@DateEnd",
                         string.Join(", ", propertyIds.Select(g => "'" + g.ToString() + "'")));

            var archives = Connection.Query<ArchiveValue>(sqlQuery, new { DateStart = dateStart.ToUniversalTime(), DateEnd = dateEnd.ToUniversalTime() }, buffered: true);
            var resultValues = new List<PropertyValue>();

            // Each group holds at least one row, so the division by group.Count() never divides by
            // zero. Example: 2, 3 and 5 average to 10 / 3 ≈ 3.33.
            foreach (var group in archives.Where(o => o.DataType.IsNumType()).Select(o => o.ToPropertyValue()).GroupBy(o => o.PropertyId))
            {
                resultValues.Add(PropertyValue.Create(group.Key,
                                    ValueContainer.Create(group.Select(g => g.ValueContainer.GetDouble()).Sum() / group.Count()),
                                    DateTime.UtcNow,
                                    group.Select(g => g.Quality).Min())
                                );
            }
            return resultValues;
        }

        /// <summary>
        /// Per property, the stored record with the smallest numeric value in the period, as the
        /// archiver picks the minimum for a period.
        /// </summary>
        public IEnumerable<PropertyValue> GetMin(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            // The chosen record is returned as stored, with its own timestamps and quality, unlike
            // GetSum and GetAverage, which build a new value.
            return GetNumValues(propertyIds, dateStart, dateEnd).Select(g => g.MinBy(v => v.ValueContainer.GetDouble())).ToList();
        }

        public IEnumerable<PropertyValue> GetMax(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            // Uses the same grouping as GetMin; each group yields its record with the largest
            // numeric value.
            return GetNumValues(propertyIds, dateStart, dateEnd).Select(g => g.MaxBy(v => v.ValueContainer.GetDouble())).ToList();
        }

        /// <summary>
        /// Numeric records of the period, both ends inclusive, grouped by property.
        /// </summary>
        private IEnumerable<IGrouping<Guid, PropertyValue>> GetNumValues(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd)
        {
            // ANY(@Ids) receives the ids as one array parameter instead of text spliced into the
            // SQL. An empty array matches no rows.
            var archives = Connection.Query<ArchiveValue>(@"
                                SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue FROM PropertyValueArch
                                WHERE PropertyId = ANY(@Ids) AND CreationTime>=@DateStart AND CreationTime<=@DateEnd",
                new { Ids = propertyIds, DateStart = dateStart.ToUniversalTime(), DateEnd = dateEnd.ToUniversalTime() }, buffered: true);

            return archives.Where(o => o.DataType.IsNumType()).Select(o => o.ToPropertyValue()).GroupBy(o => o.PropertyId);
        }

        public bool IsOpen()
        {
            // Only Broken and Closed count as not open, so Connecting, Executing and Fetching also
            // report true.
            return (Connection.State != ConnectionState.Broken) && (Connection.State != ConnectionState.Closed);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes and disposes the connection whatever the value of disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Connection.Close();
            Connection.Dispose();
        }

        public IEnumerable<Guid> GetArchivedIDs(IDbTransaction transaction = null)
        {
            // Dapper buffers by default, so all distinct ids are read before the method returns.
            return Connection.Query<Guid>(@"
                                            SELECT DISTINCT(PropertyId) 
                                            FROM  PropertyValueArch
                                            ");
        }

        public int DropArchivesById(IEnumerable<Guid> properties, IDbTransaction transaction = null)
        {
            // A null sequence deletes nothing and returns 0.
            if (properties == null)
                return 0;

            int count = 0;
            int rowCount = int.MaxValue;
            foreach (var p in properties)
            {
                // Reset for each property so the loop runs at least once. Each DELETE removes up
                // to 100000 rows located by ctid, and the loop stops at the first statement that
                // removes none. Example: 250000 rows take statements removing 100000, 100000,
                // 50000 and 0, which adds 250000 to count.
                rowCount = int.MaxValue;
                while (rowCount != 0)
                {
                    rowCount = Connection.Execute(@"DELETE FROM PropertyValueArch WHERE ctid IN (SELECT ctid FROM PropertyValueArch WHERE PropertyId = @pid LIMIT 100000)", new { pid = p });
                    count += rowCount;
                }
            }

            return count;
        }

        public int DropArchivesByPeriod(double periodInDays, double maxArchCount, IDbTransaction transaction = null)
        {
            int count = 0;
            int rowCount = int.MaxValue;
            // A period of zero or less deletes nothing and returns 0. Otherwise the cutoff is the
            // current UTC time minus the period, so 30 removes rows created strictly before 30
            // days ago, in the same batches as DropArchivesById.
            if (periodInDays > 0)
            {
                var date = DateTime.UtcNow.AddDays(-periodInDays);
                while (rowCount != 0)
                {
                    rowCount = Connection.Execute(@"DELETE FROM PropertyValueArch WHERE ctid IN (SELECT ctid FROM PropertyValueArch WHERE CreationTime < @period LIMIT 100000)", new { period = date });
                    count += rowCount;
                }
            }

            return count;
        }

        public void DoShrinkDatabase(IDbTransaction transaction = null)
        {
        }

        public ulong GetArchiveCount(IDbTransaction transaction = null)
        {
            return Connection.ExecuteScalar<ulong>("SELECT COUNT(*) FROM PropertyValueArch");
        }

        /// <summary>
        /// Size of this database in MB.
        /// </summary>
        public ulong GetDataBaseCapacity(IDbTransaction transaction = null)
        {
            // Both operands are integers, so the division truncates; 1.5 MB of data reports 1.
            return Connection.ExecuteScalar<ulong>("SELECT pg_database_size(current_database()) / (1024 * 1024)");
        }

        /// <summary>
        /// Size of the server's write-ahead log in MB (the log is shared by all databases; reading
        /// it needs the pg_monitor role).
        /// </summary>
        public ulong GetLogCapacity(IDbTransaction transaction = null)
        {
            // SUM over an empty listing is NULL, which COALESCE turns into 0. The cast binds
            // before the division, so this is integer division and truncates to whole MB.
            return Connection.ExecuteScalar<ulong>("SELECT COALESCE(SUM(size), 0)::bigint / (1024 * 1024) FROM pg_ls_waldir()");
        }
    }
}
