using System;
using MinoVel.Core.Bus.Common;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Пустое подключение. Нигде не регистрируетсчя. Позволяет держать ссылку на объект, выставляя объекту событие
	///     SendMessage, которое будет восприниматься и доставляться как обычное.
	/// </summary>
	internal class EmptyConnection : IBusConnection
	{
		public EmptyConnection()
		{
			Id = Guid.NewGuid().ToString();
			DisplayName = "Пустое подключение";
		}

		public string Id { get; private set; }
		public string DisplayName { get; private set; }
		/// <summary>
		/// Ничего не делает
		/// </summary>
		/// <param name="postman"></param>
		public void Register(IPostman postman) { }

		/// <summary>
		/// Подписка игнорируется
		/// </summary>
		public event EventHandler<SendMessageEventrArgs> SendMessage
		{
			// Handlers are discarded, so this connection never raises SendMessage.
			add { }
			remove { }
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
