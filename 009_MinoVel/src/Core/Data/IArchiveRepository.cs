/*
 * Declares storage of archived property values: saving them, reading raw rows or sum, average, min
 * and max aggregates over a time range, picking one record per period, and housekeeping such as
 * dropping archives and reporting sizes. Every method except BeginTransaction and IsOpen takes an
 * optional IDbTransaction. Passing the transaction returned by BeginTransaction lets several calls
 * share it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Data
{
    /// <summary>
    /// Chooses whether GetOneForPeriod returns the first or the last record.
    /// </summary>
    public enum ERecordPosition
    {
        First,
        Last
    }

    public interface IArchiveRepository: IDisposable
    {
        IDbTransaction BeginTransaction();

        void SaveArchiveValues(IEnumerable<PropertyValue> values, IDbTransaction transaction = null);

        IEnumerable<PropertyValue> GetData(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null);

        IEnumerable<PropertyValue> GetSum(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null);
        
        /// <summary>
        /// Both bounds are nullable here, unlike in the other range queries.
        /// </summary>
        IEnumerable<PropertyValue> GetOneForPeriod(Guid[] propertyIds, DateTime? dateStart, DateTime? dateEnd, ERecordPosition position, IDbTransaction transaction = null);
    
        IEnumerable<PropertyValue> GetAverage(Guid[] propertyIds, DateTime dateStart, DateTime dateEnd, IDbTransaction transaction = null);

        IEnumerable<Guid> GetArchivedIDs(IDbTransaction transaction = null);

        int DropArchivesById(IEnumerable<Guid> propertyIDs, IDbTransaction transaction = null);

        /// <summary>
        /// Takes a period in days and a maximum archive count, both as double, and returns an int.
        /// </summary>
        int DropArchivesByPeriod(double periodInDays, double maxArchCount, IDbTransaction transaction = null);

        void DoShrinkDatabase(IDbTransaction transaction = null);

        /// <summary>
        /// Counts and capacities are reported as unsigned 64-bit values.
        /// </summary>
        ulong GetArchiveCount(IDbTransaction transaction = null);
        ulong GetDataBaseCapacity(IDbTransaction transaction = null);
        ulong GetLogCapacity(IDbTransaction transaction = null);

        IEnumerable<PropertyValue> GetMin(Guid[] propertyIds, DateTime start, DateTime end, IDbTransaction transaction = null);
        IEnumerable<PropertyValue> GetMax(Guid[] propertyIds, DateTime start, DateTime end, IDbTransaction transaction = null);
        /// <summary>
        /// The same open-state check appears on the event log and tree repositories.
        /// </summary>
        bool IsOpen();
    }
}
