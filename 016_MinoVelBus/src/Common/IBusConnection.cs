using System;
using MinoVel.Core.Bus.Common;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Подключение к шине
	/// </summary>
	public interface IBusConnection : IConnectionDescription
	{
		/// <summary>
		///     Регистрация в шине
		/// </summary>
		/// <param name="postman">Способ доставки сообщений</param>
		void Register(IPostman postman);

		/// <summary>
		///     Событие механизма подключения, при оправке сообщения в шину.
		/// </summary>
		event EventHandler<SendMessageEventrArgs> SendMessage;
	}
}
