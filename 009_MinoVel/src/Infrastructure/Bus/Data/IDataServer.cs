using System;
using System.Collections.Generic;

using MinoVel.Entities;
using MinoVel.Infrastructure.Bus.Common;
using MinoVel.Infrastructure.Common;


namespace MinoVel.Infrastructure.Bus.Data
{
	/// <summary>
	/// Сервер шины свойств.
	/// </summary>
	public interface IDataServer : IDisposable
	{
		/// <summary>
		/// Id сервера.
		/// </summary>
		string Id { get; }

		/// <summary>
		/// Имя сервера.
		/// </summary>
		string DisplayName { get; }

		/// <summary>
		/// Клиент отправил подписку.
		/// </summary>
		event EventHandler<PropertiesSubscribedEventArgs> PropertiesSubscribed;
		/// <summary>
		/// Клиент отправил отписку.
		/// </summary>
		event EventHandler<PropertiesUnsubscribedEventArgs> PropertiesUnsubscribed;

		/// <summary>
		/// Запрос данных.
		/// </summary>
		event EventHandler<ArchiveRequestedEventArgs> DataRequested;
		/// <summary>
		/// Нужно поменять значения.
		/// </summary>
		event EventHandler<ValuesEventArgs> ChangeValuesRequesting;
		/// <summary>
		/// Событие публикации атрибутов.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> PropertiesPublished;
		/// <summary>
		/// Событие отмены публикации атрибутов.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> PropertiesUnpublished;

		/// <summary>
		/// Отправить значения.
		/// </summary>
		/// <param name="values">Значения.</param>
		void SendProperties(PropertyValue[] values);

		/// <summary>
		/// Опубликовать свойства.
		/// </summary>
		/// <param name="propertyIds">Идентификаторы атрибутов.</param>
		void PublishProperties(Guid[] propertyIds);

		/// <summary>
		/// Опубликовать все свойства.
		/// </summary>
		void PublishAllProperties();

		/// <summary>
		/// Отменить публикацию атрибутов.
		/// </summary>
		/// <param name="propertyIds">Идентификаторы атрибутов.</param>
		void UnpublishProperties(Guid[] propertyIds);

		/// <summary>
		/// Отменить публикацию всех атрибутов.
		/// </summary>
		void UnpublishAllProperties();

		/// <summary>
		/// Запрос на получение опубликованных атрибутов.
		/// </summary>
		/// <param name="callback">Колбэк.</param>
		void GetPublishedPropertiesRequest(Action<string, IEnumerable<Guid>> callback);
	}
}
