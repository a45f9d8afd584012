/*
 * Builds the messages pushed to connected clients and the role summaries taken from cached nodes.
 * Push messages derive from ClientNotify, whose Type string names the kind of message. AlarmValue
 * is built from a property value that holds an alarm, and GetUserRoles resolves a user's roles
 * against a role-node cache that the caller supplies, keyed by id string.
 */
using MinoVel.Entities;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Models.Cache;
using Beldeno.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Service.Models
{
	public abstract class ClientNotify
	{
		public abstract string Type { get; }
	}

	internal class NodeChangeInfo
	{
		public EChangeType Type { get; set; }
		public ViewModels.Read.ReadNodeViewModel Node { get; set; }
		public Guid NodeId { get; set; }
	}

	public class GroupInfo
	{
		public string Name { get; set; }
		public bool IsAdmin { get; set; }
		public bool IsGuest { get; set; }
		public int Priority { get; set; }

		/// <summary>
		/// Priority stays 0 when the Priority property is missing, has no value or cannot be
		/// converted to an int. The admin and guest flags are not set here.
		/// </summary>
		public static GroupInfo FromNode(Node node)
		{
			var info = new GroupInfo { Name = node.DisplayName };
			var priorityProp = node.GetProperty("Priority");
			if (priorityProp != null && priorityProp.HasValue())
			{
				info.Priority = priorityProp.Value.ValueContainer.GetInt32Safe() ?? 0;
			}
			return info;
		}

		/// <summary>
		/// GroupProp is split on semicolons and parts that are not GUIDs are dropped. For example,
		/// "id1;x;id2" with only id1 in the cache yields one GroupInfo.
		/// </summary>
		public static IEnumerable<GroupInfo> GetUserRoles(
			Node userNode,
			Dictionary<string, Node> rolesCache)
		{
			var list = new List<GroupInfo>();
			var groupProp = userNode.GetProperty("GroupProp");
			if (groupProp.HasValue())
			{
				var val = groupProp.Value.ValueContainer.GetString();
				if (!string.IsNullOrEmpty(val))
				{
					//Добавляем только те роли, которые в кэше
					var gr = val.Split(';').Where(r => StringTools.IsGuid(r));
					foreach (var groupId in gr)
					{
						Node roleNode;
						if (rolesCache.TryGetValue(groupId, out roleNode))
						{
							list.Add(FromNode(rolesCache[groupId]));
						}
					}
				}
			}
			return list;
		}
	}

	public class AlarmValue : ClientNotify
	{
		public Guid Id { get; set; }
		public bool IsActive { get; set; }
		public bool IsAck { get; set; }
		public string Message { get; set; }
		public DateTime TimeStamp { get; set; }
		public EAckType NeedAck { get; set; }
		public string AckUser { get; set; }
		public DateTime AckTime { get; set; }

		public uint Severity { get; set; }
		public Guid NodeId { get; set; }
		public string NodeName { get; set; }
		public override string Type { get { return "Alarm"; } }

		/// <summary>
		/// Returns null unless the linked property exists on the node and the value holds an alarm.
		/// AckUser is empty for an unacknowledged alarm or one without a user id, and a fixed
		/// placeholder when that user is not found. AckTime is the value's creation time only when
		/// the alarm is acknowledged.
		/// </summary>
		public static AlarmValue Create(PropertyValue value, PropCache alarmProp, NodeCache node, ISecurityProvider securityProvider)
		{
			if (alarmProp == null ||
				!alarmProp.LinkedProp.HasValue ||
				value == null ||
				node.Properties.GetValueOrDefault(alarmProp.LinkedProp.Value) == null)
				return null;

			var alarm = value.ValueContainer.GetAlarmSafe();
			if (alarm == null)
				return null;

			string ackUser = string.Empty;
			if (alarm.IsAck)
			{
				if (alarm.UserId != null)
				{
					var user = securityProvider.GetUser(alarm.UserId.Value);
					ackUser = user != null ? user.DisplayName : "Неизвестный пользователь";
				}
			}

			return new AlarmValue
			{
				Id = value.PropertyId,
				TimeStamp = alarm.AlarmTime,
				IsActive = alarm.IsActive,
				IsAck = alarm.IsAck,
				NeedAck = alarm.NeedAck,
				Message = alarm.Message,
				AckUser = ackUser,
				AckTime = alarm.IsAck ? value.CreationTime : default(DateTime),
				NodeName = node.DisplayName,
				NodeId = node.Id
			};
		}
	}
}
