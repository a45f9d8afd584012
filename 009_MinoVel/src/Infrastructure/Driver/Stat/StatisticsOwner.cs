/*
 * Base class for components that publish statistics. A subclass supplies its StatRecords through
 * DoGetStatInfos, and the protected Fire methods turn a value change or a task result into a
 * StatValues entry raised through InfoChanged. A value change is matched to its record by
 * parameter id, stamped into that record, then serialized to JSON. A task result is sent as plain
 * "True" or "False" text. Each event carries exactly one StatValues entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Infrastructure.Driver.Stat
{
    public class StatValues
    {
        public string TaskID;            // ID шага (развертка списка)
        public string ValType;               // Тип события - лог, или результат
        public string Value;
        public DebugLevels level;

    }

    public class StatInfo
    {
        public string ParamID;
        public string FormatType;
        public string Title;
    }
    public class InfoChangedEventArgs : EventArgs
    {
        public IReadOnlyCollection<StatValues> stateRecords;
        public InfoChangedEventArgs() : base() { }
    }

    /// <summary>
    /// Реализация интерфейса, чтобы не писать каждый раз
    /// </summary>
    public abstract class StatisticsOwner<IDs, T>:IStatInfo<IDs> where IDs: IComparable
    {

        /// <summary>
        /// Переопрделнная конкретной задачей функция, создает данные для получения клиентом
        /// </summary>
        protected abstract IReadOnlyCollection<StatRecord<IDs>> DoGetStatInfos();

        /// <summary>
        /// Вызвать событие об изменении данных
        /// </summary>
        protected void FireStatChange(ITaskInfo<T> Task, IDs id, DebugLevels dbgLev, Object value)
        {
            // GetStatInfos calls DoGetStatInfos on every use. An id with no record raises nothing,
            // and two records with the same id make SingleOrDefault throw.
            var StatInfo = GetStatInfos().SingleOrDefault(si => si.ParamID.Equals(id));
            if (StatInfo != null)
            {
                FireStatValues(Task, StatInfo, value);
            }
        }
        /// <summary>
        /// Основной обработчик измнения статистики - через запись
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        protected void FireStatValues(ITaskInfo<T> task, StatRecord<IDs> stat, object value)
        {
            // A null task is reported under the "Empty task" id instead of failing.
            var taskID = task == null ? "Empty task" : task.GetTaskID();
            // A null value becomes an empty string. The record's Sequence and UTC TimeStamp are
            // refreshed here, before serialization reads them.
            stat.SetVQT((value ?? "").ToString(), "");
            var sv = new StatValues()
            {
                TaskID = taskID,
                ValType = Driver.Stat.ValType.TaskLog.ToString(),

                Value = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Id = stat.ParamID,
                    Value = stat.Value,
                    TimeStamp = stat.TimeStamp,
                    DebugLevel = stat.DebugLevel,
                })
            };

            // Handlers run synchronously on the caller's thread, and the ?. skips the call when
            // there are no subscribers.
            InfoChanged?.Invoke(this, new InfoChangedEventArgs() { stateRecords = new[] { sv } });

        }

        public IReadOnlyCollection<StatRecord<IDs>> GetStatInfos()
        {
            return DoGetStatInfos();
        }

        public event EventHandler<InfoChangedEventArgs> InfoChanged;

        /// <summary>
        /// Отправка результатов работы алгоритма
        /// </summary>
        protected void FireTaskResult(ITaskInfo<T> task, bool res)
        {
            // Value comes from bool.ToString, so it is "True" or "False", and a null task is
            // labelled "No task".
            var sv = new StatValues()
            {
                TaskID = task == null ? "No task" : task.GetTaskID(),
                ValType = Driver.Stat.ValType.TaskResult.ToString(),
                Value = res.ToString()
            };
            InfoChanged?.Invoke(this, new InfoChangedEventArgs() { stateRecords = new[] { sv } });
        }
    }
}
