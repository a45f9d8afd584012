using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
	/// <summary>
	/// Обработчик ожидаемого сообщения.
	/// </summary>
	/// <remarks>
	/// Позволяет не создавать большое количество занятых потоков.
	/// </remarks>
	internal interface IWaitedMessageHandler
	{
		/// <summary>
		/// Обработать сообщение.
		/// </summary>
		/// <param name="message">Обрабатываемое сообщение.</param>
		/// <param name="sender">Отправитель сообщения.</param>
		void Handle(Message message, IBusConnection sender);
	}
}
