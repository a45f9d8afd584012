using System;

namespace MinoVel.Infrastructure.Common
{
	/// <summary>
	/// Alarm instance database structure.
	/// </summary>
	public class AlarmInstance : ICloneable
	{
		/// <summary>
		/// Alarm Instance priority (0-255)
		/// </summary>
		public int Priority{get;set;}

		/// <summary>
		/// The time the alarm occured.
		/// </summary>
		public DateTime AlarmTime{get;set;}

		/// <summary>
		/// The value of the property (Tag) when the alarm condition occured.
		/// </summary>
		public string Value{get;set;}

		/// <summary>
		/// Message to display for the user when the alarm occurs.
		/// Can contain Parameter reference using special format (yet to be defined).
		/// </summary>
		public string Message{get;set;}

		/// <summary>
		/// Requires an Acknowledgment for the alarm to reset.
		/// NoAck: while this condition is true, the condition is treated as a state and 
		/// the alarm is automatically reset when the condition is false.
		/// </summary>
		public EAckType NeedAck{get;set;}

		/// <summary>
		/// Indicate whether this alarm has been Acknowledged
		/// </summary>
		public bool IsAck => UserId != null;

		/// <summary>
		/// Optional Comment Entered after acknowledging the alarm.
		/// </summary>
		public string AckComment{get;set;}

		/// <summary>
		/// Optional user Id for user which acknowledged the alarm.
		/// </summary>
		public Guid? UserId {get;set;}
		
		/// <summary>
		/// Optional user Id for user which change Comment Entered after acknowledging the alarm
		/// </summary>
		public Guid? CommentUserId {get;set;}
		
		/// <summary>
		/// Optional Comment timestamp
		/// </summary>
		public DateTime? AckTime { get; set; }

		/// <summary>
		/// Indicate whether this alarm is Active.
		/// </summary>
		public bool IsActive { get; set; }
		
		/// <summary>
		/// Indicate whether this alarm is Enabled.
		/// </summary>
		public bool IsEnabled { get; set; }

		public object Clone()
		{
			return CloneInstance();
		}

		/// <summary>
		/// Copies every stored property. IsAck follows from UserId, so it is carried over
		/// implicitly. All members are values, strings or nullable values, so the copy shares no
		/// mutable state.
		/// </summary>
		public AlarmInstance CloneInstance()
		{
			return new AlarmInstance
			{
				Priority = Priority,
				UserId = UserId,
				AlarmTime = AlarmTime,
				AckComment = AckComment,
				Message = Message,
				NeedAck = NeedAck,
				Value = Value,
				IsActive = IsActive,
				IsEnabled = IsEnabled,
				AckTime = AckTime,
				CommentUserId = CommentUserId
			};
		}

		public override bool Equals(object obj)
		{
			return EqualsAlarm(obj as AlarmInstance);
		}

		/// <summary>
		/// Compares every property except AckTime. IsAck is already implied by the UserId
		/// comparison.
		/// </summary>
		public bool EqualsAlarm(AlarmInstance inst)
		{
			if (inst == null)
			{
				return false;
			}

			// No == operator is defined on this class, so this is a reference-identity shortcut.
			if (this == inst)
			{
				return true;
			}

			if (inst.AckComment == AckComment &&
			     inst.AlarmTime == AlarmTime &&
			     inst.IsAck == IsAck &&
			     inst.IsActive == IsActive &&
			     inst.IsEnabled == IsEnabled &&
			     inst.Message == Message &&
			     inst.NeedAck == NeedAck &&
			     inst.Priority == Priority &&
			     inst.UserId == UserId &&
			     inst.Value == Value &&
			     inst.CommentUserId == CommentUserId)
			{
				return true;
			}
			return false;
		}
	}
}
