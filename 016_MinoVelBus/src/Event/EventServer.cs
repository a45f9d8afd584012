/*
 * Server side of the event protocol: it announces which nodes it publishes and pushes occurred
 * events to the bus for per-subscriber filtering. Incoming subscription, event range and register
 * requests are turned into public events.
 */
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Event;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Bus.Event
{
	class EventServer : EventConnector, IEventServer
	{
		public EventServer(string name)
			: base(name)
		{
		}

		public event EventHandler<IEnumerable<EventDesc>> EventsRegisterRequesting;
		public event EventHandler<EventsRequireArgs> EventsRequested;
		public event EventHandler<EventsSubscribeArgs> NodeEventsSubscribed;
		public event EventHandler<IEnumerable<Guid>> NodeEventsUnsubscribed;

		public void PublishAllNodeEvents()
		{
			// The all-nodes variants send no id list; in SingleServer mode any Publish makes this
			// connector the bus's target for register and event requests if none was set yet.
			this.RaiseSendMessage(new Message("Publish"));
		}

		public void PublishNodeEvents(Guid[] nodeIds)
		{
			if (nodeIds == null || !nodeIds.Any())
				return;

			this.RaiseSendMessage(new Message<IEnumerable<Guid>>("Publish", nodeIds));
		}

		public void SendEvents(IEnumerable<EventDesc> events)
		{
			// Null or empty lists send nothing; the bus decides per receiver which of these events
			// to forward.
			if (events == null || !events.Any())
				return;
			this.RaiseSendMessage(new Message<IEnumerable<EventDesc>>("EventsOccurred", events));
		}

		public void UnpublishAllNodeEvents()
		{
			this.RaiseSendMessage(new Message("Unpublish"));
		}

		public void UnpublishNodeEvents(Guid[] nodeIds)
		{
			if (nodeIds == null || !nodeIds.Any())
				return;
			this.RaiseSendMessage(new Message<IEnumerable<Guid>>("Unpublish", nodeIds));
		}

		protected override void OnEventsSubscribed(IConnectionDescription sender, EventsSubscribeArgs args)
		{
			// Each hook uses ?.Invoke, so a message arriving with no handler attached is ignored.
			this.NodeEventsSubscribed?.Invoke(sender, args);
		}

		protected override void OnEventsUnsubscribed(IConnectionDescription sender, IEnumerable<Guid> args)
		{
			this.NodeEventsUnsubscribed?.Invoke(sender, args);
		}

		protected override void OnEventsRequested(IConnectionDescription sender, EventsRequireArgs args)
		{
			this.EventsRequested?.Invoke(sender, args);
		}

		protected override void OnEventsRegisterRequested(IConnectionDescription sender, IEnumerable<EventDesc> args)
		{
			this.EventsRegisterRequesting?.Invoke(sender, args);
		}
	}
}
