using System;
using System.Collections.Generic;
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;

namespace MinoVel.Bus.Data
{
	/// <summary>
	/// Data server connection: sends publish and value-change messages and raises events for
	/// archive, subscription and value-change requests.
	/// </summary>
	internal class DataServer : DataConnector, IDataServer, IDisposable
	{
		public DataServer(string name) : base(name, null) { }

		public event EventHandler<ArchiveRequestedArgs> DataRequested;

		/// <summary>
		/// Raises DataRequested with the requesting connection as sender, so a handler can tell who
		/// asked for the archive.
		/// </summary>
		protected override void OnDataRequested(IConnectionDescription sender, ArchiveRequestedArgs args)
		{
			var handler = DataRequested;
			if (handler != null) handler(sender, args);
		}

		public event EventHandler<IEnumerable<PropertyValue>> ChangeValuesRequesting;
		public event EventHandler<IEnumerable<Guid>> PropertiesSubscribed;
		public event EventHandler<IEnumerable<Guid>> PropertiesUnsubscribed;

		/// <summary>
		///     Запрос на смену значения параметра
		/// </summary>
		/// <param name="sender">Отправитель</param>
		/// <param name="vals">Новые значения</param>
		protected override void OnValuesChangeRequested(IConnectionDescription sender, IEnumerable<PropertyValue> vals)
		{
			// The requesting connection is passed as sender; an unsubscribed event drops the
			// request.
			if (ChangeValuesRequesting != null) ChangeValuesRequesting(sender, vals);
		}

		/// <summary>
		///     Отправить значения свойства
		/// </summary>
		/// <param name="values">Значения</param>
		/// <param name="oldValues">Старые значения</param>
		public void SendProperties(IEnumerable<PropertyValue> values, IEnumerable<PropertyValue> oldValues = null)
		{
			if (values == null) return;
			var args = new ValuesChangedArgs(values, oldValues);
			RaiseSendMessage(new Message<ValuesChangedArgs>("PropertyValueChanged", args));
		}

		/// <summary> Отправить сообщение о начале публикации свойств </summary>
		public void PublishProperties(Guid[] propertyIds)
		{
			if (propertyIds == null) return;
			RaiseSendMessage(new Message<IEnumerable<Guid>>("Publish", propertyIds));
		}

		/// <summary> Опубликовать все свойства </summary>
		public void PublishAllProperties()
		{
			// A Publish message with no arguments stands for all properties, as opposed to the id
			// list sent by PublishProperties.
			RaiseSendMessage(new Message("Publish"));
		}

		/// <summary> Отправить сообщение о завершении публикации свойств </summary>
		public void UnpublishProperties(Guid[] propertyIds)
		{
			if (propertyIds == null) return;
			RaiseSendMessage(new Message<IEnumerable<Guid>>("Unpublish", propertyIds));
		}

		/// <summary> Закрыть публикацию всех свойств </summary>
		public void UnpublishAllProperties()
		{
			// An Unpublish message with no arguments stands for all properties.
			RaiseSendMessage(new Message("Unpublish"));
		}

		protected override void OnPropertiesSubscribed(IEnumerable<Guid> args)
		{
			PropertiesSubscribed?.Invoke(this, args);
		}

		protected override void OnPropertiesUnsubscribed(IEnumerable<Guid> args)
		{
			PropertiesUnsubscribed?.Invoke(this, args);
		}
	}
}
