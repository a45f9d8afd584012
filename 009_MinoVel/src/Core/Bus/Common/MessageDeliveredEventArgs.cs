using System;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
    /// <summary>
    /// Аргументы события сообщение доставленно
    /// </summary>
    public class MessageDeliveredEventArgs:EventArgs
    {
        /// <summary>
        /// Создает новый екземпляр 
        /// </summary>
        public MessageDeliveredEventArgs(Message message, IBusConnection sender)
        {
            // Neither argument is checked for null; both are kept as given and cannot be changed
            // after construction.
            Message = message;
            Sender = sender;
        }

        /// <summary>
        /// Доставлено сообщение
        /// </summary>
        public Message Message { get; private set; }

        /// <summary>
        /// Отправитель сообщения
        /// </summary>
        public IBusConnection Sender { get; private set; }
    }
}
