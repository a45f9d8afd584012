/*
 * Flattens one archived alarm into a read model holding the owning object, the source property,
 * the alarm property and the start, end and acknowledgement instances. CreateModel copies ids and
 * display names from the caches. When an acknowledgement exists, it also resolves the
 * acknowledging user's display name through the security provider.
 */
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Models.Cache;
using System;



namespace MinoVel.Service.ViewModels.Read
{
    internal class AlarmArchReadModel
    {
        public string ObjectName { get; set; }
        public Guid ObjectId { get; set; }

        public Guid PropertyId { get; set; }
        public string PropertyName { get; set; }

        public Guid AlarmPropertyId { get; set; }
        public string AlarmPropertyName { get; set; }

        public string AckUserName { get; set; }
        public Guid? AckUserId { get; set; }

        public AlarmInstance StartAlarm { get; set; }
        public AlarmInstance EndAlarm { get; set; }
        public AlarmInstance AckAlarm { get; set; }

        

        /// <summary>
        /// The node and both property caches are dereferenced, so they must be non-null; start, end
        /// and ack are stored as given.
        /// </summary>
        public static AlarmArchReadModel CreateModel(NodeCache parentNode, PropCache alarmProperty, 
            PropCache parentProperty, AlarmInstance start,  AlarmInstance end, AlarmInstance ack, ISecurityProvider securityProvider) 
        {
            var result = new AlarmArchReadModel()
            {
                ObjectName           = parentNode.DisplayName,
                ObjectId             = parentNode.Id,
                PropertyId           = parentProperty.Id,
                PropertyName         = parentProperty.DisplayName,
                AlarmPropertyId      = alarmProperty.Id,
                AlarmPropertyName    = alarmProperty.DisplayName,
                StartAlarm           = start,
                EndAlarm             = end,
                AckAlarm             = ack
            };
            // User fields are filled only for an acknowledged alarm; otherwise AckUserId and
            // AckUserName stay null.
            if (result.AckAlarm != null)
            {
                result.AckUserId     = result.AckAlarm.UserId;
                // An unknown user, or one without a display name, yields an empty string.
                result.AckUserName   = securityProvider.GetUser(result.AckUserId.Value)?.DisplayName ?? string.Empty;
            }
            return result;
        }
    }
}
