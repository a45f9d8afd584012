/*
 * Writes a batch of property values to the archive in a single transaction. Values that share a
 * property id and creation time are saved only once. On failure the transaction is rolled back and
 * the error is rethrown wrapped.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using log4net;
using MinoVel.Core.Data;
using MinoVel.Infrastructure.Common;

namespace Minovel.Archiver.Tasks
{
    /// <summary>
    /// задача по сохранению архива
    /// </summary>
    internal class SaveArchiveTask : ArchiveDataBaseTask
    {
        #region ctor

        private readonly IEnumerable<PropertyValue> _values;
        public SaveArchiveTask(IEnumerable<PropertyValue> pv)
        {
            _values = pv;
        }

        #endregion

        protected override void OnExecute(IArchiveRepository repository, ILog log)
        {
            // The raw count, kept to report how many duplicates were skipped.
            var count = _values.Count();

            log.Debug("Сохраняем данные, количество: " + count);
            // An empty batch returns before any transaction is opened.
            if (count == 0) { log.Debug("Данных нет на сохранение выходим"); return; }

            using (var trans = repository.BeginTransaction())
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    // удаляем дубликаты
                    var toSave = _values.Distinct(new ArchiveValueComparer()).ToList();

                    // Distinct keeps the first value of each property id and creation time pair.
                    repository.SaveArchiveValues(toSave, trans);
                    trans.Commit();

                    sw.Stop();

                    // For example, 10 queued values with 8 distinct pairs log 8 saved and 2
                    // skipped.
                    log.DebugFormat("Данные сохранены {0} шт. пропущено {1} за {2} мс.", toSave.Count, count - toSave.Count, sw.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    var sw1 = Stopwatch.StartNew();

                    // Rolls back before rethrowing, so no part of the batch stays written.
                    trans.Rollback();

                    sw1.Stop();

                    log.DebugFormat("Transaction rollback {0} ms", sw1.ElapsedMilliseconds);

                    // The original error is kept as the inner exception.
                    throw new Exception("Ошибка сохранения архивных данных", ex);
                }
            }

            log.Debug("Сохранение окончено");
        }

        /// <summary>
        /// Equality ignores value and quality and compares only the property id and creation time.
        /// </summary>
        private class ArchiveValueComparer : IEqualityComparer<PropertyValue>
        {
            public bool Equals(PropertyValue x, PropertyValue y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;

                return x.PropertyId == y.PropertyId && x.CreationTime == y.CreationTime;
            }

            public int GetHashCode(PropertyValue obj)
            {
                if (ReferenceEquals(obj, null)) return 0;

                var hashPropId = obj.PropertyId.GetHashCode();
                var hashTime = obj.CreationTime.GetHashCode();

                // Equal pairs give equal hashes, which matches Equals.
                return hashPropId ^ hashTime;
            }
        }
    }
}
