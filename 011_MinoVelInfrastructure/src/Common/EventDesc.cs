using System;
using MinoVel.Infrastructure.Value;

namespace MinoVel.Infrastructure.Common
{
	/// <summary>
	/// Представляет описание основных параметров для записи в журнал событий.
	/// </summary>
	public class EventDesc
	{
		/// <summary>
		/// Получить тип события, не может быть null
		/// </summary>
		public EEventLogType EventType { get; private set; }

		/// <summary>
		/// Получить дату события, не может быть null
		/// </summary>
		public DateTime CreationTime { get; private set; }

		/// <summary>
		/// Получить идентификатор узла, для которого произошло событие, не может быть null
		/// </summary>
		public Guid NodeId { get; private set; }

		/// <summary>
		/// Получить идентификатор пользователя, чьи действия привели к событию, может быть null для системных
		/// событий 
		/// </summary>
		public Guid? UserId { get; private set; }

		/// <summary>
		/// Получить произвольное строковое описание события, может быть null
		/// </summary>
		public string Description { get; private set; }

		/// <summary>
		/// Получить идентификатор свойства, которое было изменено. Может быть null, если событие не было связано
		/// с изменением значения свойства.
		/// </summary>
		public Guid? PropertyId { get; private set; }

		/// <summary>
		/// Получить старое значение свойства. Может быть null, если событие не было связано
		/// с изменением значения свойства, но не может быть null, если PropertyId не равно null.
		/// </summary>
		public ValueContainer OldValue { get; private set; }

		/// <summary>
		/// Получить новое значение свойства. Может быть null, если событие не было связано
		/// с изменением значения свойства, но не может быть null, если PropertyId не равно null.
		/// </summary>
		public ValueContainer NewValue { get; private set; }

		/// <summary>
		/// Used only by the factory methods. Each sets just the fields its event kind needs, and
		/// the rest stay null or default.
		/// </summary>
		private EventDesc() { }

		/// <summary>
		/// Arguments are stored as given, with no checks.
		/// </summary>
		public EventDesc(Guid? userId, DateTime eventTime, EEventLogType eventType,
			Guid nodeId, Guid? propertyId, ValueContainer oldValue, ValueContainer newValue, string description)
		{
			UserId = userId;
			CreationTime = eventTime;
			EventType = eventType;
			NodeId = nodeId;
			PropertyId = propertyId;
			OldValue = oldValue;
			NewValue = newValue;
			Description = description;
		}

		/// <summary>
		/// NodeId is set to the user's id as well. The login and IP address are kept together as
		/// text in Description.
		/// </summary>
		public static EventDesc CreateAuthEventDesc(Guid userId, EEventLogType type, string ipaddress, string userLogin, DateTime eventTime)
		{
			return new EventDesc
			{
				EventType = type,
				NodeId = userId,
				UserId = userId,
				CreationTime = eventTime,
				Description = "Login: " + userLogin + ", IpAddress: " + ipaddress
			};
		}

		public static EventDesc CreateNodeChangeEvent(Guid nodeId, Guid userId, EEventLogType type, DateTime eventTime)
		{
			return new EventDesc
			       {
							 EventType = type, 
							 NodeId = nodeId, 
							 UserId = userId, 
							 CreationTime = eventTime
			       };
		}

		/// <summary>
		/// Logged against the parent node. The deleted node's id is kept only as text in
		/// Description.
		/// </summary>
		public static EventDesc CreateDelNodeChangeEvent(Guid nodeId, Guid parentId, Guid userId, DateTime eventTime)
		{
			return new EventDesc
			{
				EventType = EEventLogType.NodeDeleted, 
				NodeId = parentId,
				UserId = userId, 
				Description = nodeId.ToString(), 
				CreationTime = eventTime
			};
		}

		/// <summary>
		/// Mind the argument order: newValue comes before oldValue.
		/// </summary>
		public static EventDesc CreatePropertyValueChangedEvent(Guid userId, Guid nodeId, Guid propertyId,
			ValueContainer newValue, ValueContainer oldValue, DateTime eventTime)
		{
			return new EventDesc
			       {
							 EventType = EEventLogType.PropertyValueChanged, 
							 UserId = userId, 
							 NodeId = nodeId,
							 PropertyId = propertyId, 
							 OldValue = oldValue, 
							 NewValue = newValue, 
							 CreationTime = eventTime
			       };
		}

		public static EventDesc CreateAlarmAckEvent(Guid userId, Guid nodeId, Guid propertyId, DateTime eventTime, string desc)
		{
			return new EventDesc
			{
				EventType = EEventLogType.AlarmAck,
				UserId = userId,
				NodeId = nodeId,
				PropertyId = propertyId,
				CreationTime = eventTime,
				Description = desc
			};
		}
	}
}
