using System;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Статистика задач
    /// </summary>
    public class TaskStatistic
    {

        /// <summary>
        /// Валидация задачи и подведение статистических итогов
        /// </summary>
        /// <param name="task"></param>
        public void TakeStock(TaskBase task)
        {
            // Throws a plain Exception for an unfinished task. A null task throws
            // NullReferenceException here.
            if (!task.Finished)
            {
                throw new Exception("Задача не выполнена");
            }
        }
    }
}
