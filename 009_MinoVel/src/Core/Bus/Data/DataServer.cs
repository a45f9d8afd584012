using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.Bus.Common;
using MinoVel.Infrastructure.Bus.Data;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Data
{
    /// <summary>
    /// Передача данных между клиентским приложением и сервером, серверная сторона
    /// </summary>
    public class DataServer : DataConnector, IDataServer
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="name">Уникальное имя приложения</param>
        public DataServer(string name) : base(name, null) { }

        /// <summary>
        /// Событие подписки
        /// </summary>
        public event EventHandler<PropertiesSubscribedEventArgs> PropertiesSubscribed;
        IEnumerable<MinoVel.Entities.PropertyValue> RaisePropertiesSubscribed(IEnumerable<Guid> propertyIds, string sender)
        {
            var handler = PropertiesSubscribed;
            // All handlers see this one args object. A handler puts the reply values into it, and
            // the values are returned after every handler has run.
            var args = new PropertiesSubscribedEventArgs(propertyIds, sender, (DynamicData)null);

            if (handler != null)
                handler(this, args);

            // These values go back to the base connector as the answer to the subscription. With
            // no handler, the answer is whatever the args object holds by itself.
            return args.Values;
        }

        /// <summary>
        /// Событие отписки
        /// </summary>
        public event EventHandler<PropertiesUnsubscribedEventArgs> PropertiesUnsubscribed;
        void RaisePropertiesUnsubscribed(IEnumerable<Guid> propertyIds, string sender)
        {
            var handler = PropertiesUnsubscribed;
            if (handler != null)
                handler(this, new PropertiesUnsubscribedEventArgs(propertyIds ?? new List<Guid>(), sender));
        }

        /// <summary>
        /// Событие запроса архива
        /// </summary>
        public event EventHandler<ArchiveRequestedEventArgs> DataRequested;
        IEnumerable<MinoVel.Entities.PropertyValue> RaiseDataRequested(IEnumerable<RequestArchiveItem> propertyIds, DateTime start, DateTime end)
        {
            // The args object is built before the handler is read, so a handler can put the
            // archive result into it. Start and end are passed on without any range check.
            var args = new ArchiveRequestedEventArgs(propertyIds, start, end);

            var handler = DataRequested;
            if (handler != null)
                handler(this, args);

            // The result is whatever the handlers left in the args, or the object's own value when
            // no handler ran.
            return args.Result;
        }       

        /// <summary>
        /// Действия при произведении подписки.
        /// </summary>
        /// <param name="props">Идентификаторы сигналов.</param>
        /// <param name="sender">Объект-источник.</param>
        protected override IEnumerable<MinoVel.Entities.PropertyValue> OnPropertiesSubscribed(IEnumerable<Guid> props, string sender)
        {
            return RaisePropertiesSubscribed(props, sender);
        }

        /// <summary>
        /// Действия при произведении отписки.
        /// </summary>
        /// <param name="props">Идентификаторы сигналов.</param>
        /// <param name="sender">Объект-источник.</param>
        protected override void OnPropertiesUnsubscribed(IEnumerable<Guid> props, string sender)
        {
            RaisePropertiesUnsubscribed(props, sender);
        }

        /// <summary>
        /// Действия при запросе архивных данных.
        /// </summary>
        /// <param name="props">Идентификаторы сигналов.</param>
        /// <param name="start">Начало периода.</param>
        /// <param name="end">Окончание периода.</param>
        protected override IEnumerable<MinoVel.Entities.PropertyValue> OnDataRequested(IEnumerable<RequestArchiveItem> props, DateTime start, DateTime end)
        {
            return RaiseDataRequested(props, start, end);
        }

        /// <summary>
        /// Событие, возникающее при запросе на изменение значения сигнала.
        /// </summary>
        public event EventHandler<ValuesEventArgs> ChangeValuesRequesting;
        void RaiseChangeValuesRequesting(IEnumerable<MinoVel.Entities.PropertyValue> propertyValues, string serverId)
        {
            // With no subscribers, change requests are ignored and nothing answers them here.
            if (ChangeValuesRequesting != null)
            {
                ChangeValuesRequesting(this, new ValuesEventArgs(propertyValues, serverId));
            }
        }

        /// <summary>
        /// Действия при запросе значения сигнала с сервера.
        /// </summary>
        /// <param name="values">Значение сигнала.</param>
        /// <param name="sender">Объект-источник.</param>
        protected override void OnValuesChangeRequested(MinoVel.Entities.PropertyValue[] values, string sender)
        {
            // The sender name becomes the serverId of the event args.
            RaiseChangeValuesRequesting(values, sender);
        }

        /// <summary>
        /// Отметка объекта как неиспользуемого.
        /// </summary>
        /// <param name="allResources">С высвобождением всех ресурсов или нет.</param>
        protected override void Dispose(bool allResources)
        {
            base.Dispose(allResources);
        }
    }
}
