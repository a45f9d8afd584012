/*
 * Routes messages between the connections of a bus. Rule picks a handler by message type and
 * returns delivery rules, each naming a sender, a receiver and a message; it sends nothing itself.
 * Each DataConnector holds its own state: the SubscribedProps and PublishedProps sets and the
 * IsSubscribedAll and IsPublishedAllProps flags. Subscribe, Unsubscribe, Publish and Unpublish
 * first update the sender's state and only then build rules, so the rules carry only what changed.
 * Value changes are filtered by the receivers' subscriptions, while subscribe, unsubscribe, data
 * and change requests are filtered by the receivers' publications, and every access to those sets
 * here is made under a lock on the set itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;

using MinoVel.Core.Bus.Common;
using MinoVel.Entities;
using MinoVel.Infrastructure.Bus.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Data
{
    /// <summary>
    /// Шина обмена данных с сервером
    /// </summary>
    public sealed partial class DataBus : IMessageManager
    {
        #region Поля

        /// <summary>
        /// Регистратор
        /// </summary>
        private readonly ILog _logger;

        /// <summary>
        /// Имя шины
        /// </summary>
        private readonly string _name;

        #endregion

        #region Свойства

        /// <summary>
        /// Returns the name given to the constructor; the backing field is readonly, so it never
        /// changes afterwards.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        #endregion

        #region Конструкторы

        public DataBus(string name)
        {
            // The logger name embeds the bus name so that log lines from several buses can be told
            // apart; for a bus named Main it is DataBus[Main].
            _logger = LogManager.GetLogger(string.Format("DataBus[{0}]", name));
            _name = name;
        }

        #endregion

        /// <summary>
        /// Returns the delivery rules for one incoming message. It returns null when message or
        /// connections is null, when the type is not one handled below, or when the chosen handler
        /// has nothing to do, so both null and an empty list can come back.
        /// </summary>
        public IEnumerable<DeliveryRule> Rule(
            Message message, IBusConnection[] connections, IBusConnection sender)
        {
            if (message == null || connections == null)
                return null;

            // Stays null unless one of the cases below builds a list.
            List<DeliveryRule> rule = null;
            switch (message.Type)
            {
                case "PropertyValueChanged":
                    // A message without a Value collection leaves rule null.
                    var propVal = message.Data.GetCollection<PropertyValue>("Value");
                    if (propVal != null)
                        rule = GetSendPropertyRule(propVal.ToArray(), connections, sender);
                    break;

                case "Subscribe":
                    Guid[] propsIdForSubscribe;
                    // The sender is cast to DataConnector, so any other connection type makes
                    // AddToSubscribeList return false and nothing is forwarded; the out array
                    // holds only the ids whose subscription is new or forced.
                    if (AddToSubscribeList(sender as DataConnector, message, out propsIdForSubscribe))
                        rule = GetSubscribePropertyRule(message, connections, sender, propsIdForSubscribe);
                    break;

                case "Unsubscribe":
                    Guid[] propsIdForUnsubscribe;
                    // Only ids that were really removed from the sender's subscriptions are
                    // forwarded, so repeating an Unsubscribe produces no rule.
                    if (RemoveFromSubscribeList(sender as DataConnector, message, out propsIdForUnsubscribe))
                        rule = GetUnsubscribePropertyRule(propsIdForUnsubscribe, connections, sender);
                    break;

                case "DataRequest":
                    var dateStart = message.Data.GetObject<DateTime?>("DateStart");
                    var dateEnd = message.Data.GetObject<DateTime?>("DateEnd");
                    var records = message.Data.GetCollection<RequestArchiveItem>("Value");

                    // Both dates and the item list must be present, but only the items' property
                    // ids are used to pick the target; the original message, dates included, is
                    // forwarded unchanged.
                    if (dateStart != null && dateEnd != null && records != null)
                    {
                        rule = GetRequestDataRule(
                            records.Select(i => i.PropertyId).ToArray(), message, connections, sender);
                    }

                    break;

                case "PropertiesValueChangedRequest":
                    // GetChangeRequestRule does all the work here, reading ConnectionId and Value
                    // from the message itself.
                    rule = GetChangeRequestRule(message, connections, sender);
                    break;

                case "SubscribeResponse":
                case "DataResponse":
                    // Responses are routed back by ConnectionId to a single connection, with the
                    // message unchanged; a missing or unknown id leaves rule null.
                    var connectionId = message.Data.GetString("ConnectionId");
                    if (connectionId != null)
                    {
                        var conection = connections.FirstOrDefault(c => c.Id == connectionId);
                        if (conection != null)
                        {
                            rule = new List<DeliveryRule>
                            {
                                new DeliveryRule(sender, conection, message)
                            };
                        }
                    }
                    break;

                case "Publish":
                    Guid[] propsIdForPublish;                    
                    if (AddToPublishList(sender as DataConnector, message, out propsIdForPublish))
                    {
                        // Value is overwritten with just the newly published ids before the
                        // broadcast. For a publish-all request the out array is null, so Value
                        // becomes null.
                        message.Data.AddOrUpdate("Value", propsIdForPublish);
                        // The broadcast reaches every other connection, not only data connectors,
                        // and the rules returned by GetClientSubscriptionInfo for the same ids are
                        // appended after it.
                        rule = new List<DeliveryRule>(GetBroadcastSendRule(message, connections, sender));
                        var subscribiersInfoRules = GetClientSubscriptionInfo(propsIdForPublish, connections, sender);
                        rule.AddRange(subscribiersInfoRules);
                    }
                    break;

                case "Unpublish":
                    Guid[] propsIdForUnpublish;
                    if (RemoveFromPublishList(sender as DataConnector, message, out propsIdForUnpublish))
                    {
                        // As with Publish, receivers see only the ids that really stopped being
                        // published, or null for an unpublish-all.
                        message.Data.AddOrUpdate("Value", propsIdForUnpublish);
                        rule = new List<DeliveryRule>(GetBroadcastSendRule(message, connections, sender));
                    }
                    break;

                case "GetPublishedRequest":
                    rule = GetPublishedPropsResponsesRule(message, connections, sender);
                    break;
            }
            return rule;
        }


        #region Добавление/удаление в внутренних списках

        /// <summary>
        /// Records the sender's subscription and reports through propsForSubs which ids must be
        /// forwarded; it returns true when there is something to forward. A null Value means
        /// subscribe to everything: it sets IsSubscribedAll, leaves propsForSubs null, and returns
        /// true only the first time or when Forcibly is set.
        /// </summary>
        private bool AddToSubscribeList(DataConnector dataConnector, Message message, out Guid[] propsForSubs)
        {
            bool isSend = false;
            propsForSubs = null;

            if (dataConnector == null || message == null)
                return false;

            var propertyId = message.Data.GetCollection<Guid>("Value");
            bool isForced = message.Data.GetBoolOrFalse("Forcibly");

            if (propertyId == null)
            {
                if (!dataConnector.IsSubscribedAll || isForced)
                {
                    dataConnector.IsSubscribedAll = true;
                    isSend = true;
                }
            }
            else
            {
                // Example: already subscribed to A, a request for [A, B] gives [B], and with
                // Forcibly it gives [A, B]. A duplicate B in one request is added once and, unless
                // forced, reported once, because the second Contains check finds it.
                var data = new List<Guid>();
                lock (dataConnector.SubscribedProps)
                {
                    foreach (var id in propertyId)
                    {
                        bool isChanged = false;
                        if (!dataConnector.SubscribedProps.Contains(id))
                        {
                            dataConnector.SubscribedProps.Add(id);
                            isChanged = true;
                        }

                        if (isChanged || isForced)
                            data.Add(id);
                    }
                }
                // An empty result, from an empty request or from ids that are all already held,
                // returns false.
                isSend = data.Any();
                propsForSubs = data.ToArray();
            }
            return isSend;
        }

        /// <summary>
        /// With a Value list, only ids that were really in SubscribedProps are reported, so
        /// duplicates and unknown ids drop out. A null Value cancels subscribe-all and leaves
        /// propsForUnsubs null, so GetUnsubscribePropertyRule later receives null and builds no
        /// rule.
        /// </summary>
        private bool RemoveFromSubscribeList(DataConnector dataConnector, Message message, out Guid[] propsForUnsubs)
        {
            propsForUnsubs = null;

            if (dataConnector == null || message == null)
                return false;

            bool isSend = false;

            var propertyId = message.Data.GetCollection<Guid>("Value");
            if (propertyId != null)
            {
                var data = new List<Guid>();
                lock (dataConnector.SubscribedProps)
                {
                    foreach (var id in propertyId)
                    {
                        if (dataConnector.SubscribedProps.Remove(id))
                            data.Add(id);
                    }   
                }                

                propsForUnsubs = data.ToArray();
                isSend = data.Any();
            }
            else
            {
                // When the sender was not subscribed to everything, a null Value changes nothing
                // and returns false.
                if (dataConnector.IsSubscribedAll)
                {
                    isSend = true;                    
                    lock (dataConnector.SubscribedProps)
                    {
                        // Clearing the set as well means that explicit ids added during
                        // subscribe-all are dropped too.
                        dataConnector.SubscribedProps.Clear();
                    }
                    dataConnector.IsSubscribedAll = false;
                }
            }
            return isSend;
        }

        /// <summary>
        /// Follows the subscription pattern but has no Forcibly: only ids not yet in PublishedProps
        /// are added and reported, and a null Value sets IsPublishedAllProps once, returning false
        /// when it is already set.
        /// </summary>
        private bool AddToPublishList(DataConnector dataConnector, Message message, out Guid[] propsForPublish)
        {
            bool isSend = false;
            propsForPublish = null;

            if (dataConnector == null || message == null)
                return false;

            var propertyId = message.Data.GetCollection<Guid>("Value");
            if (propertyId != null)
            {
                lock (dataConnector.PublishedProps)
                {
                    var data = new List<Guid>();
                    foreach (var id in propertyId)
                        if (!dataConnector.PublishedProps.Contains(id))
                        {
                            dataConnector.PublishedProps.Add(id);
                            data.Add(id);
                        }

                    isSend = data.Any();
                    propsForPublish = data.ToArray();
                }
            }
            else if (!dataConnector.IsPublishedAllProps)
            {
                dataConnector.IsPublishedAllProps = true;
                isSend = true;
            }
            return isSend;
        }

        private bool RemoveFromPublishList(DataConnector dataConnector, Message message, out Guid[] propssForUnpublish)
        {
            bool isSend = false;
            propssForUnpublish = null;

            if (dataConnector == null || message == null)
                return false;

            var propertyId = message.Data.GetCollection<Guid>("Value");
            if (propertyId != null)
            {
                lock (dataConnector.PublishedProps)
                {
                    // Remove runs as the Where predicate, so the check and the removal are one
                    // step, and ToList forces it to run while the lock is held. Example: with {A}
                    // published, a request for [A, A, C] gives [A], because the second Remove of A
                    // and the Remove of C both return false.
                    var data = propertyId.Where(id => dataConnector.PublishedProps.Remove(id)).ToList();
                    isSend = data.Any();
                    propssForUnpublish = data.ToArray();
                }
            }
            else if (dataConnector.IsPublishedAllProps)
            {
                // Leaving publish-all also empties the explicit list, and the result is true with
                // a null id array.
                dataConnector.IsPublishedAllProps = false;
                lock (dataConnector.PublishedProps)
                {
                    dataConnector.PublishedProps.Clear();
                }
                isSend = true;
            }
            return isSend;
        }
        #endregion

        #region Обработки сообщений


        /// <summary>
        /// Возвращает правило оповещения соединений о изменении значениий св-в
        /// </summary>
        private List<DeliveryRule> GetSendPropertyRule(
            PropertyValue[] values, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            //пришло обновление данных по свойствам,
            //подготавливаем данные по какой-то логике
            if (values == null || connections == null || sender == null)
                return null;

            var rule = new List<DeliveryRule>();

            // Each data connector other than the sender gets its own PropertyValueChanged message.
            // It holds all values when the connector is subscribed to everything, and otherwise
            // only values whose PropertyId it subscribed to. Example: values for A, B and C and a
            // receiver subscribed to {B} give one value, B.
            foreach (var connection in connections)
            {
                if (connection == sender)
                    continue;

                var dataContext = connection as DataConnector;

                if (dataContext == null)//не является клиентом данных
                    continue;

                PropertyValue[] filteredValues;
                if (dataContext.IsSubscribedAll)
                    filteredValues = values;
                else
                {
                    lock (dataContext.SubscribedProps)
                    {
                        filteredValues = values.Where(v => dataContext.SubscribedProps.Contains(v.PropertyId)).ToArray();

                        // A receiver with no matching values is skipped; the continue also
                        // releases the lock, since lock is let go on any exit from its block.
                        if (!filteredValues.Any())
                            continue;
                    }
                }

                _logger.DebugFormat(
                "Отправка данных подключению {0} от подключения {1}, количество записей:{2}",
                sender.DisplayName, connection.DisplayName, filteredValues.Length);

                // A fresh message is built rather than forwarding the incoming one, because its
                // Value differs for each receiver.
                rule.Add(new DeliveryRule(sender, connection, 
                    new Message("PropertyValueChanged", 
                        new DynamicData { { "Value", filteredValues} }, null, 1, 1)));
            }
            return rule;
        }

        private List<DeliveryRule> GetSubscribePropertyRule(
            Message message, IEnumerable<IBusConnection> connections, IBusConnection sender, Guid[] propertyIds)
        {
            bool isForced = message.Data.GetBoolOrFalse("Forcibly");
            // Null ids pass only when Forcibly is set, and an empty array never passes. Example: a
            // subscribe-all request without Forcibly arrives with null ids and returns null, while
            // the same request with Forcibly goes on.
            if (propertyIds == null && !isForced || propertyIds != null && !propertyIds.Any())
                return null;

            var rule = new List<DeliveryRule>();

            //Если в данных содержится идентификатор соединения, то указанное соединение является организатором,
            //отправляем сообщение только ему
            var receiver = message.Data.GetString("ConnectionId");
            // When ConnectionId names a connection, the original message goes to it alone; if no
            // connection has that id the failure is only logged and the list stays empty.
            if (!string.IsNullOrEmpty(receiver))
            {
                var conection = connections.FirstOrDefault(c => c.Id == receiver);
                if (conection != null)
                {
                    _logger.DebugFormat(
                        "Отправляем запрос на подписку свойств от {0} к {1}, количество свойств: {2}",
                        sender.DisplayName, conection.DisplayName,
                        propertyIds != null ? propertyIds.Length.ToString() : "все");
                    rule.Add(new DeliveryRule(sender, conection, message));
                }
                else
                {
                    _logger.DebugFormat(
                        "Не удалось отправить запрос на подписку свойств от {0} к {1}, количество свойств {2}. " +
                        "Причина : не удалось найти получателя {1}", 
                        sender.DisplayName, receiver,
                        propertyIds != null ? propertyIds.Length.ToString() : "все");
                }

            }
            else
            {

                foreach (var connection in connections)
                {
                    if (connection == sender)
                        continue;

                    var dataContext = connection as DataConnector;

                    if (dataContext == null)//не является клиентом данных
                        continue;

                    // filteredProps stays null for a subscribe-all request, which is then sent to
                    // every data connector with a null Value. Otherwise a connector that publishes
                    // everything gets all the ids, and any other gets only the ids it publishes
                    // and is skipped when there are none.
                    Guid[] filteredProps = null;
                    if (propertyIds != null)
                        if (dataContext.IsPublishedAllProps)
                            filteredProps = propertyIds;
                        else
                            lock (dataContext.PublishedProps)
                            {
                                filteredProps = propertyIds.Where(p => dataContext.PublishedProps.Contains(p)).ToArray();
                            }

                    if (filteredProps == null || filteredProps.Any())
                    {
                        _logger.DebugFormat(
                            "Отправляем запрос на подписку свойств от {0} к {1}, количество свойств: {2}",
                            sender.DisplayName, dataContext.DisplayName,
                            filteredProps != null ? filteredProps.Length.ToString() : "все");

                        rule.Add(new DeliveryRule(sender, dataContext,
                            new Message("Subscribe",
                                new DynamicData { { "Value", filteredProps } }, null, 1, 1)));
                    }
                }
            }

            return rule;
        }

        /// <summary>
        /// Возвращает правило отписки для свойств
        /// </summary>
        private List<DeliveryRule> GetUnsubscribePropertyRule(
            Guid[] propertyIds, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            // Null or empty ids give null.
            if (propertyIds == null || !propertyIds.Any())
                return null;
            
            var rule = new List<DeliveryRule>();

            foreach (var connection in connections)
            {
                if (connection == sender)
                    continue;

                var dataContext = connection as DataConnector;

                if (dataContext == null)//не является клиентом данных
                    continue;

                Guid[] filteredProps;
                // Only publishers of at least one of the ids receive an Unsubscribe, each listing
                // just the ids it publishes.
                if (dataContext.IsPublishedAllProps)
                    filteredProps = propertyIds;
                else
                    lock (dataContext.PublishedProps)
                    {
                        filteredProps = propertyIds.Where(p => dataContext.PublishedProps.Contains(p)).ToArray();
                    }

                if (filteredProps.Any())
                    rule.Add(new DeliveryRule(sender, connection, 
                        new Message("Unsubscribe", 
                            new DynamicData { { "Value", filteredProps } }, null, 1, 1)));
            }
            return rule;
        }

        /// <summary>
        /// Возвращает правило для запроса данных у клиентов
        /// </summary>
        private List<DeliveryRule> GetRequestDataRule(
            Guid[] propertyIds, Message m, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            if (propertyIds == null)
                return null;

            var rule = new List<DeliveryRule>();

            var receiver = m.Data.GetString("ConnectionId");
            // With a ConnectionId the request goes only to that connection, and an unknown id
            // gives an empty list.
            if (!string.IsNullOrEmpty(receiver))
            {
                var conection = connections.FirstOrDefault(c => c.Id == receiver);
                if (conection != null)
                {
                    rule.Add(new DeliveryRule(sender, conection, m));
                }
            }
            else
            {
                // Picks at most one provider: the first data connector in enumeration order, other
                // than the sender, that publishes everything or publishes every requested id, and
                // the break ends the search there. Example: for ids [A, B], a connector publishing
                // {A} is passed over and one publishing {A, B, C} is chosen. An empty id array
                // skips every connection and returns an empty list.
                foreach (var connection in connections)
                {
                    if (connection == sender || !propertyIds.Any())
                        continue;

                    var dataContext = connection as DataConnector;
                    if (dataContext == null) // не является клиентом данных
                        continue;

                    if (!dataContext.IsPublishedAllProps)
                    {
                        lock (dataContext.PublishedProps)
                        {
                            var checkResult = true;//Защита для того чтобы выбрать одного клиента

                            foreach (var id in propertyIds)
                            {
                                // All over PublishedProps is true only when no entry equals id, so
                                // a single unpublished id rules this connector out.
                                if (dataContext.PublishedProps.All(r => r != id))
                                //Класиент не публикует все свойства и данное свойсвто не публикуется
                                {
                                    checkResult = false;
                                    break;
                                }
                            }

                            if (!checkResult)
                                continue;
                        }
                    }

                    rule.Add(new DeliveryRule(sender, connection, m));
                    break;
                }
            }
            return rule;
        }

        /// <summary>
        /// Возвращает правило обработки запроса в пользу клиента CalcApi 
        /// </summary>
        private List<DeliveryRule> GetChangeRequestRule(
            Message message, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            if (message == null || connections == null || sender == null)
                return null;

            var rule = new List<DeliveryRule>();
            //Если в данных содержится идентификатор соединения, то указанное соединение является организатором,
            //отправляем сообщение только ему
            var receiver = message.Data.GetString("ConnectionId");
            // When ConnectionId names a connection, the request goes to it alone, unchanged, and
            // the list is returned at once, even when it is empty because no connection has that
            // id.
            if (!string.IsNullOrEmpty(receiver))
            {
                var conn = connections.FirstOrDefault(c => c.Id == receiver);
                if (conn != null)
                {
                    rule.Add(new DeliveryRule(sender, conn, message));
                }
                return rule;
            }

            var propsValue = message.Data.GetCollection<PropertyValue>("Value");
            // A missing Value yields null, not an empty list.
            if (propsValue == null)
                return null;
            var props = propsValue.ToArray();
            foreach (var connection in connections)
            {
                if (connection == sender)
                    continue;

                var dataContext = connection as DataConnector;
                if (dataContext == null) // не является клиентом данных
                    continue;

                PropertyValue[] filteredValues;
                // The filtering mirrors GetSendPropertyRule but uses PublishedProps, so a
                // requested change reaches only the connectors that publish the property, and a
                // connector with no matching values is skipped.
                if (dataContext.IsPublishedAllProps)
                    filteredValues = props;
                else
                {
                    lock (dataContext.PublishedProps)
                    {
                        filteredValues = props.Where(
                            v => dataContext.PublishedProps.Any(s => s == v.PropertyId)).ToArray();

                        if (!filteredValues.Any())
                            continue;
                    }
                }

                _logger.DebugFormat(
                    "Отправка данных подключению {0} от подключения {1}, количество записей:{2}",
                    sender.DisplayName, connection.DisplayName, filteredValues.Length);

                rule.Add(new DeliveryRule(sender, connection,
                    new Message("PropertiesValueChangedRequest",
                        new DynamicData { { "Value", filteredValues } }, null, 1, 1)));
            }
            return rule;

        }

        /// <summary>
        /// Every connection except the sender gets a rule carrying the same message object,
        /// including connections that are not DataConnector; null connections give an empty list
        /// rather than null.
        /// </summary>
        private List<DeliveryRule> GetBroadcastSendRule(
            Message message, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            var rule = new List<DeliveryRule>();
            if(connections != null)
            {
                foreach (var connection in connections)
                    if (connection != sender)
                        rule.Add(new DeliveryRule(sender, connection, message));
            }
            return rule;
        }

        /// <summary>
        /// Возвращает правило отправки сообщений о публикуемых всеми клиентами свойств запросчику
        /// </summary>
        private List<DeliveryRule> GetPublishedPropsResponsesRule(
            Message message, IEnumerable<IBusConnection> connections, IBusConnection sender)
        {
            // Each data connector's published ids are copied with ToArray under its lock, so later
            // changes to the set do not alter the responses. The sender itself is included if it
            // is a DataConnector with published ids. A connector whose set is empty is left out,
            // even when IsPublishedAllProps is set.
            var publishedInfo = new List<Tuple<IBusConnection, IEnumerable<Guid>>>();
            if(connections != null)
            {
                foreach (var connection in connections.OfType<DataConnector>())
                {
                    lock (connection.PublishedProps)
                    {
                        if (connection.PublishedProps.Any())
                            publishedInfo.Add(new Tuple<IBusConnection, IEnumerable<Guid>>(connection, connection.PublishedProps.ToArray()));
                    }
                }
            }

            var rule = new List<DeliveryRule>();
            // Each response is addressed from the publisher to the requester and carries the
            // request's Id, its index i and publishedInfo.Count. Example: two publishers give
            // indices 0 and 1 of 2. With no publishers the list is empty and the requester gets
            // nothing.
            for (var i = 0; i < publishedInfo.Count; i++)
            {
                var info = publishedInfo[i];
                var dynamicData = new DynamicData("Value", info.Item2);
                var msg = new Message("GetPublishedResponse", dynamicData, message.Id, i, publishedInfo.Count);
                rule.Add(new DeliveryRule(info.Item1, sender, msg));
            }
            return rule;
        }

        #endregion
    }
}
