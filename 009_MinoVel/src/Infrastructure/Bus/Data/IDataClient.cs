using System;
using System.Collections.Generic;

using MinoVel.Entities;
using MinoVel.Infrastructure.Bus.Common;
using MinoVel.Infrastructure.Common;


namespace MinoVel.Infrastructure.Bus.Data
{
	/// <summary>
	/// Клиент шины данных.
	/// </summary>
	public interface IDataClient : IDisposable
	{
		/// <summary>
		/// Имя.
		/// </summary>
		string DisplayName { get; }

		/// <summary>
		/// id.
		/// </summary>
		string Id { get; }

		/// <summary>
		/// Подписаться на значения.
		/// </summary>
		/// <param name="propertyIds">Список атрибутов.</param>
		/// <param name="additionalInfo">Дополнительная информация.</param>
		void SubscribeProperties(Guid[] propertyIds, DynamicData additionalInfo = null);

		/// <summary>
		/// Подписаться на все значения.
		/// </summary>
		/// <param name="additionalInfo">Дополнительная информация.</param>
		void SubscribeAll(DynamicData additionalInfo = null);

		/// <summary>
		/// Отписаться от значений.
		/// </summary>
		/// <param name="propertyIds">Список атрибутов.</param>
		void UnsubscribeProperties(IEnumerable<Guid> propertyIds);

		/// <summary>
		/// Отписаться от всех значений.
		/// </summary>
		void UnsubscribeAll();

		/// <summary>
		/// Запросить архив.
		/// </summary>
		/// <param name="items">Перечень запрашиваемых атрибутов.</param>
		/// <param name="dateStart">Дата начала.</param>
		/// <param name="dateEnd">Дата окончания.</param>
		/// <param name="additionalInfo">Дополнительная информация.</param>
		IEnumerable<PropertyValue> RequestArchive(IEnumerable<RequestArchiveItem> items, DateTime dateStart, DateTime dateEnd, DynamicData additionalInfo = null);

		/// <summary>
		/// Отправить запрос на изменение значений.
		/// </summary>
		/// <param name="values">Значения.</param>
		/// <param name="additionalInfo">Дополнительная информация.</param>
		void SendPropertyChangedRequest(IEnumerable<PropertyValue> values, DynamicData additionalInfo = null);

		/// <summary>
		/// Событие изменения значений.
		/// </summary>
		event EventHandler<ValuesEventArgs> ValuesChanged;
		/// <summary>
		/// Событие публикации атрибутов.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> PropertiesPublished;
		/// <summary>
		/// Событие отмены публикации атрибутов.
		/// </summary>
		event EventHandler<Bus.Common.PublishEventArgs> PropertiesUnpublished;

		/// <summary>
		/// Запрос на получение опубликованных атрибутов.
		/// </summary>
		/// <param name="callback">Колбэк.</param>
		void GetPublishedPropertiesRequest(Action<string, IEnumerable<Guid>> callback);
	}
}
