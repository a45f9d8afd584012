/*
 * Holds an alarm identifier and a free-text comment as one settable pair.
 */
using System;

namespace MinoVel.Service.Services
{
	public class AckAlarmArgs
	{
		public Guid AlarmId { get; set; }
		public string Comment { get; set; }
	}
}
