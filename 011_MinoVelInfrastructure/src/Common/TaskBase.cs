using System;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Базовый класс для запустки на выполнение асинхронных задач
    /// </summary>
    public class TaskBase
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public TaskBase()
        {
            // All times here are UTC. StartTime and FinishTime stay DateTime.MinValue until
            // ExecuteStarted and ExecuteFinished are called.
            CreationTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Время создания задачи
        /// </summary>
        public DateTime CreationTime { get; private set; }

        /// <summary>
        /// Время запуска
        /// </summary>
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// Вызывается при начале задачи, устанавливет время StartTime
        /// </summary>
        public void ExecuteStarted()
        {
            // Each call overwrites StartTime. This method does not invoke OnStarted.
            StartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Время окончания задачи
        /// </summary>
        public DateTime FinishTime { get; private set; }

        /// <summary>
        /// Задача завершена
        /// </summary>
        public bool Finished { get; private set; }

        /// <summary>
        /// Вызывается при окончании задачи, устанавливет FinishTime, и выставляет признак окончания Finished в true
        /// </summary>
        public void ExecuteFinished()
        {
            FinishTime = DateTime.UtcNow;
            // Finished is the flag TaskStatistic.TakeStock checks. This method does not invoke
            // OnFinished.
            Finished = true;
        }

        /// <summary>
        /// Запускается при запуске задачи
        /// </summary>
        protected virtual void OnStarted()
        {
        }

        /// <summary>
        /// Запускается при окончании задачи
        /// </summary>
        protected virtual void OnFinished()
        {
        }
    }
}
