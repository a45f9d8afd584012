using System;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
    /// <summary>
    /// Правило доставки сообшения
    /// </summary>
    [Serializable]
    public class DeliveryRule
    {
        /// <summary>
        /// Создает новый екземпляр
        /// </summary>
        public DeliveryRule(IBusConnection sender, IBusConnection receiver, Message message)
        {
            // No argument is checked here; Bus.HandleMessage skips any rule whose Sender, Receiver
            // or Message is null.
            Message = message;
            Receiver = receiver;
            Sender = sender;
        }

        /// <summary>
        /// От кого
        /// </summary>
        public IBusConnection Sender { get; private set; }

        /// <summary>
        /// Кому доставить
        /// </summary>
        public IBusConnection Receiver { get; private set; }

        /// <summary>
        /// Сообщение
        /// </summary>
        public Message Message { get; private set; }
    }
}
