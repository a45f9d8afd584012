using System.Collections.Generic;

using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.Common
{
	/// <summary>
	/// Менеджер сообщений.
	/// </summary>
	public interface IMessageManager
	{
		/// <summary>
		/// Получить правила доставки сообщения.
		/// </summary>
		/// <param name="message">Сообщение для анализа правил доставки.</param>
		/// <param name="connections">Допустимые адресаты.</param>
		/// <param name="sender">Отправитель.</param>
		/// <returns>Правила доставки сообщений.</returns>
		/// <remarks>
		/// Метод возвращает правила доставки на основании анализа поля Target в сообщении и с учетом вышеперечисленных входных данных.
		/// </remarks>
		IEnumerable<DeliveryRule> Rule(Infrastructure.Protocol.Message message, IBusConnection[] connections, IBusConnection sender);
	}
}
