/*
 * Writes a batch of events to the event log repository, logging the count before saving and a
 * completion message after.
 */
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Data;
using MinoVel.Infrastructure.Common;

namespace MinoVel.EventLogging.Tasks
{
    internal sealed class SaveEventsTask : EventDataBaseTask
    {
        private readonly IEnumerable<EventDesc> _events;

        public SaveEventsTask(IEnumerable<EventDesc> events)
        {
            _events = events;
        }

        protected override void OnExecute(IEventLogRepository repository, log4net.ILog log)
        {
            // Count() enumerates the sequence a separate time before saving, so a lazily built
            // sequence is evaluated twice.
            log.Debug("Сохраняем события, количество: " + _events.Count().ToString());
            repository.SaveEvents(_events);
            log.Debug("Сохранение окончено");
        }
    }
}
