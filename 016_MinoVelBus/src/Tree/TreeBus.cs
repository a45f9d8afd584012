/*
 * Routes tree-bus traffic: for each incoming message, Rule inspects the type and updates state
 * held either on the sending TreeConnector (its SubscribeContext or PublishedNodes) or on this
 * bus. It then returns DeliveryRules naming sender, receiver and message. Subscriptions decide who
 * gets NodesChanged, with each receiver getting only the changes it subscribed to, and publish
 * lists decide which newly published or removed ids are broadcast. In SingleServer mode the first
 * connector to send Publish becomes _singleServer, and ChangeNodesRequest and DataRequest are
 * routed to it alone, so that Publish has to come before such requests.
 */
namespace MinoVel.Bus.Tree
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Beldeno.Tools;
	using log4net;
	using MinoVel.Bus.Common;
	using MinoVel.Core.Bus.Common;
	using MinoVel.Core.Bus.Tree;
	using MinoVel.Core.Common;
	using MinoVel.Entities.Common;
	using MinoVel.Infrastructure.Communication;

	internal sealed class TreeBus : IMessageManager
	{
		private readonly EBusMode _busMode;
		private readonly ILog _logger;

		/// <summary>
		/// Assigned once, by the first Publish in SingleServer mode; later publishers do not
		/// replace it.
		/// </summary>
		private TreeConnector _singleServer;

		public TreeBus(string name, EBusMode busMode)
		{
			_busMode = busMode;
			_logger = LogManager.GetLogger(String.Format("TreeMessageHandler[{0}]", name));
		}

		public IEnumerable<DeliveryRule> Rule(Message message, IBusConnection[] connections, IBusConnection sender)
		{
			if (message == null || connections == null || sender == null)
			{
				// Returns null for missing input, as it does for Subscribe, Unsubscribe and any
				// unrecognised type, meaning no deliveries.
				return null;
			}

			IEnumerable<DeliveryRule> deliveryRules = null;

			switch (message.Type)
			{
				// Subscribe and Unsubscribe only change the sender's SubscribeContext; nothing is
				// forwarded.
				case "Subscribe":
					UpdateSubscribeInfo(sender as TreeConnector, message);

					break;

				case "Unsubscribe":
					Unsubscribe(sender as TreeConnector, message);

					break;

				case "ChangeNodesRequest":
					// Если текущий режим работы - сингл, то имеем единственный сервер 
					// и единственный клиент. Рассылаем сообщение серверу.

					if (_busMode == EBusMode.SingleServer)
					{
						deliveryRules = new[]
						{
							new DeliveryRule(sender, _singleServer, message)
						};

						break;
					}

					throw new NotImplementedException("Поддержка мульти-дерева не реализована.");

				case "NodesChanged":
					// Each other TreeConnector gets its own NodesChanged holding only the changes
					// its subscription matches.
					deliveryRules = GetNodeChangedRules(message.GetArgs<NodesChangedArgs>(), connections, sender);

					break;

				case "DataRequest":
					if (_busMode == EBusMode.SingleServer)
					{
						deliveryRules = new[]
						{
							new DeliveryRule(sender, _singleServer, message)
						};

						break;
					}

					throw new NotImplementedException("Поддержка мульти-дерева не реализована.");

				case "Publish":
					{
						Guid[] nodesForPublish;

						if (!AddToPublishList(sender as TreeConnector, message, out nodesForPublish))
						{
							break;
						}

						// Only the ids that were actually new are rebroadcast, to every connection
						// except the sender. In SingleServer mode nodesForPublish stays null, so
						// the first publisher's message goes out with a null list.
						var publish = new Message<IEnumerable<Guid>>(message.Type, nodesForPublish);
						deliveryRules = GetBroadcastSendRule(publish, connections, sender).ToList();

						break;
					}

				case "Unpublish":
					{
						Guid[] nodesForUnpublish;

						if (!RemoveFromPublishList(sender as TreeConnector, message, out nodesForUnpublish))
						{
							break;
						}

						var unpublish = new Message<IEnumerable<Guid>>(message.Type, nodesForUnpublish);
						deliveryRules = GetBroadcastSendRule(unpublish, connections, sender).ToList();

						break;
					}
			}

			return deliveryRules;
		}

		private void UpdateSubscribeInfo(TreeConnector treeConnector, Message message)
		{
			if (treeConnector == null || message == null)
			{
				return;
			}

			var args = message.GetArgs<SubscribeArgs>();

			if (args == null)
			{
				return;
			}

			var subscribeType = args.SubscribeType;
			var nodes = args.Nodes;

			var subscribeContext = treeConnector.SubscribeContext;
			// The type is overwritten by every Subscribe while ids and branches accumulate; the
			// dictionary value is always 1, and IsSubscribed reads only the keys.
			subscribeContext.SubscribeType = subscribeType;

			if (args.Nodes != null)
			{
				foreach (var nodeId in nodes)
				{
					subscribeContext.NodeIds.AddOrUpdate(nodeId, 1);
				}
			}

			if (!string.IsNullOrEmpty(args.HierarchyPath))
			{
				subscribeContext.Branches.Add(args.HierarchyPath);
			}
		}

		private void Unsubscribe(TreeConnector treeConnector, Message message)
		{
			if (treeConnector == null || message == null)
			{
				return;
			}

			var args = message.GetArgs<SubscribeArgs>();
			var subscribeContext = treeConnector.SubscribeContext;

			// A context with type None has nothing to remove.
			if (subscribeContext.SubscribeType == ENodeContent.None)
			{
				return;
			}

			// Having no ids and no path means unsubscribe-all: everything is cleared and the type
			// is reset.
			if (args == null || (args.Nodes == null && string.IsNullOrEmpty(args.HierarchyPath)))
			{
				subscribeContext.NodeIds.Clear();
				subscribeContext.Branches.Clear();
				subscribeContext.SubscribeType = ENodeContent.None;
				return;
			}

			// Example: with ids {a}, unsubscribe [a] gives hadItems true and leaves the
			// collections empty, so the type becomes None. A subscribe-all context (no items)
			// stays subscribe-all when a specific unsubscribe arrives.
			var hadItems = subscribeContext.NodeIds.Any() || subscribeContext.Branches.Any();

			// Removing the last id or branch also resets the type, so the context does not turn
			// back into subscribe-all.
			if (args.Nodes != null)
			{
				foreach (var nodeId in args.Nodes)
				{
					subscribeContext.NodeIds.Remove(nodeId);
				}
			}

			if (!string.IsNullOrEmpty(args.HierarchyPath))
			{
				subscribeContext.Branches.Remove(args.HierarchyPath);
			}

			if (hadItems && !subscribeContext.NodeIds.Any() && !subscribeContext.Branches.Any())
			{
				subscribeContext.SubscribeType = ENodeContent.None;
			}
		}

		private bool AddToPublishList(TreeConnector treeConnector, Message message, out Guid[] nodesForPublish)
		{
			var result = false;
			nodesForPublish = null;

			if (treeConnector == null || message == null)
			{
				return false;
			}

			var nodes = message.GetArgs<IEnumerable<Guid>>();

			// В режиме single только первый открывший компонент будет 
			// сервером, и работа с ним будет осуществляться особым способом (для single).
			// общий список tree не формируется.
			if (nodes != null && _busMode == EBusMode.MultiServer)
			{
				// The check-and-add runs under the connector's locker, so the new-id list matches
				// PublishedNodes at that moment.
				lock (treeConnector.PublishNodesLocker)
				{
					var newNodes = new List<Guid>();

					foreach (var id in nodes)
					{
						if (!treeConnector.PublishedNodes.Contains(id))
						{
							treeConnector.PublishedNodes.Add(id);
							newNodes.Add(id);
						}
					}

					// Example: with {a} published, message [a, b] adds b and returns [b]; message
					// [a] returns false, so Rule sends nothing.
					result = newNodes.Any();
					nodesForPublish = newNodes.ToArray();
				}
			}
			else if (_busMode == EBusMode.SingleServer && _singleServer == null)
			{
				// single режиме оставляем только верхний сервер.
				_singleServer = treeConnector;
				result = true;
			}

			return result;
		}

		private bool RemoveFromPublishList(TreeConnector treeConnector, Message message, out Guid[] nodesForUnpublish)
		{
			var result = false;
			nodesForUnpublish = null;

			if (treeConnector == null || message == null)
			{
				return false;
			}

			var nodes = message.GetArgs<IEnumerable<Guid>>();

			lock (treeConnector.PublishNodesLocker)
			{
				if (nodes != null)
				{
					// Where is lazy, so ToList runs the Remove calls here, inside the lock; only
					// ids that Remove reports as present are returned.
					var oldNodes = nodes.Where(id => treeConnector.PublishedNodes.Remove(id)).ToList();
					result = oldNodes.Any();
					nodesForUnpublish = oldNodes.ToArray();
				}
			}

			return result;
		}

		private IEnumerable<DeliveryRule> GetNodeChangedRules(
			NodesChangedArgs args,
			IEnumerable<IBusConnection> connections,
			IBusConnection sender)
		{
			var result = new List<DeliveryRule>();

			foreach (var connection in connections)
			{
				var receiver = connection as TreeConnector;

				// Connections that are not TreeConnectors, and the sender itself, get no
				// NodesChanged.
				if (receiver != null && receiver != sender)
				{
					var nodeChanges = GetSubscribedNodes(args.Data, receiver);

					if (nodeChanges != null && nodeChanges.Any())
					{
						result.Add(new DeliveryRule(sender, connection,
							new Message<NodesChangedArgs>("NodesChanged",
								new NodesChangedArgs(nodeChanges, args.UserId))));
					}
				}
			}

			return result;
		}

		private IEnumerable<DeliveryRule> GetBroadcastSendRule(
			Message message,
			IEnumerable<IBusConnection> connections,
			IBusConnection sender)
		{
			var result = new List<DeliveryRule>();

			if (connections != null)
			{
				foreach (var receiver in connections)
				{
					// Unlike NodesChanged, the broadcast goes to every other connection regardless
					// of type or subscription.
					if (receiver != sender)
					{
						result.Add(new DeliveryRule(sender, receiver, message));
					}
				}
			}
			return result;
		}

		private NodeChange[] GetSubscribedNodes(IEnumerable<NodeChange> changes, TreeConnector receiver)
		{
			// Unsubscribed receivers yield null, which GetNodeChangedRules treats like an empty
			// result.
			if (receiver.SubscribeContext.SubscribeType == Entities.Common.ENodeContent.None)
			{
				return null;
			}

			return changes
				.Where(c => receiver.SubscribeContext.IsSubscribed(c.Node))
				.Select(c => c.CloneNodeChange(receiver.SubscribeContext.SubscribeType))
				.ToArray();
		}
	}
}
