using System;
using System.Collections.Generic;
using MinoVel.Entities.Common;
using MinoVel.Core.Bus.Common;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Event
{
    /// <summary>
    /// Server side of the event bus: it publishes per node and answers register, subscribe and
    /// archive requests through its events.
    /// </summary>
    public interface IEventServer: IDisposable
    {
        /// <summary>
        /// Публикация всех доступных событий этого сервера
        /// </summary>
        void PublishAllNodeEvents();

        /// <summary>
        /// Публикация доступных событий этого сервера
        /// </summary>
        /// <param name="nodeIds">идентификаторы нод, для которых
        /// предназначены события</param>
        void PublishNodeEvents(Guid[] nodeIds);

        /// <summary>
        /// Отмена публикации событий для указанной ноды
        /// </summary>
        /// <param name="nodeIds">идентификаторы нод, для которых
        /// события должны быть отменены</param>
        void UnpublishNodeEvents(Guid[] nodeIds);

        /// <summary>
        /// Отмена публикрации всех нод
        /// </summary>
        void UnpublishAllNodeEvents();

        /// <summary>
        /// Отправка событий
        /// </summary>
        /// <param name="events">отправляемые события</param>
        void SendEvents(IEnumerable<EventDesc> events);

        /// <summary>
        /// Событие возникает при получении запроса на 
        /// регистрацию событий:
        /// Сохранение событий, отправленных клиентом
        /// </summary>
		event EventHandler<IEnumerable<EventDesc>> EventsRegisterRequesting;

        /// <summary>
        /// Событие возникает если был запрос на публикацию доступных событий для ноды
        /// </summary>
		event EventHandler<PublishArgs> NodeEventsPublished;

        /// <summary>
        /// Событие возникает если был запрос на отмену публикаций доступных событий
        /// </summary>
		event EventHandler<PublishArgs> NodeEventsUnpublished;

        /// <summary>
		/// Событие возникает если был запрос на подписку на события для ноды
        /// </summary>
        event EventHandler<EventsSubscribeArgs> NodeEventsSubscribed;

        /// <summary>
		/// Событие возникает если был запрос на отмену подписки на события нод
        /// </summary>
        event EventHandler<IEnumerable<Guid>> NodeEventsUnsubscribed;

        /// <summary>
        /// Событие возникает если был запрос на архив событий
        /// </summary>
        event EventHandler<EventsRequireArgs> EventsRequested;
    }
}
