/*
 * Holds one connector's event subscription: a content type and an optional set of node ids, where
 * an empty set with a non-None type means every node. EventBus fills it from Subscribe and
 * Unsubscribe messages and queries IsSubscribed and IsSubscribedForType to filter each occurred
 * event.
 */
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using System;
using System.Collections.Generic;

namespace MinoVel.Bus.Event
{
	class SubscribeContext
	{

		public EEventContent SubscribeType { get; internal set; }
		public Dictionary<Guid, byte> NodeIds { get; internal set; }

		public SubscribeContext()
		{
			this.SubscribeType = EEventContent.None;
			this.NodeIds = new Dictionary<Guid, byte>();
		}

		public bool IsSubcribedAll
		{
			get
			{
				// A None type never counts as subscribed to all, whatever NodeIds holds.
				return this.SubscribeType != EEventContent.None && this.NodeIds.Count == 0;
			}
		}

		public bool IsSubscribed(Guid nodeId)
		{
			return this.IsSubcribedAll || this.NodeIds.ContainsKey(nodeId);
		}

		public bool IsSubscribedForType(EEventLogType type)
		{
			var result = false;
            // Full accepts every event type; otherwise the event type must map to a group whose
            // flag is set, e.g. with OnlyAlarms an AlarmRappel passes and a UserMessage does not;
            // types outside the listed groups pass only under Full.
            if (this.SubscribeType == EEventContent.Full)
            {
                result = true;
            }
            else
            {
                if (type == EEventLogType.UserMessage)
                {
                    if (this.SubscribeType.HasFlag(EEventContent.OnlyMessages))
                        result = true;
                }
                else if (type == EEventLogType.AlarmBegin ||
                    type == EEventLogType.AlarmRappel ||
                    type == EEventLogType.AlarmEnd)
                {
                    if (this.SubscribeType.HasFlag(EEventContent.OnlyAlarms))
                        result = true;
                }
                else if (type == EEventLogType.MeasurementCreated)
                {
                    if (this.SubscribeType.HasFlag(EEventContent.OnlyMeasures))
                        result = true;
                }
                else if (type == EEventLogType.ComputationErrorEnd ||
                    type == EEventLogType.ComputationError ||
                    type == EEventLogType.AlarmError)
                {
                    if (this.SubscribeType.HasFlag(EEventContent.OnlyErrors))
                        result = true;
                }
			}
			return result;
		}

	}
}
