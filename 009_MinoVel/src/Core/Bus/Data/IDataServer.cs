using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MinoVel.Core.Bus.Common;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Data
{
    /// <summary>
    /// Сервер шины передачи данных.
    /// Используется для подписки на поступающие запросы и отправки сообщений.
    /// </summary>
    public interface IDataServer: IDisposable
    {
        /// <summary>
        /// Уникальный идентификатор клиента,
        /// присвается при регистрации в шине,
        /// используется для перенаправления сообщений.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Имя клиента для отображения в сообщениях протокола.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Отправка клиенту значений переменных.
        /// </summary>
        /// <param name="values">значения, предназначенные для отправки клиентами</param>
        /// <param name="oldValues">значения, предыдущие значения отправленных переменных. Необходимо для корректной работы с коммандами</param>
        void SendProperties(IEnumerable<PropertyValue> values, IEnumerable<PropertyValue> oldValues = null);

        /// <summary>
        /// Публикация доступных переменных
        /// </summary>
        /// <param name="propertyIds">идентификаторы переменных, предназначенных для публикации</param>
        void PublishProperties(Guid[] propertyIds);

        /// <summary>
        /// Публикация всех параметров, к которым дал
        /// право доступа класс-обработчик.
        /// </summary>
        void PublishAllProperties();

        /// <summary>
        /// Отмена публикации переменных.
        /// </summary>
        /// <param name="propertyIds">идентификаторы переменных, которые должны быть отменены</param>
        void UnpublishProperties(Guid[] propertyIds);

        /// <summary>
        /// Отменяет публикацию всех переменных,
        /// к которым дал право
        /// доступа класс-обработчик.
        /// </summary>
        void UnpublishAllProperties();

        /// <summary>
        /// Событие возникает если клиент запрашивал архивные значения.
        /// </summary>
        event EventHandler<ArchiveRequestedArgs> DataRequested;

        /// <summary>
        /// Событие возникает если клиент отправил запрос на изменение значений переменных.
        /// </summary>
        event EventHandler<IEnumerable<PropertyValue>> ChangeValuesRequesting;

        /// <summary>
        /// Событие возникает если был запрос на публикацию доступных переменных
        /// </summary>
        event EventHandler<PublishArgs> PropertiesPublished;

        /// <summary>
        /// Событие возникает если был запрос на отмену публикаций доступных переменных
        /// </summary>
        event EventHandler<PublishArgs> PropertiesUnpublished;

        /// <summary>
        /// Событие возникает когда клиент подписывается на переменные.
        /// </summary>
        event EventHandler<IEnumerable<Guid>> PropertiesSubscribed;

        /// <summary>
        /// Событие возникает когда клиент отменяет подписку на переменные.
        /// </summary>
        event EventHandler<IEnumerable<Guid>> PropertiesUnsubscribed;

        /// <summary>
        /// Запрос списка опубликованных переменных с сервера.
        /// </summary>
        /// <returns>список идентификаторов опубликованных на сервере переменных</returns>
        Task<IEnumerable<Guid>> GetPublishedProperties();
    }
}
