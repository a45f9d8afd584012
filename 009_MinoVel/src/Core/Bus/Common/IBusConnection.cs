using System;

namespace MinoVel.Core.Bus.Common
{
	/// <summary>
	/// Посредник в шине.
	/// </summary>
	/// <remarks>
	/// Посредник.
	/// </remarks>
	public interface IBusConnection
	{
		/// <summary>
		/// id посредника.
		/// </summary>
		string Id { get; }
		/// <summary>
		/// Отображаемое название посредника.
		/// </summary>
		string DisplayName { get; }
		/// <summary>
		/// Зарегистрировать посыльного в шине.
		/// </summary>
		/// <param name="postman">посыльный.</param>
		/// <remarks>
		/// Добавляет посыльного в список связанных.
		/// </remarks>
		void Register(IPostman postman);
		/// <summary>
		/// Событие отправки сообщения.
		/// </summary>
		/// <remarks>
		/// Событие.
		/// </remarks>
		event EventHandler<SendMessageEventrArgs> SendMessage;
	}
}
