/*
 * Pairs a queued message with the connection that sent it and stamps the UTC creation time; Bus
 * holds it from SendMessage until delivery.
 */
using System;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Контекст сообщения
	/// </summary>
	internal class MessageContext
	{
		public MessageContext(Message message, IBusConnection sender)
		{
			Sender = sender;
			Message = message;
			CreationTime = DateTime.UtcNow;
		}

		public Message Message { get; private set; }

		public IBusConnection Sender { get; private set; }

		/// <summary>
		///     Время создания контекста
		/// </summary>
		public DateTime CreationTime { get; private set; }
	}
}
