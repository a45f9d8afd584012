using System;

using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
	/// <summary>
	/// Посыльный.
	/// </summary>
	public interface IPostman : IDisposable
	{
		/// <summary>
		/// Доставить сообщение посреднику.
		/// </summary>
		/// <param name="message">Сообщение.</param>
		/// <param name="sender">Отправитель.</param>
		void DeliverMessage(Message message, IBusConnection sender);

		/// <summary>
		/// Событие доставки сообщения посреднику.
		/// </summary>
		event EventHandler<MessageDeliveredEventArgs> MessageDelivered;
	}
}
