using System.Collections.Generic;
using log4net.Core;

namespace MinoVel.Agent.Logs
{
    public class LogContainer
    {
        const int MaxMessages = 100;

        readonly Dictionary<int, List<LogEntryVm>> _logs = new Dictionary<int, List<LogEntryVm>>();

        public LogContainer(IEnumerable<Level> values)
        {
            foreach (var l in values)
                _logs.Add(l.Value, new List<LogEntryVm>());
        }

        public void AddLog(LogEntryVm log, Level level)
        {
            if (log == null || level == null)
                return;
            try
            {
                var logListForAdd = _logs[level.Value];

                if (logListForAdd.Count == MaxMessages)
                    logListForAdd.RemoveAt(0);
                logListForAdd.Add(log);
            }
            catch
            {
            }
        }

        public IEnumerable<LogEntryVm> GetLogs(Level minLevel)
        {
            var resultList = new List<LogEntryVm>();
            foreach (var log in _logs)
                if (log.Key >= minLevel.Value)
                    resultList.AddRange(log.Value);
            return resultList;
        }

        public void Clear()
        {
            foreach (var log in _logs)
                log.Value.Clear();
        }
    }
}
