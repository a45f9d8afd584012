using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MinoVel.Core.Bus.Common;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Data
{
    /// <summary>
    /// Клиент шины передачи данных.
    /// Используется для подписки и отправки сообщений.
    /// Является оберткой для BusConnector.
    /// </summary>
    public interface IDataClient: IDisposable
    {
        /// <summary>
        /// Имя клиента для отображения в сообщениях протокола.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Уникальный идентификатор клиента,
        /// присвается при регистрации в шине,
        /// используется для перенаправления сообщений.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Подписка на получение значений переменных.
        /// </summary>
        /// <param name="propertyIds">идентификаторы переменных</param>
        void SubscribeProperties(params Guid[] propertyIds);

        /// <summary>
        /// Подписка на получение значений всех переменных,
        /// опубликованных сервером.
        /// </summary>
        void SubscribeAll();

        /// <summary>
        /// Отмена подписки на получение значений переменных.
        /// </summary>
        /// <param name="propertyIds">идентификаторы переменных</param>
        void UnsubscribeProperties(IEnumerable<Guid> propertyIds);

        /// <summary>
        /// Отмена подписки на получение значений для всех переменных.
        /// </summary>
        void UnsubscribeAll();

        /// <summary>
        /// Запрос к серверу данных об архивных значениях.
        /// </summary>
        /// <param name="items">идентификаторы переменных</param>
        /// <param name="dateStart">начало запрашиваемого периода</param>
        /// <param name="dateEnd">конец запрашиваемого периода</param>
        /// <param name="cancellationToken">объект отмена операции</param>
        Task<IEnumerable<PropertyValue>> RequestArchive(IEnumerable<RequestArchiveItem> items, DateTime dateStart, DateTime dateEnd, CancellationToken cancellationToken);

        /// <summary>
        /// Создание запроса к серверу о необходимости изменения значений переменных.
        /// </summary>
        /// <param name="values">измененные значения</param>
        void SendPropertyChangedRequest(IEnumerable<PropertyValue> values);

        /// <summary>
        /// Создание запроса к серверу о необходимости изменения значения переменной.
        /// </summary>
        /// <param name="value">измененное значение</param>
        void SendPropertyChangedRequest(PropertyValue value);

        /// <summary>
        /// Событие возникает при получении сообщения об изменении значений.
        /// </summary>
        event EventHandler<ValuesChangedArgs> ValuesChanged; 

        /// <summary>
        /// Событие возникает при опубликовании объектов на стороне сервера данных.
        /// </summary>
        event EventHandler<PublishArgs> PropertiesPublished;

        /// <summary>
        /// Событие возникает при отмене публикаций объектов на стороне сервера данных.
        /// </summary>
        event EventHandler<PublishArgs> PropertiesUnpublished;

        /// <summary>
        /// Запрос списка опубликованных переменных с сервера.
        /// </summary>
        /// <returns>список идентификаторов опубликованных на сервере переменных</returns>
        Task<IEnumerable<Guid>> GetPublishedProperties();
    }
}
