using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Обработчик ожидаемых сообщений
	/// </summary>
	internal interface IWaitedMessageHandler
	{
		/// <summary>
		///     Обработать сообщение
		/// </summary>
		/// <param name="message">Сообщение</param>
		/// <param name="sender">Отправитель</param>
		void Handle(Message message, IBusConnection sender);
	}
}
