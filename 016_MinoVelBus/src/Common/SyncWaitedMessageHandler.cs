/*
 * Stores the handled message and sender, then signals the shared AutoResetEvent, so that a thread
 * waiting on it can read Message and Sender once woken. With a null event, nothing is recorded.
 */
using System.Threading;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Синхронный обработчик сообщения
	/// </summary>
	internal class SyncWaitedMessageHandler : IWaitedMessageHandler
	{
		private readonly AutoResetEvent _autoResetEvent;

		public Message Message { get; private set; }

		public IBusConnection Sender { get; private set; }

		public SyncWaitedMessageHandler(AutoResetEvent autoResetEvent)
		{
			_autoResetEvent = autoResetEvent;
		}

		public void Handle(Message message, IBusConnection sender)
		{
			if (_autoResetEvent == null) return;
			Message = message;
			Sender = sender;
			_autoResetEvent.Set();
		}
	}
}
