/*
 * Client side of the event protocol: each public method wraps its arguments in a Message with a
 * protocol type string and hands it to RaiseSendMessage for the bus. Incoming EventsOccurred
 * messages come back through the EventConnector dispatch into OnEventsOccurred, which raises the
 * EventsOccurred event.
 */
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Event;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Beldeno.Tools;

namespace MinoVel.Bus.Event
{
	class EventClient : EventConnector, IEventClient
	{
		public EventClient(string name)
			: base(name)
		{
		}

		public event EventHandler<IEnumerable<EventDesc>> EventsOccurred;

		public Task<IEnumerable<EventDesc>> RequireEvents(IEnumerable<Guid> nodeIds, DateTime dateStart, DateTime dateEnd, CancellationToken cancellationToken)
		{
			// The returned task belongs to the request args sent with the message; this method
			// does not complete it, and the cancellation token travels with the request.
			var request = new EventsRequireArgs(nodeIds, dateStart, dateEnd, cancellationToken);
			var message = new Message<EventsRequireArgs>("EventsRequest", request);

			this.RaiseSendMessage(message);

			return request.Task;
		}

		public void SendEventsRegisterRequest(IEnumerable<EventDesc> eventDescs)
		{
			// Nothing is sent for null or empty input; the single-event overload below reuses this
			// path.
			if (eventDescs == null || !eventDescs.Any())
				return;

			var anonEvents = eventDescs.ToListIfNot();
			var message = new Message<IEnumerable<EventDesc>>("EventsRegisterRequest", anonEvents);
			this.RaiseSendMessage(message);
		}

		public void SendEventsRegisterRequest(EventDesc eventDesc)
		{
			if (eventDesc == null)
				return;
			this.SendEventsRegisterRequest(new[] { eventDesc });
		}

		public void SubscribeAll(EEventContent subscribeType)
		{
			// Without node ids the bus only replaces the content type, so this covers all nodes
			// only when no node ids were subscribed earlier.
			var args = new EventsSubscribeArgs(subscribeType);
			var message = new Message<EventsSubscribeArgs>("Subscribe", args);
			this.RaiseSendMessage(message);
		}

		public void SubscribeNodeEvents(EEventContent subscribeType, Guid[] nodeIds)
		{
			if (nodeIds == null || !nodeIds.Any())
				return;

			var args = new EventsSubscribeArgs(nodeIds, subscribeType);
			var message = new Message<EventsSubscribeArgs>("Subscribe", args);
			this.RaiseSendMessage(message);
		}

		public void UnsubscribeAll()
		{
			// No id list is attached; the bus handles a missing list by clearing every node id and
			// resetting the type to None.
			var message = new Message("Unsubscribe");
			this.RaiseSendMessage(message);
		}

		public void UnsubscrideNodeEvents(Guid[] nodeIds)
		{
			if (nodeIds == null || !nodeIds.Any())
				return;
			var message = new Message<IEnumerable<Guid>>("Unsubscribe", nodeIds);
			this.RaiseSendMessage(message);
		}

		protected override void OnEventsOccurred(IConnectionDescription sender, IEnumerable<EventDesc> events)
		{
			if (events == null)
				return;
			this.EventsOccurred?.Invoke(sender, events);
		}
	}
}
