using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MinoVel.Entities.Common;
using MinoVel.Core.Bus.Common;
using MinoVel.Infrastructure.Common;


namespace MinoVel.Core.Bus.Event
{
    /// <summary>
    /// Client side of the event bus: it registers events, subscribes per node and requests the
    /// event archive.
    /// </summary>
    public interface IEventClient: IDisposable
    {
        /// <summary>
        /// Отправка запроса на регистрацию событий:
        /// Отправка событий клиентом на сервер для сохранения.
        /// </summary>
        /// <param name="eventDescs">регистрируемые события</param>
        void SendEventsRegisterRequest(IEnumerable<EventDesc> eventDescs);
		/// <summary>
		/// Single-event overload of the batch registration request.
		/// </summary>
		void SendEventsRegisterRequest(EventDesc eventDesc);

        /// <summary>
		/// Подписка на получение событий для указанной ноды
        /// </summary>
        /// <param name="subscribeType">атрибуты подписки</param>
        /// <param name="nodeIds">идентификаторы нод</param>
        void SubscribeNodeEvents(EEventContent subscribeType, Guid[] nodeIds);

        /// <summary>
        /// Подписка на получение событий для всех нод
        /// </summary>
        /// <param name="subscribeType">атрибуты подписки</param>
        void SubscribeAll(EEventContent subscribeType);

        /// <summary>
        /// Отмена подписки на получение событий для указанной ноды
        /// </summary>
		/// <param name="nodeIds">идентификаторы нод</param>
		void UnsubscrideNodeEvents(Guid[] nodeIds);

        /// <summary>
		/// Отмена подписки на получение событий для всех нод
        /// </summary>
        void UnsubscribeAll();

        /// <summary>
        /// Событие возникает при опубликовании нодов на стороне сервера событий.
        /// </summary>
		event EventHandler<PublishArgs> NodeEventsPublished;

        /// <summary>
        /// Событие возникает при отмене публикаций нодов на стороне сервера событий.
        /// </summary>
		event EventHandler<PublishArgs> NodeEventsUnpublished;

        /// <summary>
        /// Событие возникает при получении сообщения о новом регистрируемом событии.
        /// </summary>
        event EventHandler<IEnumerable<EventDesc>> EventsOccurred;

        /// <summary>
        /// Отправка запроса на получение архивы событий
        /// </summary>
        /// <param name="nodeIds">идентификаторы нод, для которых 
        ///  запрашиваются события</param>
        /// <param name="dateStart">начало запрашиваемого периода</param>
        /// <param name="dateEnd">конец запрашиваемого периода</param>
        /// <param name="cancellationToken">объект отмена операции</param>
        Task<IEnumerable<EventDesc>> RequireEvents(IEnumerable<Guid> nodeIds, DateTime dateStart, DateTime dateEnd, CancellationToken cancellationToken);
    }
}
