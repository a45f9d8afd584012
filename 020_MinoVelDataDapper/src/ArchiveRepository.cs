/*
 * Stores archive values in the PropertyValueArch table on SQL Server and reads, aggregates and
 * purges them. A save drops and recreates a session temp table, bulk-copies the values into it,
 * then moves them into the archive with one INSERT. Reads filter by item id and an inclusive time
 * range, map each row through ArchiveValue.ToPropertyValue, and for sums and averages group the
 * numeric rows per item in memory. Every method uses the one connection passed to the constructor
 * and takes an optional transaction, normally obtained from BeginTransaction; Dispose closes and
 * disposes that connection.
 */
using Dapper;
using log4net;
using MinoVel.Core.Data;
using MinoVel.Data.Dapper.Infrastructure;
using MinoVel.Data.Dapper.Models;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;
using MinoVel.Infrastructure.Value;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;

namespace MinoVel.Data.Dapper
{
    /// <summary>
    /// Динамычный репозиторий для Microsoft SQL сервера  
    /// </summary>
    public sealed class ArchiveRepository : IArchiveRepository, IDisposable
    {
        /// <summary>
        /// Dapper коннекция
        /// </summary>
        public IDbConnection Connection { get; private set; }

        /// <summary>
        /// Логгер
        /// </summary>
        private ILog _logger = LogManager.GetLogger("ArchiveRepository");

        #region ctor

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="connection"></param>
        public ArchiveRepository(IDbConnection connection)
        {
            // The connection is stored as given, with no null check; from here on the repository
            // owns it, since Dispose closes and disposes it.
            Connection = connection;
        }

        #endregion

        /// <summary>
        /// Начало транзакции
        /// </summary>
        /// <returns></returns>
        public IDbTransaction BeginTransaction()
        {
            // Needs an open connection; the returned transaction is what callers pass as the
            // optional argument to the other methods so that their statements run inside it.
            return Connection.BeginTransaction();
        }

        /// <summary>
        /// Сохранить значения архивных данных
        /// </summary>
        /// <param name="values"></param>
        /// <param name="transaction"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public void SaveArchiveValues(IEnumerable<PropertyValue> values, IDbTransaction transaction = null)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));

            // The values are wrapped in the reader that WriteToServer consumes below.
            var reader = new PropertyValueReader(values);

            try
            {
                // удаление временной табицы, если она есть
                var delOldWatch = Stopwatch.StartNew();
                // A # table lives as long as the session, so on a reused connection a table left
                // by an earlier save still exists; without this drop the CREATE below would fail
                // because the table already exists.
                Connection.Execute(
                    @"IF OBJECT_ID('tempdb..#templValueTable', 'U') IS NOT NULL 
                        DROP TABLE #templValueTable",
                    null,
                    transaction);

                // With no column mappings SqlBulkCopy maps by ordinal, and the INSERT below uses
                // SELECT *, so this column order must match both the reader's fields and
                // PropertyValueArch.
                Connection.Execute(
                    @"CREATE TABLE #templValueTable(
	                    [PropertyId] [uniqueidentifier] NOT NULL,
	                    [CreationTime] [datetime2](7) NOT NULL,
	                    [Quality] [int] NULL,
	                    [UpdateTime] [datetime2](7) NOT NULL,
                        [UserId] UNIQUEIDENTIFIER NULL,
                        [DataType] INT NOT NULL,
                        [DataValue] VARBINARY(MAX) NULL
                    )",
                    null,
                    transaction);
                delOldWatch.Stop();
                _logger.DebugFormat("Удаление и создание временной таблицы, за {0} мс", delOldWatch.ElapsedMilliseconds);

                var bulkCopyWatch = Stopwatch.StartNew();

                // The casts mean only a SqlConnection (and a SqlTransaction) work here; any other
                // type throws InvalidCastException. The transaction is handed to the copy so it
                // runs inside the same transaction as the statements around it.
                var sqlCopy = transaction == null
                    ? new SqlBulkCopy((SqlConnection)Connection, SqlBulkCopyOptions.TableLock, null)
                    : new SqlBulkCopy((SqlConnection)Connection, SqlBulkCopyOptions.TableLock, (SqlTransaction)transaction);

                using (sqlCopy)
                {
                    sqlCopy.DestinationTableName = "#templValueTable";
                    // Timeout is in seconds, so the copy may run up to 5 minutes.
                    sqlCopy.BulkCopyTimeout = 300;
                    // Example: 1200 values give batches of 1200; 20000 give four batches of 5000.
                    // This enumerates values a second time, apart from the reader.
                    sqlCopy.BatchSize = Math.Min(values.Count(), 5000);
                    sqlCopy.WriteToServer(reader);
                }
                bulkCopyWatch.Stop();
                _logger.DebugFormat("BulkCopy во временную таблицу выполнился за {0} мс.", bulkCopyWatch.ElapsedMilliseconds);

                // копирование из временной таблицы в основную
                var transferWatch = Stopwatch.StartNew();
                // Positional copy of every temp row into the archive under a table lock, with the
                // same 300 second timeout; the temp table is left in place and removed by the next
                // save's drop.
                Connection.Execute(
                    @" INSERT INTO PropertyValueArch WITH(TABLOCK)
                        SELECT * FROM #templValueTable",
                    null,
                    transaction,
                    300
                );
                transferWatch.Stop();
                _logger.DebugFormat("Копирование из временной таблицы в основную выполнилось за {0} мс", transferWatch.ElapsedMilliseconds);
            }
            catch
            {
                // On any failure the reader is closed before the original exception is rethrown
                // with its stack intact.
                reader.Close();
                throw;
            }
        }

        /// <summary>
        /// Получить скользящую архивную историю по списку идентификаторов по указанному периоду дат.
        /// </summary>
        /// <param name="propertyIds">Свойства.</param>
        /// <param name="dateStart">Дата начала, включительно.</param>
        /// <param name="dateEnd">Дата окончания, включительно.</param>
        /// <param name="transaction">Транзакция.</param>
        /// <returns>Данные.</returns>
        public IEnumerable<PropertyValue> GetData(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            // A null or empty id array returns an empty list without touching the database.
            if (propertyIds == null || !propertyIds.Any())
                return new List<PropertyValue>();

            // Both ends of the range are inclusive; the ids are written into the SQL text as
            // quoted GUID strings, while the dates go as parameters.
            var query = $@"
                                SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue FROM PropertyValueArch
                                WHERE PropertyId in ({string.Join(", ", propertyIds.Select(g => $"'{g.ToString()}'"))}) AND CreationTime>=@DateStart AND CreationTime<=@DateEnd";

            // Dates of Unspecified kind are treated as local by ToUniversalTime; e.g. 10:00 local
            // at UTC+3 is queried as 07:00. The rows are fetched now, but the Select mapping runs
            // only when the caller enumerates.
            return Connection.Query<ArchiveValue>(query,
                new
                {
                    DateStart = dateStart.ToUniversalTime(),
                    DateEnd = dateEnd.ToUniversalTime()
                },
                transaction
            ).Select(o => o.ToPropertyValue());
        }

        /// <summary>
        /// Получить интегральное значение по списку идентификаторов по указанному периоду дат.
        /// </summary>
        /// <param name="propertyIds">Свойства.</param>
        /// <param name="dateStart">Дата начала, включительно.</param>
        /// <param name="dateEnd">Дата окончания, включительно.</param>
        /// <param name="transaction">Транзакция.</param>
        /// <returns>Данные.</returns>
        /// <exception cref="UndeterminedMethodOutputDataType">Некорректный тип параметра</exception>
        public IEnumerable<PropertyValue> GetSum(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            // Unlike GetData, a null id array throws here; an empty one returns no values.
            if (!propertyIds.Any())
                return new List<PropertyValue>();

            var query = $@"
                                SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue FROM PropertyValueArch
                                WHERE PropertyId in ({string.Join(", ", propertyIds.Select(g => $"'{g.ToString()}'"))}) AND CreationTime>=@DateStart AND CreationTime<=@DateEnd";

            var values = Connection.Query<ArchiveValue>(query,
                new
                {
                    DateStart = dateStart.ToUniversalTime(),
                    DateEnd = dateEnd.ToUniversalTime()
                },
                transaction
            );

            var list = new List<PropertyValue>();

            // Only rows whose DataType passes TypeHelper.IsNumType are counted, so an item with no
            // numeric rows in the range is absent from the result.
            foreach (var group in values.Where(o => TypeHelper.IsNumType(o.DataType))
                                        .Select(o => o.ToPropertyValue())
                                        .GroupBy(o => o.PropertyId))
            {
                // One value per item: the sum of its doubles, stamped with the current UTC time,
                // and the lowest quality of the group. Example: values 2, 3 and 5 give 10.
                list.Add(PropertyValue.Create(group.Key, ValueContainer.Create(group.Select(g => g.ValueContainer.GetDouble()).Sum(), false),
                    DateTime.UtcNow, group.Select(g => g.Quality).Min()));
            }

            return list;
        }

        /// <summary>
        /// Получить значения за период  
        /// </summary>
        /// <param name="propertyIds">Свойства.</param>
        /// <param name="dateStart">Дата начала, включительно.</param>
        /// <param name="dateEnd">Дата окончания, включительно.</param>
        /// <param name="position">последние или первые</param>
        /// <param name="transaction">Транзакция.</param>
        /// <returns>Данные.</returns>
        /// <exception cref="UndeterminedMethodOutputDataType">Некорректный тип параметра</exception>
        public IEnumerable<PropertyValue> GetOneForPeriod(Guid[] propertyIds, DateTime? dateStart, 
            DateTime? dateEnd, ERecordPosition position, IDbTransaction transaction = null)
        {
            if (propertyIds == null || !propertyIds.Any())
                return new List<PropertyValue>();

            string period = "";

            // Each bound is optional; with both set the filter reads " AND CreationTime >=
            // @DateStart AND CreationTime <= @DateEnd", and with neither the whole history of each
            // item is searched.
            if (dateStart != null)
            {
                period = period + " AND CreationTime >= @DateStart";
            }

            if (dateEnd != null)
            {
                period = period + " AND CreationTime <= @DateEnd";
            }

            // The first or latest row of each item is taken whole; an empty id list never
            // reaches here.
            var id = $@"
SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue
  FROM (SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue,
    ROW_NUMBER() OVER (PARTITION BY PropertyId ORDER BY CreationTime {(position == ERecordPosition.Last ? "DESC" : "ASC")}) AS RowNum
    FROM PropertyValueArch
    WHERE PropertyId IN ({string.Join(", ", propertyIds.Select(g => string.Format("'{0}'", g)))}){period}) AS Ranked
  WHERE RowNum = 1";

            // Dates are converted to UTC as in the other queries, and the DateTime.Now
            // fallback is never used because the condition is omitted.
            return Connection.Query<ArchiveValue>(id, new
            {
                DateStart = (dateStart ?? DateTime.Now).ToUniversalTime(),
                DateEnd = (dateEnd ?? DateTime.Now).ToUniversalTime()
            }, transaction).Select(o => o.ToPropertyValue()).ToList();
        }

        /// <summary>
        /// Получить архив со средним значением
        /// </summary>
        /// <param name="propertyIds">id свойства</param>
        /// <param name="dateStart">включительно</param>
        /// <param name="dateEnd">включительно</param>
        /// <param name="transaction">Транзакция.</param>
        /// <returns></returns>
        /// <exception cref="UndeterminedMethodOutputDataType">Некорректный тип параметра</exception>
        public IEnumerable<PropertyValue> GetAverage(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            // Any() throws ArgumentNullException for a null array, so only an empty array gets the
            // empty result.
            if (!propertyIds.Any())
                return new List<PropertyValue>();
            var query = $@"
                                SELECT PropertyId, CreationTime, Quality, UpdateTime, UserId, DataType, DataValue FROM PropertyValueArch
                                WHERE PropertyId in ({string.Join(", ", propertyIds.Select(g => $"'{g.ToString()}'"))}) AND CreationTime>=@DateStart AND CreationTime<=@DateEnd";

            var values = Connection.Query<ArchiveValue>(query,
                new
                {
                    DateStart = dateStart.ToUniversalTime(),
                    DateEnd = dateEnd.ToUniversalTime()
                },
                transaction
            );

            var list = new List<PropertyValue>();

            foreach (var group in values.Where(o => TypeHelper.IsNumType(o.DataType))
                                        .Select(o => o.ToPropertyValue())
                                        .GroupBy(o => o.PropertyId))
            {
                // The mean is sum divided by row count per item; example: 2, 3 and 5 give 10 / 3 ≈
                // 3.33. Quality and timestamp are chosen as in GetSum.
                list.Add(PropertyValue.Create(group.Key, ValueContainer.Create(group.Select(g => g.ValueContainer.GetDouble()).Sum()/group.Count(), false),
                    DateTime.UtcNow, group.Select(g => g.Quality).Min()));
            }

            return list;
        }

        /// <summary>
        /// Получить архив с минимальным значением
        /// </summary>
        /// <param name="propertyIds">id свойства</param>
        /// <param name="dateStart">включительно</param>
        /// <param name="dateEnd">включительно</param>
        /// <param name="transaction">Транзакция.</param>
        /// <returns></returns>
        /// <exception cref="UndeterminedMethodOutputDataType">Некорректный тип параметра</exception>
        public IEnumerable<PropertyValue> GetMin(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            return new List<PropertyValue>();
        }

        /// <summary>
        /// Получить архив с максимальным значением
        /// </summary>
        /// <param name="propertyIds">id свойства</param>
        /// <param name="dateStart">включительно</param>
        /// <param name="dateEnd">включительно</param>
        /// <param name="transaction">Транзакция.</param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public IEnumerable<PropertyValue> GetMax(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null)
        {
            throw new NotSupportedException();
        }

        public bool IsOpen()
        {
            // True for Open, Connecting, Executing and Fetching states; false only for Closed or
            // Broken.
            return (Connection.State != ConnectionState.Broken) && (Connection.State != ConnectionState.Closed);
        }

        public void Dispose()
        {
            // Closes and then disposes the connection received in the constructor, so a caller
            // must not keep using it afterwards.
            Connection.Close();
            Connection.Dispose();
        }

        /// <summary>
        /// Получить список всех уникальных идентификаторов для существующего архива
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Guid> GetArchivedIDs(IDbTransaction transaction = null)
        {
            // Returns one Guid per distinct item that has at least one archived row.
            return Connection.Query<Guid>(
                @"
SELECT DISTINCT(PropertyId) 
FROM  PropertyValueArch", null, transaction);
        }

        ///<inheritdoc cref="IArchiveRepository"/>
        public int DropArchivesById(IEnumerable<Guid> properties, IDbTransaction transaction = null)
        {
            // A null sequence deletes nothing and reports 0.
            if (properties == null)
                return 0;

            int deleted = 0;

            int deletionCount = int.MaxValue;

            // A repeated id is harmless: its second pass deletes 0 rows and adds nothing to the
            // total.
            foreach (var id in properties)
            {
                // The previous id's loop ended with the count at 0, so without this reset the
                // while loop would be skipped for every id after the first.
                deletionCount = int.MaxValue;
                while (deletionCount != 0)
                {
                    // Deletes in chunks of at most 100000 rows until a statement affects none.
                    // Example: 250000 rows take four statements deleting 100000, 100000, 50000 and
                    // 0, so 250000 is added to the total.
                    deletionCount = Connection.Execute("DELETE TOP(100000) FROM PropertyValueArch WHERE PropertyId = @pid", new { pid = id }, transaction);
                    deleted += deletionCount;
                }
            }

            return deleted;
        }

        ///<inheritdoc cref="IArchiveRepository"/>
        public int DropArchivesByPeriod(double periodInDays, double maxArchCount, IDbTransaction transaction = null)
        {
            int deleted = 0;

            int deletionCount = int.MaxValue;

            // A period of zero or less deletes nothing and returns 0.
            if(periodInDays > 0)
            {
                // The cutoff is UTC now minus the period, and fractional days count; e.g. 0.5
                // removes rows older than 12 hours. Rows exactly at the cutoff are kept because
                // the comparison is strict.
                DateTime periodToDelete = DateTime.UtcNow.AddDays(-periodInDays);
                while (deletionCount != 0)
                {
                    // Same chunked loop as DropArchivesById, repeated until no row older than the
                    // cutoff remains.
                    deletionCount = Connection.Execute("DELETE TOP(100000) FROM PropertyValueArch WHERE CreationTime < @period", new { period = periodToDelete }, transaction);
                    deleted += deletionCount;
                }
            }

            return deleted;
        }

        ///<inheritdoc cref="IArchiveRepository"/>
        public void DoShrinkDatabase(IDbTransaction transaction = null)
        {
            return;
        }

        public ulong GetArchiveCount(IDbTransaction transaction = null)
        {
            return 0;
        }

        public ulong GetDataBaseCapacity(IDbTransaction transaction = null)
        {
            // sys.master_files reports size in 8 KB pages, so pages * 8 / 1024 gives megabytes,
            // e.g. 12800 data pages give 100 MB; only ROWS files of the current database are
            // summed. With no row returned, FirstOrDefault yields 0.
            return Connection.Query<ulong>(@"SELECT CAST(SUM(CASE WHEN type_desc = 'ROWS' THEN size END) * 8. / 1024 AS DECIMAL(8,2))
                                FROM sys.master_files WITH(NOWAIT)
                                WHERE database_id = DB_ID()
                                GROUP BY database_id", null, transaction).FirstOrDefault();
        }

        public ulong GetLogCapacity(IDbTransaction transaction = null)
        {
            // Same calculation as GetDataBaseCapacity, but summed over the LOG files of the
            // current database.
            return Connection.Query<ulong>(@"SELECT CAST(SUM(CASE WHEN type_desc = 'LOG' THEN size END) * 8. / 1024 AS DECIMAL(8,2))
                                FROM sys.master_files WITH(NOWAIT)
                                WHERE database_id = DB_ID()
                                GROUP BY database_id", null, transaction).FirstOrDefault();
        }
    }
}
