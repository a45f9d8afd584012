/*
 * Holds one EventLog row; Dapper fills its properties by column name. Create flattens an
 * EventDesc's optional old and new values into a nullable data type plus a byte array each.
 * ToEventDesc reverses this by parsing those pairs back into ValueContainers and labelling the
 * creation time as UTC.
 */
using System;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;

namespace MinoVel.Data.Dapper.Models
{
    internal sealed class EventRecord
    {
        public Guid? UserId { get; set; }
        public DateTime CreationTime { get; set; }
        public EEventLogType EventType { get; set; }
        public Guid NodeId { get; set; }
        public Guid? PropertyId { get; set; }
        public EDataType? OldValueDataType { get; set; }
        public byte[] OldValue { get; set; }
        public EDataType? NewValueDataType { get; set; }
        public byte[] NewValue { get; set; }
        public string Description { get; set; }

        #region factory

        public static EventRecord Create(EventDesc eventDesc)
        {
            return new EventRecord
            {
                UserId = eventDesc.UserId,
                CreationTime = eventDesc.CreationTime,
                EventType = eventDesc.EventType,
                NodeId = eventDesc.NodeId,
                PropertyId = eventDesc.PropertyId,

                OldValueDataType = eventDesc.OldValue?.DataType,
                OldValue = eventDesc.OldValue?.ConvertValueToBytes(),
                NewValueDataType = eventDesc.NewValue?.DataType,
                NewValue = eventDesc.NewValue?.ConvertValueToBytes(),

                Description = eventDesc.Description
            };
        }

        public EventDesc ToEventDesc()
        {
            return new EventDesc
                (
                    UserId,
                    ArchiveValue.AsUtc(CreationTime),
                    EventType,
                    NodeId,
                    PropertyId,
                    GetValueContainer(OldValue, OldValueDataType),
                    GetValueContainer(NewValue, NewValueDataType),
                    Description
                );
        }

        /// <summary>
        /// Returns null unless both the bytes and the type are present. Bytes that fail TryParse
        /// give a default value of the stored type instead, so one bad row does not stop the read,
        /// but nothing marks the value as substituted.
        /// </summary>
        private static ValueContainer GetValueContainer(byte[] byteArr, EDataType? dataType)
        {
            ValueContainer vc = null;

            if (byteArr != null && dataType != null)
            {
                if (!ValueContainer.TryParse(byteArr, dataType.Value, out vc, false))
                {
                    vc = ValueContainer.CreateDefault(dataType.Value, false);
                }
            }

            return vc;
        }

        #endregion
    }
}
