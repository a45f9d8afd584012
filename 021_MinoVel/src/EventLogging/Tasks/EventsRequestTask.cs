/*
 * Answers a request for events of given nodes within a time window, merging rows read from the
 * repository with events still held in memory. The task reads its window and node list from the
 * request arguments and hands back either the merged list or the caught exception. A canceled
 * request is left unanswered.
 */
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Bus.Event;
using MinoVel.Core.Data;
using MinoVel.Infrastructure.Common;

namespace MinoVel.EventLogging.Tasks
{
    internal sealed class EventsRequestTask : EventDataBaseTask
    {
        private readonly EventsRequireArgs _args;
        private IEnumerable<EventDesc> _events;

        public EventsRequestTask(EventsRequireArgs args, IEnumerable<EventDesc> events)
        {
            _args = args;
            _events = events;
        }

        protected override void OnExecute(IEventLogRepository repository, log4net.ILog log)
        {
            var result = new List<EventDesc>();
            // A canceled request receives neither a response nor an exception.
            if (_args.Canceled)
            {
                return;
            }
            try
            {
                result.AddRange(GetEventLogData(_args.NodeIds, _args.DateStart, _args.DateEnd, repository, _events));
                _args.SetResponse(result);
            }
            catch (System.Exception ex)
            {
                // An error is handed to the requester, so it does not wait forever.
                _args.SetException(ex);
            }
        }

        private static IEnumerable<EventDesc> GetEventLogData(IEnumerable<System.Guid> nodeIds, 
            System.DateTime start, System.DateTime end, IEventLogRepository repository, IEnumerable<EventDesc> events)
        {
            var result = new List<EventDesc>();
            var data = new List<EventDesc>();
            data.AddRange(repository.GetEvents(nodeIds, start, end));
            // The lock is taken on the collection object itself, so it only excludes code that
            // locks that same object.
            lock (events)
            {
                // Both bounds are inclusive. Nothing removes duplicates, so an event found both in
                // the repository and in memory appears twice.
                data.AddRange(events.Where(ed => nodeIds.Contains(ed.NodeId)
                    && ed.CreationTime >= start && ed.CreationTime <= end));
            }
            // GroupBy keeps nodes in first-seen order and events in their original order within a
            // node. For example, A1,B1,A2 becomes A1,A2,B1.
            foreach (var item in data.GroupBy(v => v.NodeId))
            {
                result.AddRange(item.ToArray());
            }
            return result;
        }
    }
}
