using System;

namespace Messaging
{
    public interface IPipeWrapper
    {
        void Start();

        /// <summary>
        /// Событие успешного подключения
        /// </summary>
        event EventHandler Connected;

        /// <summary>
        /// Событие завершения отправки сообщения
        /// </summary>
        event EventHandler WriteCompleted;

        /// <summary>
        /// Событие получения сообщения
        /// </summary>
        event EventHandler<MessageArgs> Received;
    }
}
