using System;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Событие доставки сообщения
	/// </summary>
	public class MessageDeliveredEventArgs : EventArgs
	{
		/// <summary>
		///     .ctor
		/// </summary>
		/// <param name="message">Сообщение</param>
		/// <param name="sender">Отправитель</param>
		public MessageDeliveredEventArgs(Message message, IBusConnection sender)
		{
			Message = message;
			Sender = sender;
		}

		public Message Message { get; private set; }
		public IBusConnection Sender { get; private set; }
	}
}
