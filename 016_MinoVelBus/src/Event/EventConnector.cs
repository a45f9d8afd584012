/*
 * Shared base for event clients and servers: OnMessageReceived maps each protocol type string to a
 * hook, and the protocol hooks do nothing unless a subclass overrides them, while Publish and
 * Unpublish are raised as public events. It also carries the per-connector state that EventBus
 * reads and changes: the SubscribeContext, and the PublishedNodes set guarded by PublishLocker.
 */
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Event;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;
using System;
using System.Collections.Generic;

namespace MinoVel.Bus.Event
{
	abstract class EventConnector : BusConnectionBase
	{
		/// <summary>
		/// EventBus locks on this object while it adds to or removes from PublishedNodes.
		/// </summary>
		public readonly object PublishLocker = new object();

		public SubscribeContext SubscribeContext { get; set; }

		/// <summary>
		/// Used as a set of published node ids; the bus stores 0x01 as the value and only the keys
		/// are checked.
		/// </summary>
		internal Dictionary<Guid, byte> PublishedNodes { get; set; }

		public bool IsPublishedAllNodes { get; internal set; }

		protected EventConnector(string name, string id = null) : base(name, id)
		{
			this.PublishedNodes = new Dictionary<Guid, byte>();
			this.SubscribeContext = new SubscribeContext();
		}

		protected override void OnMessageReceived(Message message, IBusConnection sender)
		{
			if (message == null || sender == null)
				return;
			switch (message.Type) {
				case "EventsRegisterRequest":
					this.OnEventsRegisterRequested(sender, message.GetArgs<IEnumerable<EventDesc>>());
					break;
				case "EventsRequest":
					this.OnEventsRequested(sender, message.GetArgs<EventsRequireArgs>());
					break;
				case "Subscribe":
					var subscribe = message.GetArgs<EventsSubscribeArgs>();
					// Subscribe and Unsubscribe messages without arguments are dropped here
					// instead of reaching the hooks.
					if (subscribe != null)
						this.OnEventsSubscribed(sender, subscribe);
					break;
				case "Unsubscribe":
					var unsubscribe = message.GetArgs<IEnumerable<Guid>>();
					if (unsubscribe != null)
						this.OnEventsUnsubscribed(sender, unsubscribe);
					break;
				case "Publish":
					// Publish and Unpublish are not virtual hooks; they surface through
					// NodeEventsPublished and NodeEventsUnpublished, with args built by
					// GetPublishArgs.
					this.OnPublishEvents(sender, GetPublishArgs(message, sender));
					break;
				case "Unpublish":
					this.OnUnpublishEvents(sender, GetPublishArgs(message, sender));
					break;
				case "EventsOccurred":
					this.OnEventsOccurred(sender, message.GetArgs<IEnumerable<EventDesc>>());
					break;
			}
		}

		protected virtual void OnEventsRegisterRequested(IConnectionDescription sender, IEnumerable<EventDesc> args)
		{
		}

		protected virtual void OnEventsRequested(IConnectionDescription sender, EventsRequireArgs args)
		{
		}

		protected virtual void OnEventsSubscribed(IConnectionDescription sender, EventsSubscribeArgs args)
		{
		}

		protected virtual void OnEventsUnsubscribed(IConnectionDescription sender, IEnumerable<Guid> args)
		{
		}

		/// <summary>
		/// The default hook ignores occurred events; EventClient overrides it.
		/// </summary>
		protected virtual void OnEventsOccurred(IConnectionDescription sender, IEnumerable<EventDesc> events)
		{
		}

		private void OnPublishEvents(IBusConnection sender, PublishArgs args)
		{
			this.NodeEventsPublished?.Invoke(sender, args);
		}

		public event EventHandler<PublishArgs> NodeEventsPublished;

		private void OnUnpublishEvents(IBusConnection sender, PublishArgs args)
		{
			this.NodeEventsUnpublished?.Invoke(sender, args);
		}

		public event EventHandler<PublishArgs> NodeEventsUnpublished;
	}
}
