/*
 * Saves a batch of PropertyValue objects through the tree repository inside one transaction. Only
 * Create and CreateForTree build instances, and each returns null when it finds nothing to save.
 * OnExecute drops values whose times are outside the SQL datetime range, saves and commits the
 * rest, then logs how many were saved and how many were skipped.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;
using log4net;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Data;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;


using Beldeno.Tools;

namespace MinoVel.ObjectTree.Tasks {
    /// <summary>
    /// Задача на сохранение значений свойств
    /// </summary>
    internal class SaveValuesTask : ObjectDataBaseTask
    {
        private List<PropertyValue> _values;

        /// <summary>
        /// Private, so _values is set only by the factories; the task may run even when the tree in
        /// the database is empty.
        /// </summary>
        private SaveValuesTask()
        {
            CanExecuteOnEmptyBase = true;
        }

        protected override void OnExecute(ITreeRepository repository, ILog logger)
        {
            // Nothing to save: return before a transaction is opened.
            if (_values.Count == 0)
            {
                return;
            }
            logger.DebugFormat("Сохранение значений, количество: " + _values.Count);
            var sw = Stopwatch.StartNew();
            List<PropertyValue> values;
            using (var t = repository.BeginTransaction())
            {
                try
                {
                    // SqlDateTime bounds are what SQL datetime can store; an unset DateTime
                    // (DateTime.MinValue) is below the minimum, so such a value is skipped rather
                    // than failing the batch.
                    values = _values.Where(v => v.UpdateTime >= SqlDateTime.MinValue.Value && v.UpdateTime <= SqlDateTime.MaxValue.Value && v.CreationTime >= SqlDateTime.MinValue.Value && v.CreationTime <= SqlDateTime.MaxValue.Value).ToList();
                    repository.SaveValues(values, t);
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // On failure the transaction is rolled back and the error is wrapped with the
                    // original as inner exception; the completion log is not written.
                    sw.Stop();
                    t.Rollback();
                    throw new Exception("Ошибка при сохранении значений", ex);
                }
            }
            sw.Stop();
            // Skipped is the original count minus the filtered count: 10 values with 2 out of
            // range logs 8 saved, 2 skipped.
            logger.DebugFormat("Сохранение значений завершено. Сохранено {0}, пропущено {1}, за {2} мс.", values.Count, _values.Count - values.Count, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Создается задача на сохранение значений
        /// </summary>
        public static SaveValuesTask Create(IEnumerable<PropertyValue> values)
        {
            // A null return means no task is needed, so callers must check for it.
            var v = values.ToListIfNot();
            if (v.Count == 0)   return null;
            return new SaveValuesTask { _values = v};
        }

        /// <summary>
        /// Создается задача на сохранение значений для дерева
        /// </summary>
        public static SaveValuesTask CreateForTree(ChangeNodesRequestArgs args)
        {
            // Only Add and Edit operations whose entity is a NodeProperty with a non-null Value
            // contribute; everything else is ignored.
            var v = args.Data
                .SelectMany(nd => nd.Operations)
                .Where(s => s.OperationType == EChangeType.Edit || s.OperationType == EChangeType.Add)
                .Select(s => s.DomainEntity)
                .OfType<NodeProperty>()
                .Select(s => s.Value)
                .WhereNotNull()
                .ToList();
            if (v.Count == 0)   return null;
            return new SaveValuesTask { _values = v };
        }
    }
}
