/*
 * Base for data-bus connections. It decodes each incoming message by its Type string and passes it
 * to virtual hooks that derived classes override, while Publish and Unpublish are raised as events
 * that carry PublishArgs. It also holds subscription and publication maps with their
 * all-properties flags. GetPublishedProperties sends a request carrying a TaskCompletionSource and
 * hands back its task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MinoVel.Bus.Common;
using MinoVel.Core.Bus.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Communication;
using MinoVel.Core.Annotations;
using MinoVel.Core.Bus.Common;

namespace MinoVel.Bus.Data
{
	internal abstract class DataConnector : BusConnectionBase
	{
		protected DataConnector(string name, string id = null) : base(name, id)
		{
			SubscribedProps = new Dictionary<Guid, byte>();
			PublishedProps = new Dictionary<Guid, byte>();
		}

		#region Подписка

		internal Dictionary<Guid, byte> SubscribedProps { get; set; }
		public bool IsSubscribedAll { get; internal set; }

		#endregion Подписка

		#region Публикация

		/// <summary> Опубликованные свойства </summary>
		internal Dictionary<Guid, byte> PublishedProps { get; set; }
		public bool IsPublishedAllProps { get; internal set; }

		#endregion Публикация

		/// <summary>
		/// Messages with no message or no sender are dropped, and unknown types are ignored.
		/// </summary>
		protected override void OnMessageReceived(Message message, IBusConnection sender)
		{
			if (message == null) return;
			if (sender == null) return;
			switch (message.Type)
			{
				case "PropertyValueChanged":
					OnValuesChanged(sender, message.GetArgs<ValuesChangedArgs>());
					break;
				case "Subscribe":
					IEnumerable<Guid> ids = message.GetArgs<IEnumerable<Guid>>();
					// A Subscribe or Unsubscribe without a Guid list is ignored. The other hooks
					// receive their arguments even when GetArgs yields null.
					if (ids == null) return;
					OnPropertiesSubscribed(ids);
					break;
				case "Unsubscribe":
					IEnumerable<Guid> ids1 = message.GetArgs<IEnumerable<Guid>>();
					if (ids1 == null) return;
					OnPropertiesUnsubscribed(ids1);
					break;
				case "DataRequest":
					OnDataRequested(sender, message.GetArgs<ArchiveRequestedArgs>());
					break;
				case "PropertiesValueChangedRequest":
					OnValuesChangeRequested(sender, message.GetArgs<IEnumerable<PropertyValue>>());
					break;
				case "Unpublish":
					// The PublishArgs take Ids from the message, or null when it carries none, and
					// take Sender from the sending connection's Id.
					OnUnpublishProperties(GetPublishArgs(message, sender));
					break;
				case "Publish":
					OnPublishProperties(GetPublishArgs(message, sender));
					break;
			}
		}

		[CanBeNull]
		protected virtual void OnValuesChanged(IConnectionDescription sender, ValuesChangedArgs args) { }

		[CanBeNull]
		protected virtual void OnDataRequested(IConnectionDescription sender, ArchiveRequestedArgs args) { }

		[CanBeNull]
		protected virtual void OnValuesChangeRequested(IConnectionDescription sender, IEnumerable<PropertyValue> vals) { }

		[CanBeNull]
		protected virtual void OnPropertiesSubscribed(IEnumerable<Guid> args) { }

		[CanBeNull]
		protected virtual void OnPropertiesUnsubscribed(IEnumerable<Guid> args) { }

		private void OnPublishProperties(PublishArgs args)
		{
			// The handler is copied to a local so that an unsubscribe between the null check and
			// the call cannot leave it null.
			var handler = PropertiesPublished;
			if (handler != null) handler(this, args);
		}

		public event EventHandler<PublishArgs> PropertiesPublished;

		private void OnUnpublishProperties(PublishArgs args)
		{
			var handler = PropertiesUnpublished;
			if (handler != null) handler(this, args);
		}

		public event EventHandler<PublishArgs> PropertiesUnpublished;

		/// <summary>
		/// Запрос списка опубликованных переменных; отвечает шина, которая ведёт списки публикации.
		/// </summary>
		public Task<IEnumerable<Guid>> GetPublishedProperties()
		{
			// RunContinuationsAsynchronously keeps awaiting code from running inline on whichever
			// thread sets the result.
			var request = new TaskCompletionSource<IEnumerable<Guid>>(TaskCreationOptions.RunContinuationsAsynchronously);
			// The message carries the completion source itself, so the returned task completes
			// only when a receiver sets a result on it.
			RaiseSendMessage(new Message<TaskCompletionSource<IEnumerable<Guid>>>("GetPublishedRequest", request));
			return request.Task;
		}
	}
}
