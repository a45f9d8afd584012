/*
 * Binds the generic database task base to the event log repository for event-logging tasks.
 */
using MinoVel.Core.Data;
using MinoVel.Infrastructure.Common;

namespace MinoVel.EventLogging.Tasks
{
    internal abstract class EventDataBaseTask : DataBaseTask<IEventLogRepository>
    {
        protected EventDataBaseTask()
        {
        }
    }
}
