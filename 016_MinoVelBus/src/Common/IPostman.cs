using System;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Интерфейс доставщика сообщение. Должен поддерживать потоко-безопасность
	/// </summary>
	public interface IPostman : IDisposable
	{
		/// <summary>
		///     Доставка сообщения
		/// </summary>
		/// <param name="message">Сообщение</param>
		/// <param name="sender">Отправитель</param>
		void DeliverMessage(Message message, IBusConnection sender);
		/// <summary>
		///     Событие о доставке сообщения доставщиком
		/// </summary>
		event EventHandler<MessageDeliveredEventArgs> MessageDelivered;
		/// <summary>
		///     Количество сообщений в очереди
		/// </summary>
		int Length { get; }
	}
}
