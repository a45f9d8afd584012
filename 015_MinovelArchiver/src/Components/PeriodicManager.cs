/*
 * Runs two background threads that turn property values into archive database tasks and hand them
 * to subscribers of TaskCreated. After Start, one thread ticks every 1000 ms and adds the last
 * value of each archived property whose period has ended to the context's value queue. The other
 * thread wakes at least every five minutes, drains that queue into one SaveArchiveTask, and
 * sometimes raises a RemoveOldRecordsTask. Stop clears the shared _work flag, which each loop
 * reads only before its next pass, so a thread may finish its current sleep before it exits.
 */
using Minovel.Archiver.Models;
using Minovel.Archiver.Tasks;
using MinoVel.Infrastructure.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Minovel.Archiver.Components
{
    /// <summary>
    /// Обеспечивает контроль за потоками сохранения
    /// </summary>
    internal class PeriodicManager : IDisposable
    {
        private readonly Context _context;
        private readonly ILog _logger;
        private readonly Thread _dataSaveThread;
        private readonly Thread _archPeriodHandler;

        /// <summary>
        /// Five minutes in milliseconds, the shortest sleep of the save thread.
        /// </summary>
        private const int MIN_DATA_SAVE = 300000;
        /// <summary>
        /// Used both as the periodic thread's sleep and as the milliseconds-per-second factor
        /// applied to ArchInterval.
        /// </summary>
        private const int MIN_ARCH_PERIOD = 1000;

        private bool _work = true;

        /// <summary>
        /// Время последней очистки старых архивов
        /// </summary>
        private DateTime _lastClean = DateTime.MinValue;

        /// <summary>
        /// Raised through ?. so a task made with no subscriber is dropped.
        /// </summary>
        public event EventHandler<ArchiveDataBaseTask> TaskCreated;

        /// <summary>
        /// A null value turns off old-record removal.
        /// </summary>
        public double? ArchPeriod { get; set; }
        public int ArchInterval { get; set; }
        public double ArchMaxCount { get; set; }
        public double ArchCleanPeriod { get; set; }
        public int JitterDuration { get; set; }
        public PeriodicManager(Context context, ILog logger)
        {
            _context = context;
            _logger = logger;

            _dataSaveThread = new Thread(DoSaveData)
            {
                IsBackground = true,
                Name = "ArchiverDataSave",
            };

            _archPeriodHandler = new Thread(DoArchPeriod)
            {
                IsBackground = true,
                Name = "ArchiverPeriodGenerated"
            };
        }

        public void Start()
        {
            _dataSaveThread.Start();
            _archPeriodHandler.Start();
        }

        private void DoSaveData()
        {
            _logger.InfoFormat("Поток сохранения данных стартовал");

            while (_work)
            {
                SaveValueQueue();
                RemoveOldRecords(DateTime.UtcNow);
                // время спячки запускаем по времени сохранения но не меньше пяти минут
                Thread.Sleep(Math.Max(MIN_DATA_SAVE, ArchInterval * MIN_ARCH_PERIOD));
            }

            _logger.InfoFormat("Поток сохранения данных завершен");
        }

        private void DoArchPeriod()
        {
            _logger.Info("Поток периодического сохранения данных стартовал");

            while (_work)
            {
                SetPeriodArchProps();
                Thread.Sleep(MIN_ARCH_PERIOD);
            }

            _logger.Info("Поток периодического сохранения данных завершен");
        }

        public void SetPeriodArchProps()
        {
            var time = DateTime.UtcNow;
            var valueToSave = new List<PropertyValue>();

            foreach (var item in _context.Properties)
            {
                // Short-circuit keeps GetPeriodEnds, which restamps the property's last passed
                // value with the current time, from running on non-archived properties; it returns
                // true only when a last passed value exists, so value below is not null.
                if (!item.Value.IsArchive || !item.Value.GetPeriodEnds(time))
                    continue;

                var value = item.Value.LastPassedValue;

                if (value.Quality.IsBad())
                    continue;

                if (value.Quality == Quality.WaitingForInitialData)
                    continue;
                
                valueToSave.Add(value);
            }

            if (valueToSave.Count > 0)
            {
                _context.EnqeueValues(valueToSave);
            }
        }

        /// <summary>
        /// Обрабатывает очередь значений
        /// </summary>
        public void SaveValueQueue()
        {
            var values = _context.ClearAndGetQueue();

            // Raised even when the queue is empty; the task itself returns early on zero values.
            TaskCreated?.Invoke(this, new SaveArchiveTask(values));

            _logger.DebugFormat("Добавлена задача на сохранение значений, количество {0} шт", values.Count());
        }

        /// <summary>
        /// Раз в ArchCleanPeriod часов ставит задачу удаления архивов старше ArchPeriod дней
        /// </summary>
        public void RemoveOldRecords(DateTime time)
        {
            // _lastClean starts at DateTime.MinValue, so the first call with ArchPeriod set always
            // proceeds; with ArchCleanPeriod 24 the next one waits until 24 hours later.
            if (ArchPeriod == null || (time - _lastClean).TotalHours < ArchCleanPeriod)
                return;

            // Stamped before raising, so a failing subscriber does not cause a retry on the next
            // pass.
            _lastClean = time;
            TaskCreated?.Invoke(this, new RemoveOldRecordsTask(ArchPeriod.Value, ArchMaxCount));
        }

        public void Dispose()
        {
        }

        internal void Stop()
        {
            _work = false;
        }
    }
}
