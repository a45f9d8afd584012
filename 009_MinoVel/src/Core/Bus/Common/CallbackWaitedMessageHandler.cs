/*
 * Adapts a delegate to IWaitedMessageHandler: Handle passes each message and its sending
 * connection to the stored action, and does nothing when the action is null.
 */
using System;
using MinoVel.Infrastructure.Bus;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
    internal class CallbackWaitedMessageHandler : IWaitedMessageHandler
    {
        private readonly Action<Message, IBusConnection> _action;

        public CallbackWaitedMessageHandler(Action<Message, IBusConnection> action)
        {
            _action = action;
        }

        public void Handle(Message message, IBusConnection sender)
        {
            if (_action == null)
                return;

            _action(message, sender);
        }
    }
}
