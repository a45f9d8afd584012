/*
 * Answers one archive data request. OnExecute sorts the requested items by archive type into three
 * id sets and runs three repository queries inside one transaction: values over the whole range,
 * the first value from the start, and the last value up to the end. ProccessData then groups the
 * request items by archive type and discretisation, and cuts the range into slices with GetDates.
 * For each slice, MergeData combines repository values with values held in context.PropQueue and
 * reduces them by type. The result, or the exception that stopped it, is handed back through
 * _args.SetResponse or _args.SetException.
 */
namespace Minovel.Archiver.Tasks {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using MinoVel.Infrastructure;
    using MinoVel.Infrastructure.Common;
    using MinoVel.Infrastructure.Value;
    using Beldeno.Tools;
    using MinoVel.Core.Bus.Data;
    using MinoVel.Core.Common;
    using MinoVel.Core.Data;
    using MinoVel.Entities;
    using log4net;
    using IArchiveRepository = MinoVel.Core.Data.IArchiveRepository;

    internal class DataRequestTask : ArchiveDataBaseTask {
        /// <summary>
        /// The private constructor means instances can only come from Create, which fills both
        /// fields that OnExecute reads.
        /// </summary>
        private DataRequestTask() { }
        private ArchiveRequestedArgs _args;
        private Context _context;

        /// <summary>
        /// Stores the arguments and context as given, without validating them; a null here only
        /// fails later, inside OnExecute.
        /// </summary>
        public static DataRequestTask Create(ArchiveRequestedArgs e, Context context) {
            return new DataRequestTask { _context = context, _args = e };
        }

        protected override void OnExecute(IArchiveRepository repository, ILog log) {
            log.Debug("Задача запроса архивных данных стартовала");

            Stopwatch execWatch = Stopwatch.StartNew();
            // Every type except FirstForPeriod and LastForPeriod reads from the range query, so
            // aggregate types and Archive share one GetData call; duplicate ids are kept.
            var propertyIds = _args.RequestItems.Where(i => i.ArchType != EPropArchType.LastForPeriod && i.ArchType != EPropArchType.FirstForPeriod).Select(i => i.PropertyId).ToArray();
            var lastPropertyIds = _args.RequestItems.Where(i => i.ArchType == EPropArchType.LastForPeriod).Select(i => i.PropertyId).ToArray();
            var firstPropertyIds = _args.RequestItems.Where(i => i.ArchType == EPropArchType.FirstForPeriod).Select(i => i.PropertyId)
                .ToArray();

            // When nothing is requested, an empty response is set and no transaction is opened.
            if (!propertyIds.Any() && !lastPropertyIds.Any() && !firstPropertyIds.Any()) {
                log.Debug("Нет данных для запроса");
                execWatch.Stop();
                _args.SetResponse(new PropertyValue[0]);
                return;
            }
            IEnumerable<PropertyValue> data, firstData, lastData;
            Stopwatch queryWatch = Stopwatch.StartNew();
            // All three queries share one transaction, and it is committed only after all three
            // succeed. On failure, the exception is first recorded on _args, so the requester gets
            // it, and only then is the transaction rolled back and the exception thrown again.
            using (var transaction = (repository).BeginTransaction()) {
                try {
                    log.Debug("Запрос данных из архивной базы");
                    data = repository.GetData(propertyIds, _args.DateStart, _args.DateEnd, transaction);
                    // The first-value query is bounded only by DateStart and the last-value query
                    // only by DateEnd; the other bound is passed as null.
                    firstData = repository.GetOneForPeriod(firstPropertyIds, _args.DateStart, null, ERecordPosition.First, transaction);
                    lastData = repository.GetOneForPeriod(lastPropertyIds, null, _args.DateEnd, ERecordPosition.Last, transaction);
                    transaction.Commit();
                    queryWatch.Stop();
                    log.DebugFormat("Данные запрошены за {0} мс.", queryWatch.ElapsedMilliseconds);
                }
                catch (Exception ex) {
                    execWatch.Stop();
                    queryWatch.Stop();
                    _args.SetException(ex);
                    transaction.Rollback();
                    throw ex;
                }
            }
            // Merging runs after the transaction is closed. A failure here is still reported
            // through _args before it is rethrown.
            try {
                _args.SetResponse(ProccessData(data, firstData, lastData, _args, _context));
            }
            catch (Exception ex) {
                execWatch.Stop();
                _args.SetException(ex);
                throw;
            }
            execWatch.Stop();
            log.DebugFormat("Задача запроса архивных данных выполнена за {0} мс.",
                execWatch.ElapsedMilliseconds);
        }

        private static IEnumerable<PropertyValue> ProccessData(IEnumerable<PropertyValue> otherData, IEnumerable<PropertyValue> firstData, IEnumerable<PropertyValue> lastData, ArchiveRequestedArgs args, Context context) {
            var resultPropValues = new List<PropertyValue>();
            // Items that share archive type, discrete type and period form one group and are
            // merged together. Results are appended group by group, slice by slice.
            var g = args.RequestItems.GroupBy(r => new {r.ArchType, r.DiscreteType, r.DiscretePeriod});
            foreach (var group in g) {
                var propertyIds = group.Select(r => r.PropertyId).ToArray();
                IEnumerable<Tuple<DateTime, DateTime>> dates;
                // Only aggregating types with a discrete type other than None and a positive
                // period are sliced. Archive, Current, FirstForPeriod and LastForPeriod always get
                // a single slice covering the whole requested range.
                if (group.Key.DiscreteType != EDiscreteType.None && group.Key.DiscretePeriod > 0 && group.Key.ArchType != EPropArchType.Archive &&
                    group.Key.ArchType != EPropArchType.Current && group.Key.ArchType != EPropArchType.LastForPeriod && group.Key.ArchType != EPropArchType.FirstForPeriod) {
                    dates = GetDates(group.Key.DiscreteType, group.Key.DiscretePeriod, args.DateStart, args.DateEnd);
                }
                else {
                    dates = new[] { new Tuple<DateTime, DateTime>(args.DateStart, args.DateEnd) };
                }
                foreach (var date in dates) {
                    // Cancellation is checked before each slice and leaves only the current
                    // group's loop. Each later group stops at its first slice, so whatever was
                    // merged before cancellation is still returned.
                    if (args.Canceled) break;
                    resultPropValues.AddRange(MergeData(propertyIds, group.Key.ArchType, date.Item1, date.Item2, otherData, firstData, lastData, context));
                }
            }
            return resultPropValues;
        }

        /// <summary>
        /// Adds up the numeric values and divides the total by divider. A value GetDoubleSafe
        /// cannot read turns the quality to WaitingForInitialData. NaN and infinities are skipped
        /// silently. Both kinds still count in a divider the caller derives from the element count:
        /// 2, NaN and 4 with divider 3 give 6 / 3 = 2 with GOOD quality.
        /// </summary>
        private static PropertyValue SumValues(IEnumerable<PropertyValue> values, Guid propertyId, DateTime creationDate, int divider = 1) {
            bool isGood = true;

            double sum = 0;
            foreach (var value in values) {
                var avalue = value.ValueContainer.GetDoubleSafe();

                if (avalue == null) {
                    isGood = false;
                    continue;
                }

                if (double.IsNaN((double)avalue) || double.IsNegativeInfinity((double)avalue) || double.IsPositiveInfinity((double)avalue)) {
                    continue;
                }

                sum += (double)avalue;
            }
            // The result is stamped with creationDate, which callers pass as the slice end, not
            // with any source value's time.
            return PropertyValue.Create(propertyId, ValueContainer.Create(sum / divider), creationDate, isGood ? Quality.GOOD : Quality.WaitingForInitialData);
        }

        /// <summary>
        /// Splits [dateStart, dateEnd] into contiguous slices of discretePeriod units, clipping the
        /// last one to dateEnd. For example, Hour with period 1.5 over 00:00–04:00 gives
        /// 00:00–01:30, 01:30–03:00 and 03:00–04:00.
        /// </summary>
        private static IEnumerable<Tuple<DateTime, DateTime>> GetDates(EDiscreteType discreteType, double discretePeriod, DateTime dateStart, DateTime dateEnd) {
            if (dateStart > dateEnd) throw new ArgumentException("Начальная дата больше конечной");
            if (discretePeriod <= 0) return new[] { new Tuple<DateTime, DateTime>(dateStart, dateEnd) };
            // A Day discretisation inside a single calendar date is not split at all.
            if (discreteType == EDiscreteType.Day && dateStart.Date == dateEnd.Date) return new[] { new Tuple<DateTime, DateTime>(dateStart, dateEnd) };
            var result = new List<Tuple<DateTime, DateTime>>();
            var end = dateStart;
            // Seconds per unit; any other discrete type treats the period as plain seconds.
            int multipltier;
            switch (discreteType) {
                case EDiscreteType.Day:
                    multipltier = 24 * 60 * 60;
                    break;
                case EDiscreteType.Hour:
                    multipltier = 60 * 60;
                    break;
                case EDiscreteType.Minute:
                    multipltier = 60;
                    break;
                default:
                    multipltier = 1;
                    break;
            }
            // When dateStart equals dateEnd and the Day shortcut above does not apply, this loop
            // never runs and the list comes back empty, so that group contributes nothing.
            while (end < dateEnd) {
                var newEnd = end.AddSeconds(discretePeriod * multipltier);
                if (newEnd > dateEnd) newEnd = dateEnd;
                result.Add(new Tuple<DateTime, DateTime>(end, newEnd));
                end = newEnd;
            }
            return result;
        }

        /// <summary>
        /// Dispatches on archive type. A type with no branch here, such as Current, yields an empty
        /// array rather than null.
        /// </summary>
        private static IEnumerable<PropertyValue> MergeData(IEnumerable<Guid> propertyIds, EPropArchType archType, DateTime start, DateTime end,
            IEnumerable<PropertyValue> otherData, IEnumerable<PropertyValue> firstData, IEnumerable<PropertyValue> lastData, Context context) {
            IEnumerable<PropertyValue> result = null;
            if (archType == EPropArchType.Archive) {
                result = MergeArchiveData(propertyIds, start, end, otherData, context);
            }
            else if (archType == EPropArchType.AvgForPeriod) {
                result = MergeAvgForPeriod(propertyIds, start, end, otherData, context);
            }
            else if (archType == EPropArchType.SumForPeriod) {
                result = MergeSumForPeriod(propertyIds, start, end, otherData, context);
            }
            else if (archType == EPropArchType.CurrentForPeriod) {
                result = MergeCurrentForPeriod(propertyIds, start, end, otherData, context);
            }
            else if (archType == EPropArchType.LastForPeriod) {
                result = MergeLastForPeriod(propertyIds, end, lastData, context);
            }
            else if (archType == EPropArchType.FirstForPeriod) {
                result = MergeFirstForPeriod(propertyIds, start, firstData, context);
            }
            else if (archType == EPropArchType.Max) {
                result = MergeMaxForPeriod(propertyIds, start, end, otherData, context);
            }
            else if (archType == EPropArchType.Min) {
                result = MergeMinForPeriod(propertyIds, start, end, otherData, context);
            }
            else if (archType == EPropArchType.MinMax) {
                // Max entries are added before Min entries. Grouping by property and timestamp,
                // then taking the first after a stable sort, keeps the max entry when both picks
                // are the same sample, so a property gets one or two values.
                var mi = new List<PropertyValue>();
                mi.AddRange(MergeMaxForPeriod(propertyIds, start, end, otherData, context));
                mi.AddRange(MergeMinForPeriod(propertyIds, start, end, otherData, context));

                result = mi.GroupBy(v => new { v.PropertyId, v.CreationTime }).Select(v => v.OrderBy(v1 => v1.CreationTime).FirstOrDefault()).ToList();
            }
            return result ?? new PropertyValue[0];
        }


        /// <summary>
        /// Returns the raw samples from both sources within the inclusive slice, ordered by
        /// property in the order each was first seen. Queue values come before repository values,
        /// and the same sample present in both is not removed.
        /// </summary>
        private static IEnumerable<PropertyValue> MergeArchiveData(IEnumerable<Guid> propertyIds, DateTime start, DateTime end, IEnumerable<PropertyValue> data, Context context) {
            var result = new List<PropertyValue>();
            var dataToAgregate = new List<PropertyValue>();
            dataToAgregate.AddRange(context.PropQueue.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            dataToAgregate.AddRange(data.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            foreach (var group in dataToAgregate.GroupBy(v => v.PropertyId)) {
                result.AddRange(group.ToArray());
            }
            return result;
        }

        /// <summary>
        /// The average divides by the number of gathered samples, unreadable ones included. Because
        /// both slice bounds are inclusive, a sample lying exactly on a boundary is counted in both
        /// adjacent slices.
        /// </summary>
        private static IEnumerable<PropertyValue> MergeAvgForPeriod(IEnumerable<Guid> propertyIds, DateTime start, DateTime end, IEnumerable<PropertyValue> data, Context context) {
            var result = new List<PropertyValue>();
            var dataToAgregate = new List<PropertyValue>();
            dataToAgregate.AddRange(context.PropQueue.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            dataToAgregate.AddRange(data.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            foreach (var group in dataToAgregate.GroupBy(v => v.PropertyId)) {
                var g = group.ToArray();
                result.Add(SumValues(g, group.Key, end, g.Length));
            }
            return result;
        }

        /// <summary>
        /// Same gathering as the average, but the repository values come first and the default
        /// divider of 1 returns the plain sum.
        /// </summary>
        private static IEnumerable<PropertyValue> MergeSumForPeriod(IEnumerable<Guid> propertyIds, DateTime start, DateTime end, IEnumerable<PropertyValue> data, Context context) {
            var result = new List<PropertyValue>();

            var toAgregateValues = new List<PropertyValue>();
            toAgregateValues.AddRange(data.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            toAgregateValues.AddRange(context.PropQueue.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            foreach (var group in toAgregateValues.GroupBy(v => v.PropertyId)) {
                result.Add(SumValues(group, group.Key, end));
            }
            return result;
        }

        /// <summary>
        /// The repository result is keyed by property without filtering by id or date, so a
        /// duplicate PropertyId in it makes ToDictionary throw. Queue values count only up to end
        /// and have no lower bound.
        /// </summary>
        private static IEnumerable<PropertyValue> MergeLastForPeriod(IEnumerable<Guid> propertyIds, DateTime end, IEnumerable<PropertyValue> data, Context context) {
            var result = new List<PropertyValue>();
            var dataDict = data.ToDictionary(g => g.PropertyId, g => g);
            var queue = context.PropQueue.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime <= end).GroupBy(p => p.PropertyId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.CreationTime).FirstOrDefault());
            foreach (var propertyId in propertyIds) {
                var dataValue = dataDict.GetValueOrDefault(propertyId);
                var queueValue = queue.GetValueOrDefault(propertyId);
                // The later of the two candidates wins; on equal times the queue value is taken. A
                // property with neither candidate is left out of the result.
                if (dataValue != null || queueValue != null) result.Add(dataValue == null ? queueValue : (queueValue == null ? dataValue : (dataValue.CreationTime > queueValue.CreationTime ? dataValue : queueValue)));
            }
            return result;
        }

        /// <summary>
        /// This mirrors MergeLastForPeriod. Queue values count from start onward with no upper
        /// bound, the earlier candidate wins, and ties go to the queue value.
        /// </summary>
        private static IEnumerable<PropertyValue> MergeFirstForPeriod(IEnumerable<Guid> propertyIds, DateTime start, IEnumerable<PropertyValue> data, Context context) {
            var result = new List<PropertyValue>();
            var dataDict = data.ToDictionary(g => g.PropertyId, g => g);
            var queue = context.PropQueue.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start).GroupBy(p => p.PropertyId)
                .ToDictionary(g => g.Key, g => g.OrderBy(p => p.CreationTime).FirstOrDefault());

            foreach (var propertyId in propertyIds) {
                var dataValue = dataDict.GetValueOrDefault(propertyId);
                var queueValue = queue.GetValueOrDefault(propertyId);
                if (dataValue != null || queueValue != null) result.Add(dataValue == null ? queueValue : (queueValue == null ? dataValue : (dataValue.CreationTime < queueValue.CreationTime ? dataValue : queueValue)));
            }
            return result;
        }

        /// <summary>
        /// Both sources are narrowed to the slice, and the newest sample of each is kept. The newer
        /// of the two is returned, with ties going to the queue.
        /// </summary>
        private static IEnumerable<PropertyValue> MergeCurrentForPeriod(IEnumerable<Guid> propertyIds, DateTime start, DateTime end, IEnumerable<PropertyValue> data,
            Context context) {
            var result = new List<PropertyValue>();
            var dataDict = data.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end).GroupBy(p => p.PropertyId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.CreationTime).FirstOrDefault());
            var queue = context.PropQueue.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end).GroupBy(p => p.PropertyId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.CreationTime).FirstOrDefault());
            foreach (var propertyId in propertyIds) {
                var dataValue = dataDict.GetValueOrDefault(propertyId);
                var queueValue = queue.GetValueOrDefault(propertyId);
                if (dataValue != null || queueValue != null) result.Add(dataValue == null ? queueValue : (queueValue == null ? dataValue : (dataValue.CreationTime > queueValue.CreationTime ? dataValue : queueValue)));
            }
            return result;
        }

        /// <summary>
        /// Chooses, per property, the sample with the smallest value read by GetDoubleSafe. The
        /// chosen sample keeps its own timestamp, and null picks are dropped.
        /// </summary>
        private static IEnumerable<PropertyValue> MergeMinForPeriod(IEnumerable<Guid> propertyIds, DateTime start, DateTime end, IEnumerable<PropertyValue> data,
            Context context) {
            var toAgregateValues = new List<PropertyValue>();
            toAgregateValues.AddRange(data.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            toAgregateValues.AddRange(context.PropQueue.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            return toAgregateValues.GroupBy(v => v.PropertyId).Select(gr => gr.MinBy(g => g.ValueContainer.GetDoubleSafe())).WhereNotNull().ToList();
        }

        /// <summary>
        /// Sorting by a nullable double in descending order puts unreadable values last, so the
        /// highest readable value is picked. Among equal maxima the stable sort keeps the
        /// repository sample, because repository values were added before queue values.
        /// </summary>
        private static IEnumerable<PropertyValue> MergeMaxForPeriod(IEnumerable<Guid> propertyIds, DateTime start, DateTime end, IEnumerable<PropertyValue> data,
            Context context) {
            var toAgregateValues = new List<PropertyValue>();
            toAgregateValues.AddRange(data.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            toAgregateValues.AddRange(context.PropQueue.Where(p => propertyIds.Contains(p.PropertyId) && p.CreationTime >= start && p.CreationTime <= end));
            return toAgregateValues.GroupBy(v => v.PropertyId).Select(gr => gr.OrderByDescending(g => g.ValueContainer.GetDoubleSafe()).FirstOrDefault()).WhereNotNull().ToList();
        }
    }
}
