using System.Collections.Generic;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Доставщик сообщений
	/// </summary>
	public interface IMessageManager
	{
		/// <summary>
		///     Установка правил доставки для сообщения
		/// </summary>
		/// <param name="message">Сообщение</param>
		/// <param name="connections">Подключения</param>
		/// <param name="sender">Отправитель</param>
		/// <returns>Правила</returns>
		IEnumerable<DeliveryRule> Rule(Message message, IBusConnection[] connections, IBusConnection sender);
	}
}
