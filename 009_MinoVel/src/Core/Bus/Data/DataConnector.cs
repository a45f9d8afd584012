/*
 * Carries a bus connector's data traffic. Outgoing calls wrap property ids, values or archive
 * queries into typed messages under a "Value" key and hand them to RaiseSendMessage, while
 * OnMessageReceived dispatches incoming messages by their type string to overridable hooks or to
 * the publish events. Request and reply are tied together by message id: the Subscribe and
 * DataRequest branches answer with the incoming message's id, which RequestArchive waits for
 * through WaitFor and GetPublishedPropertiesRequest through WaitAndHandle. PublishedProps and
 * IsPublishedAllProps decide which ids SendProperties announces before it sends values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Bus.Common;
using MinoVel.Entities;
using MinoVel.Infrastructure.Bus.Common;
using MinoVel.Infrastructure.Bus.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Data
{
    /// <summary>
    /// Коннектор, предназначенный для потребления данных или для передачи данных
    /// </summary>
    public abstract class DataConnector : BusConnectionBase
    {
        /// <summary>
        /// Both id lists start empty, so the lock in UnsubscribeAll and the Contains check in
        /// SendProperties work before anything has been added.
        /// </summary>
        protected DataConnector(string name, string id = null)
            : base(name, id)
        {
            SubscribedProps = new List<Guid>();
            PublishedProps = new List<Guid>();
        }

        internal List<Guid> SubscribedProps { get; set; }
        public bool IsSubscribedAll { get; internal set; }

        /// <summary>
        /// Unless IsPublishedAllProps is set, SendProperties treats an id missing from this list as
        /// new and publishes it ahead of its value.
        /// </summary>
        internal List<Guid> PublishedProps { get; set; }
        public bool IsPublishedAllProps { get; internal set; }

        #region 8) Обработка входящих сообщений

        /// <summary>
        /// A null message or sender, and any type not listed in the switch, is dropped with no
        /// reply and no error.
        /// </summary>
        protected override void OnMessageReceived(Message message, IBusConnection sender)
        {
            if (message == null || sender == null)
                return;

            IEnumerable<PropertyValue> values;

            switch (message.Type)
            {
                // Pushed changes and the answer to this connector's own Subscribe carry the same
                // PropertyValue list, so both reach OnValuesChanged; a missing Value list is
                // ignored.
                case "PropertyValueChanged":
                case "SubscribeResponse":
                    #region PropertyValueChanged and SubscribeResponse messages

                    values = message.Data.GetCollection<PropertyValue>("Value");
                    if (values != null)
                        OnValuesChanged(values, sender.Id);
                    return;
                #endregion

                case "Subscribe":
                    #region Subscribe message
                    // The requested ids, possibly null, go to the override; only a non-empty
                    // result is answered, so the default empty array sends nothing back.
                    values = OnPropertiesSubscribed(message.Data.GetCollection<Guid>("Value"), sender.Id);
                    if (values != null && values.Any())
                    {
                        var resp = new DynamicData
                        {
                            {"ConnectionId", sender.Id},
                            {"Value", values}
                        };
                        // Reusing the incoming message id lets the subscriber match this reply to
                        // its request.
                        RaiseSendMessage(new Message("SubscribeResponse", resp, message.Id));
                    }
                    return;
                #endregion

                case "Unsubscribe":
                    #region Unsubscribe message

                    OnPropertiesUnsubscribed(message.Data.GetCollection<Guid>("Value"), sender.Id);
                    return;
                #endregion

                case "DataRequest":
                    #region DataRequest message

                    var ds = message.Data.GetObject<DateTime?>("DateStart");
                    var de = message.Data.GetObject<DateTime?>("DateEnd");
                    var arch = message.Data.GetCollection<RequestArchiveItem>("Value");
                    // All three fields must be present, and an empty item list also returns here;
                    // in both cases no DataResponse is sent, so a RequestArchive waiting on the
                    // other side gets no reply.
                    if (ds != null && de != null && arch != null)
                    {
                        var archItems = arch.ToArray();
                        if (!archItems.Any()) return;
                        values = OnDataRequested(archItems, ds.Value, de.Value);
                        var resp = new DynamicData
                        {
                            {"Value", values},
                            {"ConnectionId", sender.Id}
                        };
                        // Sent under the request's id, which is the id RequestArchive waits for.
                        RaiseSendMessage(new Message("DataResponse", resp, message.Id));
                    }
                    return;
                #endregion

                case "PropertiesValueChangedRequest":
                    #region PropertiesValueChangedRequest

                    var v = message.Data.GetCollection<PropertyValue>("Value");
                    // Unlike the subscribe branches, a missing list is not filtered out but
                    // reaches the override as null.
                    OnValuesChangeRequested(v == null ? null : v.ToArray(),
                        sender.Id);
                    return;
                #endregion

                case "Unpublish":
                    #region Unpublish

                    var idsUnp = message.Data.GetCollection<Guid>("Value");
                    // Ids are null when the message has no Value list, so handlers of
                    // PropertiesUnpublished and PropertiesPublished must allow for null.
                    OnUnpublishProperties(idsUnp == null ? null : idsUnp.ToArray(), sender.Id);
                    return;
                #endregion
                case "Publish":
                    #region Publish

                    var ids = message.Data.GetCollection<Guid>("Value");
                    OnPublishProperties(ids == null ? null : ids.ToArray(), sender.Id);
                    return;
                #endregion
            }
        }
        #endregion

        #region 7) Взаимодействие с данными (Получение, Запросы)

        /// <summary>
        /// Подписаться на указанные параметры
        /// </summary>
        public virtual void SubscribeProperties(Guid[] propertyIds, DynamicData additionalInfo = null)
        {
            if (propertyIds == null || !propertyIds.Any())
                return;

            // The caller's own additionalInfo object receives the Value entry, overwriting any
            // Value it already held.
            var d = additionalInfo ?? new DynamicData();
            d.AddOrUpdate("Value", propertyIds);
            RaiseSendMessage(new Message("Subscribe", d));
        }

        /// <summary>
        /// Подписутся на все свойства
        /// </summary>
        public virtual void SubscribeAll(DynamicData additionalInfo = null)
        {
            var d = additionalInfo ?? new DynamicData();
            // A null Value is sent where SubscribeProperties would send an id list.
            d.AddOrUpdate("Value", null);
            RaiseSendMessage(new Message("Subscribe", d));
        }

        /// <summary>
        /// Событие срабатывает при изменении свойства в канале
        /// </summary>
        protected virtual void OnValuesChanged(IEnumerable<PropertyValue> values, string sender)
        { }


        /// <summary>
        /// Отписаться от указанных свойств
        /// </summary>
        public virtual void UnsubscribeProperties(IEnumerable<Guid> propertyIds)
        {
            if (propertyIds == null || !propertyIds.Any())
                return;

            RaiseSendMessage(new Message("Unsubscribe", new DynamicData { { "Value", propertyIds } }));
        }

        public virtual void UnsubscribeAll()
        {
            // Only the local list is cleared, under its own lock; no Unsubscribe message goes to
            // the bus.
            lock (SubscribedProps)
                SubscribedProps.Clear();
        }

        /// <summary>
        /// Запросить данные в архиве
        /// </summary>
        public virtual IEnumerable<PropertyValue> RequestArchive(IEnumerable<RequestArchiveItem> items, DateTime dateStart, DateTime dateEnd, DynamicData additionalInfo = null)
        {
            // A fresh id per call; the responder echoes it in its DataResponse, which is how
            // WaitFor finds the answer.
            Guid? mgid = Guid.NewGuid();
            var d = additionalInfo ?? new DynamicData();
            d.AddOrUpdate("DateStart", dateStart);
            d.AddOrUpdate("DateEnd", dateEnd);
            d.AddOrUpdate("Value", items);
            var m = new Message("DataRequest", d, mgid);
            RaiseSendMessage(m);

            // Waits, bounded by SyncOperationTimeout, for the message carrying mgid.
            var r = WaitFor(mgid.Value, SyncOperationTimeout);

            // No reply, or a reply of another type, gives null rather than an empty list, so
            // callers must check for null.
            if (r == null || m.Data == null)
                return null;

            if (r.Type != "DataResponse")
                return null;

            return r.Data.GetCollection<PropertyValue>("Value");
        }

        /// <summary>
        /// Событие происходит при запросе данных в архиве
        /// </summary>
        protected virtual IEnumerable<PropertyValue> OnDataRequested(IEnumerable<RequestArchiveItem> props, DateTime start, DateTime end)
        { return new PropertyValue[0]; }

        /// <summary>
        /// Отправляет запрос на смену параметров
        /// </summary>
        public virtual void SendPropertyChangedRequest(IEnumerable<PropertyValue> values, DynamicData additionalInfo = null)
        {
            if (values == null || !values.Any())
                return;
            var d = additionalInfo ?? new DynamicData();
            d.AddOrUpdate("Value", values);
            RaiseSendMessage(new Message("PropertiesValueChangedRequest", d));
        }

        /// <summary>
        /// Событие срабатывает при запросе изменения параметра
        /// </summary>
        protected virtual void OnValuesChangeRequested(PropertyValue[] values, string sender)
        { }

        /// <summary>
        /// Отправить свойства
        /// </summary>
        public void SendProperties(PropertyValue[] values)
        {
            if (values == null || !values.Any())
                return;

            // Example: values [A, null, B] with A already in PublishedProps: null is skipped,
            // Publish goes out with [B], then PropertyValueChanged with [A, B].
            var propVals = new List<PropertyValue>();
            var newPublished = new List<Guid>();

            foreach (var value in values)
            {
                if (value == null)
                    continue;

                if (!IsPublishedAllProps && !PublishedProps.Contains(value.PropertyId))
                    lock (PublishedProps)
                        newPublished.Add(value.PropertyId);

                propVals.Add(value);
            }

            // The Publish message is sent ahead of the values; an empty newPublished makes
            // PublishProperties return without sending. If every entry was null, an empty value
            // list is still sent.
            PublishProperties(newPublished.ToArray());
            RaiseSendMessage(new Message("PropertyValueChanged", new DynamicData{{"Value", propVals}}));
        }


        /// <summary>
        /// Опубликовать свойств в сервер
        /// </summary>
        public void PublishProperties(Guid[] propertyIds)
        {
            if (propertyIds == null || !propertyIds.Any())
                return;

            RaiseSendMessage(new Message("Publish", new DynamicData { { "Value", propertyIds } }));
        }

        /// <summary>
        /// Опубликоваться по всем свойствам
        /// </summary>
        public void PublishAllProperties()
        {
            // A Publish with no Value list, where PublishProperties would send explicit ids.
            RaiseSendMessage(new Message("Publish"));
        }

        /// <summary>
        /// Отменить публикацию свойств
        /// </summary>
        public void UnpublishProperties(Guid[] propertyIds)
        {
            if (propertyIds == null || !propertyIds.Any())
                return;

            RaiseSendMessage(new Message("Unpublish", new DynamicData { { "Value", propertyIds } }));
        }


        /// <summary>
        /// Отменить публикацию всех свойств
        /// </summary>
        public void UnpublishAllProperties()
        {
            RaiseSendMessage(new Message("Unpublish"));
        }



        #endregion





        #region 4) Действия, осуществляемые в ответ на действия шины данных

        /// <summary>
        /// Событие срабатывает после подписки на свойства
        /// </summary>
        protected virtual IEnumerable<PropertyValue> OnPropertiesSubscribed(IEnumerable<Guid> props, string sender)
        { return new PropertyValue[0]; }

        /// <summary>
        /// Событие срабатывает при отписке от свойств
        /// </summary>
        protected virtual void OnPropertiesUnsubscribed(IEnumerable<Guid> props, string sender)
        { }

        /// <summary>
        /// Происходит при публикации параметров 
        /// </summary>
        private void OnPublishProperties(Guid[] propIds, string sender)
        {
            // Copying the delegate first keeps a concurrent unsubscribe between the null check and
            // the call from causing a NullReferenceException.
            var h = PropertiesPublished;
            if (h != null) h(this, new PublishEventArgs { Ids = propIds, Sender = sender });
        }

        /// <summary>
        /// Происходит при публикации параметров 
        /// </summary>
        public event EventHandler<PublishEventArgs> PropertiesPublished;

        /// <summary>
        /// Срабатывает при отмене публикации параметров 
        /// </summary>
        private void OnUnpublishProperties(Guid[] propIds, string sender)
        {
            var h = PropertiesUnpublished;
            if (h != null) h(this, new PublishEventArgs { Ids = propIds, Sender = sender });
        }

        /// <summary>
        /// Происходит при отмене публикации параметров 
        /// </summary>
        public event EventHandler<PublishEventArgs> PropertiesUnpublished;
        #endregion

        #region 4) Запросы
        /// <summary>
        /// Returns at once; the callback runs later with the replying connection's id and the
        /// reply's Value ids, and is skipped when the reply passed in is null.
        /// </summary>
        public void GetPublishedPropertiesRequest(Action<string, IEnumerable<Guid>> callback)
        {
            var mgid = Guid.NewGuid();
            var m = new Message("GetPublishedRequest", mgid: mgid);
            RaiseSendMessage(m);

            WaitAndHandle(mgid, (m2, s2) =>
            {
                if (m2 == null) return;
                var ids = m2.Data.GetCollection<Guid>("Value");
                callback(s2.Id, ids);
            });
        }

        #endregion
    }
}
