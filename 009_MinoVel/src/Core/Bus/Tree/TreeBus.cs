/*
 * Decides, for each tree message arriving on the bus, which connections receive which message, and
 * keeps subscribe and publish state on TreeConnector objects while doing so. Rule dispatches on
 * message.Type. State-changing requests (Subscribe, SubscribeDescription, Publish, Unpublish)
 * first update the sender's Subscribes or PublishedNodes, and they produce delivery rules only
 * when that update changed something. Responses and change notifications are routed to a named
 * connection or filtered per receiver. Publishers are matched through PublishedNodes or
 * IsPublishedAllNodes, and subscribers through a subscribe item keyed by the sender's id or by
 * "$all". Forwarded node changes are cloned and trimmed according to the subscriber's
 * ESubscribeType, and shared collections are locked while they are read or written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MinoVel.Core.Bus.Common;
using MinoVel.Entities;
using MinoVel.Infrastructure.Bus.Tree;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Protocol;
using log4net;


namespace MinoVel.Core.Bus.Tree
{
    public sealed partial class TreeBus : IMessageManager
    {
        #region Fields

        /// <summary>
        /// Logger whose name includes the bus name given to the constructor; it is used only to
        /// trace routing decisions and routing errors.
        /// </summary>
        private readonly ILog _logger;

        #endregion

     
        #region Constructs
        public TreeBus(string name)
        {
            // The name only shapes the logger name; for example, "main" gives
            // TreeMessageHandler[main].
            _logger = LogManager.GetLogger(string.Format("TreeMessageHandler[{0}]", name));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the delivery rules for one message from sender. It returns null when any
        /// argument is null, when the type is not handled, or when a handler returned null;
        /// handlers may also return an empty list, so both mean nothing to deliver.
        /// </summary>
        public IEnumerable<DeliveryRule> Rule(Message message, IBusConnection[] connections, IBusConnection sender)
        {
            if (message == null || connections == null || sender == null)
                return null;

            IEnumerable<DeliveryRule> result = null;
            // Type names are compared exactly, and an unknown type falls through with result still
            // null.
            switch (message.Type)
            {
                case "Subscribe":
                    Guid[] nodesForSubs;
                    // A sender that is not a TreeConnector becomes null here, which
                    // AddToSubscribeList turns into false, so no rules are produced.
                    if (AddToSubscribeList(sender as TreeConnector, message, out nodesForSubs))
                    {
                        result = GetSubscribeRules(nodesForSubs, connections, sender, message);
                    }
                    break;
                case "SubscribeResponse":
                    result = GetSubscribeResponseRules(message, connections, sender);
                    break;
                case "ChangeNodesRequest":
                    // The node changes travel as a list of DynamicData under Value; if the list is
                    // missing, result stays null.
                    var nodeChangesAsDynamic = message.Data.GetCollection<DynamicData>("Value");
                    if (nodeChangesAsDynamic != null)
                    {
                        var nodeChanges = nodeChangesAsDynamic.Select(NodeChange.FromDynamic).ToArray();
                        result = GetChangeNodesRules(nodeChanges, connections, sender, message);
                    }
                    break;
                case "NodesChanged":
                    var nodeChangesAsDynamic1 = message.Data.GetCollection<DynamicData>("Value");
                    if (nodeChangesAsDynamic1 != null)
                    {
                        var nodeChanges = nodeChangesAsDynamic1.Select(NodeChange.FromDynamic).ToArray();
                        result = GetNodeChangedRules(nodeChanges, connections, sender);
                    }
                    break;
                case "SubscribeDescription":
                    if (SubscribeForDescription(sender as TreeConnector, message))
                    {
                        result = GetSubscribeDescriptionRules(connections, sender, message);
                    }
                    break;
                case "SubscribeDescriptionResponse":
                    result = GetSubscribeDescriptionResponseRules(message, connections, sender);
                    break;
                case "NodeDescriptionsChanged":
                    var nodeChangesAsDynamic2 = message.Data.GetCollection<DynamicData>("Value");
                    if (nodeChangesAsDynamic2 != null)
                    {
                        // Description changes are forwarded as raw DynamicData and are never
                        // parsed into NodeChange.
                        result = GetNodeDescriptionChangedRules(nodeChangesAsDynamic2.ToArray(), connections, sender);
                    }
                    break;
                case "Publish":
                    Guid[] nodesForPublish;
                    if (AddToPublishList(sender as TreeConnector, message, out nodesForPublish))
                    {
                        // Value is overwritten with only the newly published ids, or with null
                        // when the sender has just switched to publishing every node, so the
                        // broadcast announces just what changed.
                        message.Data.AddOrUpdate("Value", nodesForPublish);
                        // After the announcement to every other connection, subscriptions that
                        // other connectors already hold toward this sender are replayed back to it
                        // as Subscribe and SubscribeDescription messages, so a publisher that
                        // joins late still learns of earlier subscribers.
                        var resultList = GetBroadcastSendRule(message, connections, sender).ToList();
                        resultList.AddRange(GetClientSubscriptionInfo(nodesForPublish, connections, sender));
                        resultList.AddRange(GetClientSubDescriptionInfo(connections, sender));
                        result = resultList;
                    }
                    break;
                case "Unpublish":
                    Guid[] nodesForUnpublish;
                    if (RemoveFromPublishList(sender as TreeConnector, message, out nodesForUnpublish))
                    {
                        // As with Publish, Value is narrowed to the ids actually removed, or set
                        // to null when everything was unpublished.
                        message.Data.AddOrUpdate("Value", nodesForUnpublish);
                        result = GetBroadcastSendRule(message, connections, sender).ToList();
                    }
                    break;
                case "GetPublishedRequest":
                    // Builds one GetPublishedResponse per connector that has explicit published
                    // ids, each sent from that connector to the requester.
                    result = GetPublishedNodesResponsesRule(connections, sender);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Records the sender's subscription toward the connection named in ConnectionId, or under
        /// "$all" when none is named, and reports whether anything worth forwarding changed.
        /// nodesForSubs receives the ids to forward: every requested id when the subscribe type
        /// changes or Forcibly is set, otherwise only ids not already stored. It stays null for a
        /// whole-tree subscription.
        /// </summary>
        private bool AddToSubscribeList(TreeConnector treeConnector, Message message, out Guid[] nodesForSubs)
        {
            bool result = false;
            nodesForSubs = null;
            if (treeConnector == null || message == null)
                return false;
            // Subscriptions not aimed at one connection share the "$all" key, which every lookup
            // in this class falls back to.
            var id = message.Data.GetString("ConnectionId") ?? "$all";
            var subscribeTypeAsInt = message.Data.GetInt("SubscribeType");
            // A missing SubscribeType means ESubscribeType.All.
            var subscribeType = subscribeTypeAsInt.HasValue ? (ESubscribeType)subscribeTypeAsInt : ESubscribeType.All;
            var ids = message.Data.GetCollection<Guid>("Nodes");
            var forcibly = message.Data.GetBoolOrFalse("Forcibly");
            // Subscribes stays locked for the whole update, so looking up, comparing and changing
            // the item happen as one step. NodeIds is locked separately because GetSubscribedNodes
            // locks only NodeIds.
            lock (treeConnector.Subscribes)
            {
                var subscribeItem = treeConnector.Subscribes.GetOrCreate(id);
                // Stored ids are merged here and never removed, so a type change adds to earlier
                // node subscriptions rather than replacing them.
                if (subscribeItem.SubscribeType != subscribeType || forcibly)//новый способ подписки
                {
                    subscribeItem.SubscribeType = subscribeType;
                    if (ids != null)
                    {
                        var subNewSet = new List<Guid>();
                        lock (subscribeItem.NodeIds)
                        {
                            foreach (var nodeId in ids)
                            {
                                subNewSet.Add(nodeId);
                                if (!subscribeItem.NodeIds.Contains(nodeId))
                                    subscribeItem.NodeIds.Add(nodeId);
                            }
                        }
                        nodesForSubs = subNewSet.ToArray();
                    }
                    else
                        subscribeItem.IsSubscribedAll = true;

                    // This path returns true even when every id was already known; for example,
                    // Forcibly with [a] already stored gives nodesForSubs [a].
                    result = true;
                }
                else
                {
                    // With the same type and no ids, only the first whole-tree request counts as a
                    // change.
                    if (ids == null)
                    {
                        if (subscribeItem.IsSubscribedAll)
                            return false;
                        subscribeItem.IsSubscribedAll = true;
                    }
                    else
                    {
                        if (subscribeItem.IsSubscribedAll) 
                            return false;//не нужно добавлять - подписка выше

                        // Only ids not yet stored are kept. For example, with {a} stored, a
                        // request for [a,b] gives [b] and true, while a request for [a] gives an
                        // empty array and false.
                        var resultSet = new List<Guid>();
                        lock (subscribeItem.NodeIds)
                        {
                            foreach (var nodeId in ids)
                            {
                                if (!subscribeItem.NodeIds.Contains(nodeId))
                                {
                                    subscribeItem.NodeIds.Add(nodeId);
                                    resultSet.Add(nodeId);
                                }
                            }
                        }
                        result = resultSet.Any();
                        nodesForSubs = resultSet.ToArray();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the description flag on the subscribe item for ConnectionId, or for "$all". It
        /// returns false when the flag was already set, so repeated description subscriptions are
        /// not forwarded again.
        /// </summary>
        private bool SubscribeForDescription(TreeConnector treeConnector, Message message)
        {
            if (treeConnector == null || message == null)
                return false;
            var id = message.Data.GetString("ConnectionId") ?? "$all";

            lock (treeConnector.Subscribes)
            {
                var subscribeItem = treeConnector.Subscribes.GetOrCreate(id);
                if (subscribeItem.IsSubscribeForDecription)
                    return false;
                subscribeItem.IsSubscribeForDecription = true;
            }
            return true;
        }

        /// <summary>
        /// Adds the Value ids to the sender's PublishedNodes and returns true if any were new, with
        /// only the new ids in nodesForPublish. A null Value switches the connector to publishing
        /// all nodes, once. While IsPublishedAllNodes is set, explicit ids are ignored and the
        /// result is false.
        /// </summary>
        private bool AddToPublishList(TreeConnector treeConnector, Message message, out Guid[] nodesForPublish)
        {
            bool result = false;
            nodesForPublish = null;
            if (treeConnector == null || message == null)
                return false;
            var ids = message.Data.GetCollection<Guid>("Value");
            if (ids != null)
            {
                if (!treeConnector.IsPublishedAllNodes)
                {
                    lock (treeConnector.PublishedNodes)
                    {
                        var newPublished = new List<Guid>();
                        foreach (var nodeId in ids)
                            if (!treeConnector.PublishedNodes.Contains(nodeId))
                            {
                                treeConnector.PublishedNodes.Add(nodeId);
                                newPublished.Add(nodeId);
                            }
                        result = newPublished.Any();
                        nodesForPublish = newPublished.ToArray();
                    }
                }
            }
            else if (!treeConnector.IsPublishedAllNodes)
            {
                treeConnector.IsPublishedAllNodes = true;
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Removes the listed ids and reports only those that were actually published; for example,
        /// with {a,b} published, Value [b,c] gives [b]. A null Value clears the set and the
        /// publish-all flag, and it returns true only if something was published before.
        /// </summary>
        private bool RemoveFromPublishList(TreeConnector treeConnector, Message message, out Guid[] nodesForUnpublish)
        {
            bool result = false;
            nodesForUnpublish = null;
            if (treeConnector == null || message == null)
                return false;
            var ids = message.Data.GetCollection<Guid>("Value");
            lock (treeConnector.PublishedNodes)
            {
                if (ids != null)
                {
                    // Remove runs inside the Where predicate, so ToList both performs the removals
                    // and keeps only ids that were present. The list is materialized while the
                    // lock is still held.
                    var idList = ids.Where(id => treeConnector.PublishedNodes.Remove(id)).ToList();
                    result = idList.Any();
                    nodesForUnpublish = idList.ToArray();
                }
                else if (treeConnector.IsPublishedAllNodes || treeConnector.PublishedNodes.Any())
                {
                    treeConnector.IsPublishedAllNodes = false;
                    treeConnector.PublishedNodes.Clear();
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Routes a publisher's answer to a Subscribe back to the subscriber named in ConnectionId,
        /// trimmed to what that subscriber asked of this sender. It returns null when the target is
        /// not a TreeConnector or when Value is missing or empty. It also returns null when the
        /// subscriber has no item for this sender or "$all", or that item's type is None. A
        /// filtered list that comes out empty is still delivered.
        /// </summary>
        private IEnumerable<DeliveryRule> GetSubscribeResponseRules(Message message, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            // Here ConnectionId names the subscriber that receives the answer, not the publisher.
            var connection = connections.FirstOrDefault(c => c.Id == message.Data.GetString("ConnectionId"));
            if (!(connection is TreeConnector))
                return null;
            var targetComponentConnection = connection as TreeConnector;
            var valueAsDynamic = message.Data.GetCollection<DynamicData>("Value");
            if (valueAsDynamic == null)
                return null;

            var value = valueAsDynamic.Select(NodeChange.FromDynamic).ToArray();

            if (!value.Any())
                return null;

            _logger.DebugFormat("Подключение {0} прислало ответ на подписку для {2}, количество {1}", sender.Id, value.Length, targetComponentConnection.DisplayName);
            // Filters by the subscriber's item for this sender, then trims each node according to
            // that item's subscribe type.
            var subValue = GetSubscribedNodes(value, targetComponentConnection, sender.Id);

            if (subValue == null)
            {
                _logger.ErrorFormat("Подключение {0} не может приянть изменения - не подписано на них", targetComponentConnection.DisplayName);
                return null;
            }

            return new List<DeliveryRule>{new DeliveryRule(sender, targetComponentConnection, new Message(
                "SubscribeResponse",
                new DynamicData("Value", subValue.Select(c => c.ToDynamic()).ToList())))};
        }

        /// <summary>
        /// Forwards a newly recorded subscription to publishers. When ConnectionId is set, the
        /// original message goes unchanged to that connection only, and nodeIds is not used.
        /// Otherwise each other TreeConnector that publishes anything gets a fresh Subscribe whose
        /// Nodes holds the requested ids it publishes. For a whole-tree subscription, nodeIds and
        /// therefore Nodes are null.
        /// </summary>
        private IEnumerable<DeliveryRule> GetSubscribeRules(Guid[] nodeIds, IEnumerable<IBusConnection> connections, IBusConnection sender, Message message)
        {
            var componentId = message.Data.GetString("ConnectionId");
            var result = new List<DeliveryRule>();
            if (!string.IsNullOrEmpty(componentId))//желаемый компонент для подписки задан - отдаем сообщение только ему
            {
                var comp = connections.FirstOrDefault(c => c.Id == componentId);
                if (comp != null)
                {
                    result.Add(new DeliveryRule(sender, comp, message));
                    _logger.DebugFormat("Отправляем запрос от {0} серверу {1} на подписку", sender.DisplayName, comp.DisplayName);
                }
                else
                {
                    _logger.DebugFormat("Попытка подписки от {0} к серверу {1} провалилась - подключение {1} не найдено", sender.DisplayName, componentId ?? "*");
                }
                return result;
            }
            foreach (var c in connections)
            {
                var t = c as TreeConnector;
                if (t == null || t == sender)
                    continue;

                // Connectors that publish nothing are skipped.
                if (!t.IsPublishedAllNodes && !t.PublishedNodes.Any())
                    continue;

                Guid[] subValue = null;
                if (nodeIds != null)
                {
                    if (t.IsPublishedAllNodes)
                        subValue = nodeIds.ToArray();
                    else
                    {
                        lock (t.PublishedNodes)
                        {
                            // For example, requested ids [a,b,c] against published {b} give Nodes
                            // [b]. A publisher with no match still receives a Subscribe, with an
                            // empty Nodes array.
                            subValue = nodeIds.Where(t.PublishedNodes.Contains).ToArray();
                        }
                    }
                }

                _logger.DebugFormat("Отправляем запрос от {0} серверу {1} на подписку", sender.DisplayName, c.DisplayName);
                result.Add(new DeliveryRule(sender, c, new Message(
                    "Subscribe",
                    new DynamicData("Nodes", subValue))));
            }

            return result;
        }

        /// <summary>
        /// Routes a request to change nodes to the connections that publish them, tagging each
        /// change with the subscribe type the sender holds toward each receiver. When ConnectionId
        /// is set, the original message goes only to the named connection. Otherwise the changes
        /// are cloned per publisher and filtered by its PublishedNodes, and the forwarded message
        /// records the sender in ConnectionId. Returns null when the sender is not a TreeConnector.
        /// </summary>
        private IEnumerable<DeliveryRule> GetChangeNodesRules(
            NodeChange[] changes, IEnumerable<IBusConnection> connections, IBusConnection sender, Message message)
        {
            var result = new List<DeliveryRule>();
            var senderTreeConnector = sender as TreeConnector;
            if (senderTreeConnector == null)
                return null;
            _logger.DebugFormat("Подключение {0} прислало запрос на изменения дерева, количетсво {1}", sender.DisplayName, changes.Length);
            var componentId = message.Data.GetString("ConnectionId");
            if (!string.IsNullOrEmpty(componentId))//желаемый компонент для подписки задан - отдаем сообщение только ему
            {
                var targetComponentConnection = connections.FirstOrDefault(c => c.Id == componentId);
                if (targetComponentConnection != null)
                {
                    // The parsed changes are tagged with the sender's subscribe type for the
                    // target before the original message is forwarded.
                    AddSubscribeInfo(changes, senderTreeConnector.GetSubscribeType(targetComponentConnection.Id));
                    result.Add(new DeliveryRule(sender, targetComponentConnection, message));
                    _logger.DebugFormat("Отправляем запрос от {0} серверу {1} на подписку", sender.DisplayName, targetComponentConnection.DisplayName);
                }
                else
                {
                    _logger.DebugFormat("Попытка подписки от {0} к серверу {1} провалилась - подключение {1} не найдено", sender.DisplayName, componentId ?? "*");
                }
                return result;
            }

            foreach (var receive in connections)
            {
                var targetTreeConnection = receive as TreeConnector;
                if (targetTreeConnection == null || targetTreeConnection == sender)
                    continue;

                NodeChange[] subChanges = null;
                // Each receiver gets its own clones, so the SubscribeType written below lands in
                // copies and different receivers can carry different types.
                if (targetTreeConnection.IsPublishedAllNodes)
                    subChanges = changes.Select(c => c.CloneNodeChange()).ToArray();
                else if (targetTreeConnection.PublishedNodes.Any())
                {
                    lock (targetTreeConnection.PublishedNodes)
                    {
                        subChanges = changes.Where(c => targetTreeConnection.PublishedNodes.Contains(c.NodeId)).Select(c => c.CloneNodeChange()).ToArray();
                    }
                }
                if (subChanges != null && subChanges.Any())
                {
                    AddSubscribeInfo(subChanges, senderTreeConnector.GetSubscribeType(receive.Id));
                    _logger.DebugFormat("Запрос на изменения от {0} отправляем {1}, количество {2}", sender.DisplayName, receive.DisplayName, subChanges.Length);
                    result.Add(new DeliveryRule(sender, receive, new Message(
                        "ChangeNodesRequest", new DynamicData
                        {{"Value", subChanges.Select(c => c.ToDynamic()).ToList()}, {"ConnectionId", sender.Id}})));
                }
            }
            return result;
        }

        /// <summary>
        /// Fans change notifications from a publisher out to every other TreeConnector that
        /// subscribed to it, either by its id or through "$all". Each subscriber gets only its
        /// subscribed changes, trimmed to its subscribe type, and a receiver with nothing matching
        /// gets no message.
        /// </summary>
        private IEnumerable<DeliveryRule> GetNodeChangedRules(NodeChange[] changes, IEnumerable<IBusConnection> connections,
            IBusConnection sender)
        {
            var result = new List<DeliveryRule>();
            _logger.DebugFormat("Подключение {0} прислало изменения дерева, количетсво {1}", sender.DisplayName, changes.Length);
            foreach (var receive in connections)
            {
                var targetConnection = receive as TreeConnector;
                if (targetConnection == null || targetConnection == sender)
                    continue;

                var subChanges = GetSubscribedNodes(changes, targetConnection, sender.Id);
                if (subChanges != null && subChanges.Any())
                {
                    _logger.DebugFormat("Изменения от {0} отправляем {1}, количество {2}", sender.DisplayName, receive.DisplayName, subChanges.Length);
                    result.Add(new DeliveryRule(sender, receive, new Message(
                        "NodesChanged", new DynamicData("Value", subChanges.Select(c => c.ToDynamic()).ToList()))));
                }
            }
            return result;
        }

        /// <summary>
        /// Delivers a description-subscription answer unchanged to the connection named in
        /// ConnectionId. It logs and returns null when that id is empty or unknown.
        /// </summary>
        private IEnumerable<DeliveryRule> GetSubscribeDescriptionResponseRules(Message message, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            var connId = message.Data.GetString("ConnectionId");
            if (string.IsNullOrEmpty(connId))
            {
                _logger.Error("Пришел ответ на подписку с пустым адресатом");
                return null;
            }
            var target = connections.FirstOrDefault(c => c.Id == connId);
            if (target == null)
            {
                _logger.Error("Пришел ответ на подписку для несуществующего подключения");
                return null;
            }
            return new List<DeliveryRule>{new DeliveryRule(sender, target, message)};
        }

        /// <summary>
        /// Works like GetSubscribeRules, but the original message is always forwarded unchanged,
        /// either to the named connection or to every other TreeConnector that publishes something.
        /// </summary>
        private IEnumerable<DeliveryRule> GetSubscribeDescriptionRules(IEnumerable<IBusConnection> connections, IBusConnection sender, Message message)
        {
            var result = new List<DeliveryRule>();
            var componentId = message.Data.GetString("ConnectionId");
            if (!string.IsNullOrEmpty(componentId))//желаемый компонент для подписки задан - отдаем сообщение только ему
            {
                var comp = connections.FirstOrDefault(c => c.Id == componentId);
                if (comp != null)
                {
                    result.Add(new DeliveryRule(sender, comp, message));
                    _logger.DebugFormat("Отправляем запрос от {0} серверу {1} на подписку", sender.DisplayName, comp.DisplayName);
                }
                else
                {
                    _logger.DebugFormat("Попытка подписки от {0} к серверу {1} провалилась - подключение {1} не найдено", sender.DisplayName, componentId ?? "*");
                }
                return result;
            }
            result.AddRange(connections
                .OfType<TreeConnector>()
                .Where(t => t != sender && (t.IsPublishedAllNodes || t.PublishedNodes.Any()))
                .Select(t => new DeliveryRule(sender, t, message)));
            return result;
        }

        /// <summary>
        /// Forwards description changes to every other TreeConnector whose subscribe item carries
        /// the description flag. The item keyed by the sender's id takes precedence: if it exists
        /// without the flag, the "$all" item is not consulted and that receiver is skipped.
        /// </summary>
        private IEnumerable<DeliveryRule> GetNodeDescriptionChangedRules(DynamicData[] changes, IEnumerable<IBusConnection> connections,
            IBusConnection sender)
        {
            var result = new List<DeliveryRule>();
            _logger.DebugFormat("Подключение {0} прислало описания изменений дерева, количетсво {1}", sender.DisplayName, changes.Length);
            foreach (var receive in connections)
            {
                var targetConnection = receive as TreeConnector;
                if (targetConnection == null || targetConnection == sender)
                    continue;

                var subscribeItem = targetConnection.GetSubscribe(sender.Id) ?? targetConnection.GetSubscribe("$all");
                if (subscribeItem == null || !subscribeItem.IsSubscribeForDecription)
                    continue;

                _logger.DebugFormat("Описания изменений от {0} отправляем {1}, количество {2}", sender.DisplayName, receive.DisplayName, changes.Length);
                result.Add(new DeliveryRule(sender, receive, new Message(
                    "NodeDescriptionsChanged", new DynamicData("Value", changes.ToList()))));
            }
            return result;
        }

        /// <summary>
        /// Collects the explicit PublishedNodes of every TreeConnector, the requester included. A
        /// connector that only has IsPublishedAllNodes set, with an empty set, sends no response.
        /// </summary>
        private IEnumerable<DeliveryRule> GetPublishedNodesResponsesRule(IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            var result = new List<DeliveryRule>();
            if (connections != null)
                foreach (var conn in connections.OfType<TreeConnector>())
                    if (conn.PublishedNodes.Any())
                        result.Add(new DeliveryRule(conn, sender, new Message("GetPublishedResponse", new DynamicData("Value", conn.PublishedNodes))));

            return result;
        }

        /// <summary>
        /// For a new publisher, rebuilds what each other TreeConnector has subscribed to from it,
        /// as one Subscribe per subscriber sent as if from that subscriber to the sender.
        /// Subscribers for which TryGetSubsMessage returns false are skipped. When it returns true,
        /// any ids it yields become Nodes, and with none the Nodes entry is omitted.
        /// </summary>
        private IEnumerable<DeliveryRule> GetClientSubscriptionInfo(Guid[] nodes, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            if (connections == null || sender == null)
                return null;
            var result = new List<DeliveryRule>();
            foreach (var conn in connections)
            {
                if (conn == sender) continue;
                var treeConn = conn as TreeConnector;
                if (treeConn == null)
                    continue;
                var subOfNodes = new List<Guid>();
                lock (treeConn.Subscribes)
                {
                    // The item keyed by the sender's id wins over "$all".
                    var sscribeContainer = treeConn.GetSubscribe(sender.Id) ?? treeConn.GetSubscribe("$all");
                    if (sscribeContainer == null)
                        continue;
                    Guid[] s;
                    if (TryGetSubsMessage(sscribeContainer, nodes, out s))
                    {
                        if (s != null) subOfNodes.AddRange(s);
                    }
                    else
                        continue;
                }
                var d = new DynamicData();
                if (subOfNodes.Any())
                {
                    d.AddOrUpdate("Nodes", subOfNodes);
                }
                result.Add(new DeliveryRule(conn, sender, new Message("Subscribe", d)));
            }
            return result;
        }

        /// <summary>
        /// Replays description subscriptions to a new publisher. For each other TreeConnector it
        /// adds one SubscribeDescription, sent from that connector, for a flagged item keyed by the
        /// sender's id, and another for a flagged "$all" item. A connector with both flagged items
        /// therefore yields two messages.
        /// </summary>
        private IEnumerable<DeliveryRule> GetClientSubDescriptionInfo(IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            if (connections == null || sender == null)
                return null;
            var result = new List<DeliveryRule>();
            foreach (var conn in connections)
            {
                if (conn == sender) continue;
                var treeConn = conn as TreeConnector;
                if (treeConn == null)
                    continue;
                var subOfNodes = new List<Guid>();
                lock (treeConn.Subscribes)
                {
                    var sscribeContainer = treeConn.GetSubscribe(sender.Id);
                    if (sscribeContainer != null && sscribeContainer.IsSubscribeForDecription)
                    {
                        result.Add(new DeliveryRule(conn, sender, new Message("SubscribeDescription")));
                    }
                    sscribeContainer = treeConn.GetSubscribe("$all");
                    if (sscribeContainer != null && sscribeContainer.IsSubscribeForDecription)
                    {
                        result.Add(new DeliveryRule(conn, sender, new Message("SubscribeDescription")));
                    }
                }
                if (subOfNodes.Any())
                {
                    result.Add(new DeliveryRule(conn, sender, new Message("Subscribe",
                        new DynamicData("Nodes", subOfNodes))));
                }
            }
            return result;
        }

        /// <summary>
        /// Addresses the same message instance to every connection except the sender, whether or
        /// not it is a TreeConnector.
        /// </summary>
        private IEnumerable<DeliveryRule> GetBroadcastSendRule(Message message, IEnumerable<IBusConnection> connections,
            IBusConnection sender)
        {
            var result = new List<DeliveryRule>();
            if (connections != null)
                foreach (var c in connections)
                    if (c != sender)
                        result.Add(new DeliveryRule(sender, c, message));
            return result;
        }



        /// <summary>
        /// Returns the changes that receiver wants from sender, using the item keyed by sender or
        /// else "$all", each cloned and trimmed by CopyNodeChange. Null means there is no usable
        /// subscription (no item, or type None). An empty array means a subscription that matches
        /// none of the changes, and a whole-tree item passes every change.
        /// </summary>
        public NodeChange[] GetSubscribedNodes(IEnumerable<NodeChange> changes, TreeConnector receiver, string sender)
        {
            var result = new List<NodeChange>();
            var subContainerOfComponent = receiver.GetSubscribe(sender) ?? receiver.GetSubscribe("$all");
            if (subContainerOfComponent == null || subContainerOfComponent.SubscribeType == ESubscribeType.None)
                return null;

            lock (subContainerOfComponent.NodeIds)
            {
                foreach (var change in changes)
                {
                    // For example, with NodeIds {a}, changes for a and b yield one trimmed copy,
                    // for a.
                    if (subContainerOfComponent.IsSubscribedAll || subContainerOfComponent.NodeIds.Contains(change.NodeId))
                    {
                        result.Add(this.CopyNodeChange(change, subContainerOfComponent.SubscribeType));
                    }
                }
            }
            return result.Where(n => n != null).ToArray();
        }

        /// <summary>
        /// Writes the numeric subscribe type into each change's Data under SubscribeType,
        /// overwriting any earlier value; the changes are modified in place.
        /// </summary>
        private void AddSubscribeInfo(IEnumerable<NodeChange> nodeChanges, ESubscribeType subscribeType)
        {
            if (nodeChanges == null) return;
            foreach (var change in nodeChanges)
            {
                change.Data.AddOrUpdate("SubscribeType", (int)subscribeType);
            }
        }

        /// <summary>
        /// Clones the change and replaces its node with a trimmed copy; a change without a node is
        /// only cloned.
        /// </summary>
        private NodeChange CopyNodeChange(NodeChange change, ESubscribeType subscribeType)
        {
            var result = change.CloneNodeChange();
            if (change.Node != null)
            {
                result.Node = GetStrictedNode(change.Node, subscribeType);
            }
            return result;
        }

        /// <summary>
        /// Collects the attribute names handed to CloneContainer, according to what the
        /// subscription lacks. Map lists PresentationItem, NodeProperty.Value and FunctionalBlock.
        /// Any other type lists the attribute for each missing flag; for example, a type with only
        /// Presentations lists NodeProperty.Value and FunctionBlock.DllContent. None gives null, so
        /// the change carries no node.
        /// </summary>
        private Node GetStrictedNode(Node node, ESubscribeType subscribeType)
        {
            if (subscribeType == ESubscribeType.None)
                return null;
            var attrNames = new List<string>();
            if (subscribeType == ESubscribeType.Map)
            {
                attrNames.Add("PresentationItem");
                attrNames.Add("NodeProperty.Value");
                attrNames.Add("FunctionalBlock");
            }
            else
            {
                if (!subscribeType.HasFlag(ESubscribeType.Presentations))
                {
                    attrNames.Add("PresentationItem");
                }
                if (!subscribeType.HasFlag(ESubscribeType.PropertyValues))
                {
                    attrNames.Add("NodeProperty.Value");
                }
                if (!subscribeType.HasFlag(ESubscribeType.FunctionalBlock))
                {
                    attrNames.Add("FunctionBlock.DllContent");
                }
            }
            // A clone that is not a Node gives null.
            var result = node.CloneContainer(attrNames) as Node;
            if (result == null)
                return null;
            return result;
        }

        #endregion
    }
}
