/*
 * Pairs a queued message with the connection that raised it, and records the UTC time when the
 * pair was created.
 */
using System;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
    public class MessageContext
    {

        public MessageContext(Message message, IBusConnection sender)
        {
            Sender = sender;
            Message = message;
            CreationTime = DateTime.UtcNow;
        }

        public Message Message { get; private set; }

        public IBusConnection Sender { get; private set; }

        public DateTime CreationTime { get; private set; }
    }
}
