/*
 * Routes messages between data connectors on a bus. For each incoming message, Rule checks its
 * type, updates the subscription or publication state stored on the sender's DataConnector, and
 * returns delivery rules that say who receives what. Subscribers and publishers are both
 * DataConnector instances, so every routing choice reads their SubscribedProps and PublishedProps
 * and their two "all" flags. In SingleServer mode the last connector to send Publish is
 * remembered, and data and change requests go straight to it. In MultiServer mode requests are
 * split by property across the connectors that publish them, and archive answers are merged back
 * into the caller's task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Beldeno.Tools;
using log4net;
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Data
{
    internal sealed class DataBus : IMessageManager
    {
        #region Fields

        private readonly ILog _logger;

        private readonly string _name;
        private readonly EBusMode _busMode;
        /// <summary>
        /// When true, Subscribe and Unsubscribe are forwarded to publishing connectors; when false,
        /// only the sender's own subscription state changes.
        /// </summary>
        private readonly bool _sendSubscribeMessage;

        /// <summary>
        /// The connector that most recently sent Publish in SingleServer mode; a later Publish from
        /// another connector replaces it.
        /// </summary>
        private DataConnector _singleServer;
        #endregion

        #region Properties

        public string Name { get { return _name; } }

        #endregion

        public DataBus(string name, EBusMode busMode, bool sendSubscribeMessage)
        {
            _logger = LogManager.GetLogger(string.Format("DataBus[{0}]", name));

            _name = name;
            _busMode = busMode;
            _sendSubscribeMessage = sendSubscribeMessage;
        }

        #region Implementation of IMessageManager

        /// <summary>
        /// Returns null for null input, for unhandled types and for branches that only update
        /// state, so a caller must read null as no deliveries.
        /// </summary>
        public IEnumerable<DeliveryRule> Rule(Message message, IBusConnection[] connections, IBusConnection sender)
        {
            if (message == null || connections == null)
                return null;

            IEnumerable<DeliveryRule> result = null;
            switch (message.Type)
            {
                case "PropertyValueChanged":
                    result = GetSendPropertyRule(connections, sender, message);
                    break;
                case "Subscribe":
                    var subscribeArgs = message.GetArgs<IEnumerable<Guid>>();
                    // Rules are computed before the sender's subscription is recorded, so the
                    // sender does not yet count as a subscriber and the first subscriber to an id
                    // is the one that triggers a forward to its publisher.
                    if (_sendSubscribeMessage)
                    {
                        result = GetSubscribeRules(connections.Cast<DataConnector>().ToList(), sender, subscribeArgs, "Subscribe");
                    }
                    AddToSubscribeList(sender as DataConnector, subscribeArgs);
                    break;
                case "Unsubscribe":
                    var unSubscribeArgs = message.GetArgs<IEnumerable<Guid>>();
                    // Removal comes first so that GetSubscribeRules sees the sender as no longer
                    // subscribed; Unsubscribe reaches the publisher only for ids that no
                    // connection still wants.
                    RemoveFromSubscribeList(sender as DataConnector, unSubscribeArgs);
                    if (_sendSubscribeMessage)
                    {
                        result = GetSubscribeRules(connections.Cast<DataConnector>().ToList(), sender, unSubscribeArgs, "Unsubscribe");
                    }
                    break;
                case "DataRequest":
                    // In SingleServer mode the whole request goes unchanged to the remembered
                    // server, without being split by property.
                    result = _busMode == EBusMode.SingleServer
                        ? new[] { new DeliveryRule(sender, _singleServer, message) }
                        : GetRequestDataRule(message, connections, sender);
                    break;
                case "PropertiesValueChangedRequest":
                    result = _busMode == EBusMode.SingleServer
                        ? new[] { new DeliveryRule(sender, _singleServer, message) }
                        : GetChangeRequestRule(message, connections, sender);
                    break;
                case "Publish":
                    // In SingleServer mode Publish only records the sender and produces no
                    // deliveries; no publication lists are kept.
                    if (_busMode == EBusMode.SingleServer)
                    {
                        _singleServer = sender as DataConnector;
                    }
                    else
                    {
                        result = GetPublishRule(message.GetArgs<IEnumerable<Guid>>(), connections, sender);
                    }
                    break;
                case "Unpublish":
                    // Unpublish acts only in MultiServer mode, and the original message is
                    // broadcast to every other connection only if the sender really stopped
                    // publishing something.
                    if (_busMode == EBusMode.MultiServer)
                    {
                        Guid[] ids;
                        if (RemoveFromPublishList(sender as DataConnector, message, out ids))
                        {
                            result = GetBroadcastSendRule(message, connections, sender);
                        }
                    }
                    break;
                case "GetPublishedRequest" :
                    // Answered at once through the TaskCompletionSource carried in the message:
                    // the distinct union of explicitly published ids over all DataConnectors, to
                    // which publish-all flags add nothing. No deliveries are returned.
                    var request = message.GetArgs<TaskCompletionSource<IEnumerable<Guid>>>();
                    if (request != null)
                        request.TrySetResult(connections.OfType<DataConnector>().SelectMany(c => c.PublishedProps.Keys).Distinct().ToArray());
                    break;
            }
            return result;
        }

        #region SubcribeRules

        /// <summary>
        /// Forwards a subscribe or unsubscribe only for ids that no connection is subscribed to,
        /// explicitly or through subscribe-all, and groups the ids so each publisher gets one
        /// message. Example: ids A and B, nobody subscribed, S1 publishes A, S2 publishes
        /// everything, S1 listed first: S1 gets [A], S2 gets [B]. Ids with no publisher are
        /// dropped, and a null id list returns null, so subscribe-all is never forwarded.
        /// </summary>
        private IEnumerable<DeliveryRule> GetSubscribeRules(List<DataConnector> connections, IBusConnection sender, IEnumerable<Guid> props, string messageType)
        {
            var servers = new Dictionary<DataConnector, List<Guid>>();
            if (props == null)
                return null;
            foreach (var prop in props)
            {
                if (!connections.Any(c => c.IsSubscribedAll || c.SubscribedProps.ContainsKey(prop)))
                {
                    var server = connections.FirstOrDefault(c => c.IsPublishedAllProps || c.PublishedProps.ContainsKey(prop));
                    if (server != null)
                    {
                        servers.AddOrUpdateCollection(server, prop);
                    }
                }
            }
            // The result is a lazy projection over the dictionary built above, and the original
            // sender stays the source of each rule.
            return servers.Select(d => new DeliveryRule(sender, d.Key, new Message<IEnumerable<Guid>>(messageType, d.Value)));
        }

        /// <summary>
        /// A null id list sets the subscribe-all flag and leaves the explicit list as it is; ids
        /// already present are skipped, and each new id is stored with the value 1.
        /// </summary>
        private void AddToSubscribeList(DataConnector dataConnector, IEnumerable<Guid> props)
        {
            if (dataConnector == null)
                return;

            if (props == null)
            {
                dataConnector.IsSubscribedAll = true;
            }
            else
            {
                var propsForSubscribe = new List<Guid>();
                foreach (var id in props)
                {
                    var isSubscribed = false;
                    if (!dataConnector.SubscribedProps.ContainsKey(id))
                    {
                        dataConnector.SubscribedProps.Add(id, 1);
                        isSubscribed = true;
                    }
                    if (isSubscribed)
                        propsForSubscribe.Add(id);
                }
            }
        }

        /// <summary>
        /// A null id list clears everything only when the connector is subscribed to all, and
        /// otherwise changes nothing; ids that are not currently subscribed are ignored.
        /// </summary>
        private void RemoveFromSubscribeList(DataConnector dataConnector, IEnumerable<Guid> props)
        {
            if (dataConnector == null)
                return;
            if (props != null)
            {
                var propsToUnsubscribeList = new List<Guid>();
                foreach (var id in props)
                {
                    if (dataConnector.SubscribedProps.Remove(id))
                    {
                        propsToUnsubscribeList.Add(id);
                    }
                }
            }
            else
            {
                if (dataConnector.IsSubscribedAll)
                {
                    dataConnector.SubscribedProps.Clear();
                    dataConnector.IsSubscribedAll = false;
                }
            }
        }


        #endregion

        #region Publish\Unpublish

        /// <summary>
        /// Returns true only when something changed: at least one id not yet published, or the
        /// first switch to publish-all. propsForPublish holds just the newly added ids and stays
        /// null for publish-all, which GetClientSubscriptionInfo reads as all properties. Example:
        /// published {A}, request {A, B} gives true with [B].
        /// </summary>
        private bool AddToPublishList(DataConnector dataConnector, IEnumerable<Guid> props, out IEnumerable<Guid> propsForPublish)
        {
            bool needSendMessage = false;
            propsForPublish = null;
            if (dataConnector == null)
                return false;

            if (props != null)
            {
                var ids = new List<Guid>();
                foreach (var id in props)
                {
                    if (!dataConnector.PublishedProps.ContainsKey(id))
                    {
                        dataConnector.PublishedProps.Add(id, 1);
                        ids.Add(id);
                    }
                }
                needSendMessage = ids.Any();
                propsForPublish = ids;
            }
            else
            {
                if (!dataConnector.IsPublishedAllProps)
                {
                    dataConnector.IsPublishedAllProps = true;
                    needSendMessage = true;
                }
            }
            return needSendMessage;
        }

        private bool RemoveFromPublishList(DataConnector dataConnector, Message message, out Guid[] propssForUnpublish)
        {
            bool result = false;
            propssForUnpublish = null;
            if (dataConnector == null || message == null)
                return false;

            var ids = message.GetArgs<IEnumerable<Guid>>();
            if (ids != null)
            {
                // Removal runs inside the Where and is forced once by ToList, so each id is
                // removed once and only ids that were really published are returned.
                var removedIds = ids.Where(id => dataConnector.PublishedProps.Remove(id)).ToList();
                result = removedIds.Any();
                propssForUnpublish = removedIds.ToArray();
            }
            else if (dataConnector.IsPublishedAllProps)
            {
                dataConnector.IsPublishedAllProps = false;
                dataConnector.PublishedProps.Clear();
                result = true;
            }
            return result;
        }

        #endregion


        /// <summary>
        /// Builds one ValuesChanged message for each other DataConnector. Subscribe-all receivers
        /// get every non-null new and old value; the others get only values for their subscribed
        /// ids and are skipped when no new value matches, even if an old one does. Example: new
        /// values for A and B, receiver subscribed to B only: it gets [B].
        /// </summary>
        private IEnumerable<DeliveryRule> GetSendPropertyRule(IEnumerable<IBusConnection> connections, IBusConnection sender, Message message)
        {
            if (connections == null || sender == null || message == null)
                return null;

            var args = message.GetArgs<ValuesChangedArgs>();
            if (args == null)
                return null;

            var deliveryRules = new List<DeliveryRule>();

            var values = args.PropertyValues.WhereNotNull().ToList();
            var oldValues = args.OldPropertyValues.WhereNotNull().ToList();

            foreach (var busConnection in connections)
            {
                if (busConnection == sender)
                    continue;

                var dataContext = busConnection as DataConnector;
                if (dataContext == null)
                    continue;

                IEnumerable<PropertyValue> with, without;
                if (dataContext.IsSubscribedAll)
                {
                    with = values;
                    without = oldValues;
                }
                else
                {
                    with = values.Where(v => dataContext.SubscribedProps.ContainsKey(v.PropertyId)).ToArray();
                    if (!with.Any())
                        continue;
                    without = oldValues.Where(v => dataContext.SubscribedProps.ContainsKey(v.PropertyId)).ToArray();
                }
                // A new message for each receiver keeps each receiver's filtered arguments apart
                // while keeping the original message type.
                var valuesMessage = new Message<ValuesChangedArgs>(message.Type, new ValuesChangedArgs(with, without));

                deliveryRules.Add(new DeliveryRule(sender, busConnection, valuesMessage));
            }
            return deliveryRules;
        }

        #region Requests

        /// <summary>
        /// Splits the archive request by publishing server, sends each server its own DataRequest,
        /// and completes the caller's arguments once all partial tasks end. Items whose publisher
        /// is the requester itself, or that have no publisher, are dropped. Example: items for P1
        /// (S1), P2 (S2) and P3 (none) yield [P1] to S1 and [P2] to S2, and the reply holds both
        /// results.
        /// </summary>
        private IEnumerable<DeliveryRule> GetRequestDataRule(Message message, IBusConnection[] connections, IBusConnection sender)
        {
            var commonArgs = message.GetArgs<ArchiveRequestedArgs>();

            if (commonArgs == null)
                return null;

            //распределяем запросы по серверам
            var servers = new Dictionary<IBusConnection, List<RequestArchiveItem>>();
            foreach (var prop in commonArgs.RequestItems)
            {
                var server = FindServerByProp(prop.PropertyId, connections);
                if (server != null && server != sender)
                {
                    servers.AddOrUpdateCollection(server, prop);
                }
            }

            if (!servers.Any())
            {
                //если нет подходящих серверов - отдаём пустой ответ запрашивающему
                commonArgs.SetResponse(new PropertyValue[0]);
                return null;
            }

            var tasks = new List<Task<IEnumerable<PropertyValue>>>();
            var rules = new List<DeliveryRule>();
            foreach (var server in servers)
            {
                // Each partial request carries only this server's items with the original date
                // range, and its own Task is what the merge below waits on.
                var elementsArgs = new ArchiveRequestedArgs(server.Value, commonArgs.DateStart, commonArgs.DateEnd);

                var requestMessage = new Message<ArchiveRequestedArgs>("DataRequest", elementsArgs);

                rules.Add(new DeliveryRule(sender, server.Key, requestMessage));
                tasks.Add(elementsArgs.Task);
            }
            // Completes only after every partial request has finished. The answers are
            // concatenated in server order. A partial task that faults or is cancelled
            // contributes no values, and the caller's response is still set.
            Task.WhenAll(tasks).ContinueWith(t =>
            {
                var r = t.Exception;
                var res = new List<PropertyValue>();
                foreach (var task in tasks)
                {
                    if (task.Status == TaskStatus.RanToCompletion)
                        res.AddRange(task.Result);
                }
                commonArgs.SetResponse(res);
            });
            return rules;
        }

        /// <summary>
        /// Returns the first DataConnector in connection order that publishes the id explicitly or
        /// publishes everything, so an earlier publish-all connector wins over a later explicit
        /// publisher.
        /// </summary>
        private IBusConnection FindServerByProp(Guid propId, IEnumerable<IBusConnection> connections)
        {
            foreach (var connection in connections.OfType<DataConnector>())
            {
                if (connection.PublishedProps.ContainsKey(propId) || connection.IsPublishedAllProps)
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends a change request to every other DataConnector that publishes at least one of the
        /// changed ids, after null values are dropped; publish-all connectors get the full list and
        /// others only their own ids.
        /// </summary>
        private IEnumerable<DeliveryRule> GetChangeRequestRule(Message message, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            if (message == null || connections == null || sender == null)
                return null;

            var rules = new List<DeliveryRule>();
            var values = message.GetArgs<IEnumerable<PropertyValue>>().WhereNotNull().ToList();
            foreach (var connection in connections)
            {
                if (connection == sender)
                    continue;

                var dataContext = connection as DataConnector;
                if (dataContext == null)
                    continue;

                IEnumerable<PropertyValue> change;
                if (dataContext.IsPublishedAllProps)
                {
                    change = values;
                }
                else
                {
                    change = values.Where(v => v != null && dataContext.PublishedProps.ContainsKey(v.PropertyId)).ToArray();
                    if (!change.Any())
                        continue;
                }
                rules.Add(new DeliveryRule(sender, connection, new Message<IEnumerable<PropertyValue>>("PropertiesValueChangedRequest", change)));
            }
            return rules;
        }

        #endregion

        #region Broadcast Rule

        /// <summary>
        /// The same message instance goes to every connection except the sender, including
        /// connections that are not DataConnectors.
        /// </summary>
        private IEnumerable<DeliveryRule> GetBroadcastSendRule(Message message, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            var rules = new List<DeliveryRule>();
            if (connections == null)
                return rules;

            foreach (var connection in connections)
            {
                if (connection == sender)
                    continue;
                rules.Add(new DeliveryRule(sender, connection, message));
            }
            return rules;
        }

        #endregion

        /// <summary>
        /// On a new publication, it announces the added ids to everyone else and asks the publisher
        /// to start sending the ids that clients are already subscribed to. A null id list means
        /// publish-all.
        /// </summary>
        private IEnumerable<DeliveryRule> GetPublishRule(IEnumerable<Guid> props, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            List<DeliveryRule> rules = null;
            IEnumerable<Guid> propsForPublish;
            // Null is returned when the sender is not a DataConnector or added nothing new, for
            // example when it repeats a Publish of the same ids.
            if (AddToPublishList(sender as DataConnector, props, out propsForPublish))
            {
                var message = new Message<IEnumerable<Guid>>("Publish", propsForPublish);
                rules = new List<DeliveryRule>(GetBroadcastSendRule(message, connections, sender));
                // These rules have a client as source and the publisher as destination, so a new
                // server learns of subscriptions made before it began publishing.
                var subscribeRules = GetClientSubscriptionInfo(propsForPublish, connections, sender);
                rules.AddRange(subscribeRules);
            }
            return rules;
        }

        /// <summary>
        /// For publish-all (null props), clients subscribed to all are skipped and each other
        /// client sends its whole explicit list; otherwise each client sends the ids of props it
        /// has subscribed to explicitly. Clients with nothing to send get no rule.
        /// </summary>
        private IEnumerable<DeliveryRule> GetClientSubscriptionInfo(IEnumerable<Guid> props, IEnumerable<IBusConnection> connections, IBusConnection server)
        {
            if (connections == null || server == null)
                return null;

            var rules = new List<DeliveryRule>();
            foreach (var connection in connections)
            {
                var dc = connection as DataConnector;
                if (dc == null || dc == server)
                    continue;

                if (dc.IsSubscribedAll && props == null)
                    continue;

                var ids = props == null
                    ? dc.SubscribedProps.Keys.ToArray()
                    : props.Where(p => dc.SubscribedProps.ContainsKey(p)).ToArray();

                if (!ids.Any())
                    continue;

                rules.Add(new DeliveryRule(connection, server, new Message<IEnumerable<Guid>>("Subscribe", ids)));
            }
            return rules;
        }

        #endregion
    }
}
