/*
 * Routes messages between event connectors on one bus by turning each incoming message into
 * delivery rules, while keeping per-connector subscription and publication state. Rule dispatches
 * on the message type. Subscribe and Unsubscribe only update the sender's SubscribeContext and
 * produce no rules. Publish and Unpublish update the sender's published node set and broadcast
 * just the changed ids to every other connection. EventsRegisterRequest and EventsRequest go to
 * the one remembered server, and occurred events are filtered per receiver through
 * GetSubscribedEvents. The state lives on each EventConnector, and publication changes are made
 * under that connector's PublishLocker.
 */
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Event;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using Beldeno.Tools;

namespace MinoVel.Bus.Event
{
	sealed class EventBus : IMessageManager
	{
		readonly log4net.ILog _logger;
		readonly string _name;
		readonly EBusMode _busMode;
		readonly bool _sendSubscribeMessage;
		EventConnector _singleServer;

		public EventBus(string name, EBusMode busMode, bool sendSubscribeMessage)
		{
			_logger = log4net.LogManager.GetLogger("DataBus[" + name + "]");
			_name = name;
			_busMode = busMode;
			_sendSubscribeMessage = sendSubscribeMessage;
		}

		/// <summary>
		/// Null here means no delivery rules were produced, which happens for null inputs, for
		/// Subscribe and Unsubscribe, and for any message type not listed below.
		/// </summary>
		public IEnumerable<DeliveryRule> Rule(Message message, IBusConnection[] connections, IBusConnection sender)
		{
			if (message == null || connections == null || sender == null)
				return null;

			IEnumerable<DeliveryRule> rules = null;
			switch (message.Type) {
				case "Subscribe":
					// A sender that is not an EventConnector casts to null, and the helper then
					// returns without changing anything.
					this.UpdateSubscribe(sender as EventConnector, message);
					break;
				case "Unsubscribe":
					this.Unsubscribe(sender as EventConnector, message);
					break;
				case "Publish":
					Guid[] publishedNodes;
					if (this.AddToPublishList(sender as EventConnector, message, out publishedNodes)) {
						// The rebroadcast carries only the ids that were newly published, not the
						// sender's original list.
						var publishMessage = new Message<IEnumerable<Guid>>(message.Type, publishedNodes);
						rules = this.GetBroadcastSendRule(publishMessage, connections, sender);
					}
					break;
				case "Unpublish":
					Guid[] unpublishedNodes;
					if (this.RemoveFromPublishList(sender as EventConnector, message, out unpublishedNodes)) {
						var unpublishMessage = new Message<IEnumerable<Guid>>(message.Type, unpublishedNodes);
						rules = this.GetBroadcastSendRule(unpublishMessage, connections, sender);
					}
					break;
				case "EventsRegisterRequest":
					// Both request kinds go only to the connector remembered by the first Publish
					// in SingleServer mode; any other mode throws NotSupportedException.
					if (_busMode == EBusMode.SingleServer) {
						return new[] { new DeliveryRule(sender, _singleServer, message) };
					} else {
						throw new NotSupportedException();
					}
				case "EventsRequest":
					if (_busMode == EBusMode.SingleServer) {
						return new[] { new DeliveryRule(sender, _singleServer, message) };
					} else {
						throw new NotSupportedException();
					}
				case "EventsOccurred":
					rules = this.GetEventsOccuredRules(message.GetArgs<IEnumerable<EventDesc>>(), connections, sender);
					break;
			}
			return rules;
		}

		private void UpdateSubscribe(EventConnector connector, Message message)
		{
			if (connector == null || message == null)
				return;
			var args = message.GetArgs<EventsSubscribeArgs>();
			if (args == null)
				return;
            var type = args.SubscribeType;
            var ids = args.NodeIds;
			var context = connector.SubscribeContext;
			// The latest Subscribe replaces the content type, while node ids accumulate across
			// Subscribe messages; a message without ids leaves an existing id list in place, so it
			// does not widen the subscription to all nodes.
			context.SubscribeType = type;
			if (ids != null) {
				foreach (var nodeId in ids)
					context.NodeIds.AddOrUpdate(nodeId, (byte)0x01);
			}
		}

		private void Unsubscribe(EventConnector connector, Message message)
		{
			if (connector == null || message == null)
				return;

			var ids = message.GetArgs<IEnumerable<Guid>>();
			var context = connector.SubscribeContext;
			// A connector that never subscribed, or has already been fully unsubscribed, is left
			// untouched.
			if (context.SubscribeType == EEventContent.None)
				return;
			if (ids != null) {
				// hadItems covers subscribe-all contexts: with no ids stored, removing ids changes
				// nothing and the type stays, e.g. subscribed to all nodes then unsubscribing [A]
				// still delivers A's events.
				var hadItems = context.NodeIds.Any();
				foreach (var id in ids)
					context.NodeIds.Remove(id);
				// Removing the last id also resets the type, so the context does not turn back
				// into subscribe-all.
				if (hadItems && !context.NodeIds.Any())
					context.SubscribeType = EEventContent.None;
			} else {
				// A missing id list clears every node id and the type, ending the subscription
				// entirely.
				context.NodeIds.Clear();
				context.SubscribeType = EEventContent.None;
			}
		}

		private bool AddToPublishList(EventConnector connector, Message message, out Guid[] nodes)
		{
			var result = false;
			nodes = null;
			if (connector == null || message == null)
				return result;

			var publishedNodes = message.GetArgs<IEnumerable<Guid>>();
			// In SingleServer mode the first connector to publish becomes _singleServer and later
			// publishers get false, so nothing is rebroadcast for them.
			if (publishedNodes != null && _busMode == EBusMode.MultiServer) {
				lock (connector.PublishLocker) {
					var list = new List<Guid>();
					foreach (var guid in publishedNodes) {
						// E.g. with {A} already published, a message [A, B] adds only B, returns
						// nodes [B] and true; a message [A] alone returns false and triggers no
						// broadcast.
						if (!connector.PublishedNodes.ContainsKey(guid)) {
							connector.PublishedNodes.Add(guid, 0x01);
							list.Add(guid);
						}
					}
					result = list.Any();
					nodes = list.ToArray();
				}
			} else {
				if (_busMode == EBusMode.SingleServer && _singleServer == null) {
					_singleServer = connector;
					result = true;
				}
			}
			return result;
		}

		private bool RemoveFromPublishList(EventConnector connector, Message message, out Guid[] nodes)
		{
			var result = false;
			nodes = null;
			if (connector == null || message == null)
				return false;

			var publishedNodes = message.GetArgs<IEnumerable<Guid>>();

			lock (connector.PublishLocker) {
				if (publishedNodes != null) {
					// Where uses Remove as its filter, so only ids actually present are kept (a
					// list [A, A] yields [A]); ToArray runs the deferred query inside the lock.
					var removedNodes = publishedNodes.Where(id => connector.PublishedNodes.Remove(id)).ToArray();
					result = removedNodes.Length > 0;
					nodes = removedNodes;
				}
			}
			return result;
		}

		private IEnumerable<DeliveryRule> GetBroadcastSendRule(Message message, IEnumerable<IBusConnection> connections, IBusConnection sender)
		{
			var rules = new List<DeliveryRule>();
			if (connections != null) {
				foreach (var receiver in connections) {
					// Every connection except the sender gets the same message, including
					// connections that are not EventConnectors.
					if (receiver != sender)
						rules.Add(new DeliveryRule(sender, receiver, message));
				}
			}
			return rules;
		}

		private IEnumerable<DeliveryRule> GetEventsOccuredRules(IEnumerable<EventDesc> args, IEnumerable<IBusConnection> connections, IBusConnection sender)
		{
			var rules = new List<DeliveryRule>();
			foreach (var receiver in connections) {
				var eventConnector = receiver as EventConnector;
				if (eventConnector == null || eventConnector == sender)
					continue;
				var events = this.GetSubscribedEvents(args, eventConnector);
				// Each receiver gets its own message with just its matching events, e.g. an alarm
				// on node A and a measurement on node B, sent to a receiver subscribed with
				// OnlyAlarms for A, yields only the alarm; no match adds no rule.
				if (events != null && events.Any()) {
					var message = new Message<IEnumerable<EventDesc>>("EventsOccurred", events);
					rules.Add(new DeliveryRule(sender, eventConnector, message));
				}
			}
			return rules;
		}

		private IEnumerable<EventDesc> GetSubscribedEvents(IEnumerable<EventDesc> events, EventConnector receiver)
		{
			if (receiver.SubscribeContext.SubscribeType == EEventContent.None)
				return null;

			// Both the node filter and the content-type filter must pass; ToList evaluates now, so
			// the rule holds a fixed list rather than a query over live subscription state.
			return
				(from e in events
				where receiver.SubscribeContext.IsSubscribed(e.NodeId)
				where receiver.SubscribeContext.IsSubscribedForType(e.EventType)
				select e).ToList();
		}
	}
}
