using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Bus.Common;
using MinoVel.Infrastructure.Communication;
using MinoVel.Core.Annotations;

namespace MinoVel.Bus.Common
{
	/// <summary>
	///     Базовый класс подключения к шине данных
	/// </summary>
	internal abstract class BusConnectionBase : IBusConnection, IDisposable
	{
		/// <summary>
		///     ctor
		/// </summary>
		/// <param name="name">Имя</param>
		/// <param name="id">Идентификатор. Если пустой, то новый Guid</param>
		protected BusConnectionBase(string name, [CanBeNull] string id = null)
		{
			DisplayName = name;
			// An empty or null id becomes a new Guid string, which keeps the bus requirement of a
			// non-empty Id.
			Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
		}

		/// <summary>
		///     Идентификатор подключения
		/// </summary>
		public string Id { get; private set; }

		/// <summary>
		///     Регистрация доставщика сообщений
		/// </summary>
		/// <param name="postman">Доставщик</param>
		public void Register(IPostman postman)
		{
			if (postman == null) throw new ArgumentNullException("postman");
			// A postman can be registered only once per connection.
			if (_postman != null) throw new Exception("Доставщик сообщений уже зарегестрирован");
			_postman = postman;
			_postman.MessageDelivered += PostmanOnMessageDelivered;
		}

		/// <summary>
		///     Обработка кода из реализии протокола
		/// </summary>
		/// <param name="message">Сообщение</param>
		/// <param name="sender">Отправитель</param>
		protected abstract void OnMessageReceived(Message message, IBusConnection sender);

		/// <summary>
		///     Обработка события получения сообщения из доставщика сообщений. Преобразование в соостветсвии протоколом
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">Аргументы</param>
		private void PostmanOnMessageDelivered(object sender, MessageDeliveredEventArgs e)
		{
			// Errors from handling are swallowed so one bad message does not break the postman's
			// delivery thread.
			try
			{
				if (e == null || e.Message == null || e.Sender == null) return;
				OnMessageReceived(e.Message, e.Sender);
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		///     Аргументы публикации из сообщения Publish/Unpublish: идентификаторы (null - все) и отправитель
		/// </summary>
		/// <param name="message">Сообщение</param>
		/// <param name="sender">Отправитель</param>
		protected static PublishArgs GetPublishArgs(Message message, IBusConnection sender)
		{
			var ids = message.GetArgs<IEnumerable<Guid>>();
			return new PublishArgs { Ids = ids == null ? null : ids.ToArray(), Sender = sender.Id };
		}

		/// <summary>
		///     Событие при отправке соощения
		/// </summary>
		public event EventHandler<SendMessageEventrArgs> SendMessage;

		/// <summary>
		///     Оповещает слушателей об отправке сообщения
		/// </summary>
		/// <param name="message">Сообщение</param>
		protected void RaiseSendMessage(Message message)
		{
			var handler = SendMessage;
			if (handler != null) handler(this, new SendMessageEventrArgs(message));
		}

		/// <summary> Доставщик сообщений </summary>
		private IPostman _postman;

		/// <summary>
		///     Имя объекта отображения
		/// </summary>
		public string DisplayName { get; private set; }

		/// <summary>
		///     Освобождение ресурсов
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		private bool _disposed;

		/// <summary>
		///     Освобождение ресурсов
		/// </summary>
		/// <param name="allResources">True - освобождать все ресурсы, false - освобождать только не управляемые</param>
		protected virtual void Dispose(bool allResources)
		{
			// Runs once; KillMe is raised after the postman is disposed so the bus removes this
			// connection.
			if (_disposed) return;
			_disposed = true;
			if (_postman != null) _postman.Dispose();
			RaiseSendMessage(new Message("KillMe"));
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
