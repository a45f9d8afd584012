/*
 * Forwards a handled message and its sender to the callback given at construction. With a null
 * callback, Handle does nothing.
 */
using System;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <inheritdoc />
	internal class CallbackWaitedMessageHandler : IWaitedMessageHandler
	{
		private readonly Action<Message, IBusConnection> _action;

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="action">Действие</param>
		public CallbackWaitedMessageHandler(Action<Message, IBusConnection> action)
		{
			_action = action;
		}

		/// <inheritdoc />
		public void Handle(Message message, IBusConnection sender)
		{
			if (_action == null) return;
			_action(message, sender);
		}
	}
}
