using System;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;

namespace MinoVel.Data.Dapper.Models
{
    /// <summary>
    /// Row shape for an archived property value; the value is stored as bytes with its data type
    /// beside it.
    /// </summary>
    public sealed class ArchiveValue
    {
        public DateTime CreationTime { get; set; }
        public DateTime UpdateTime { get; set; }

        [PrimaryKey]
        public Guid PropertyId { get; set; }
        
        public Quality Quality { get; set; }
        public EDataType DataType { get; set; }
        public byte[] DataValue { get; set; }
        public Guid? UserId { get; set; }

        public static ArchiveValue Create(PropertyValue value)
        {
            return new ArchiveValue()
            {
                CreationTime = value.CreationTime,
                UpdateTime = value.UpdateTime,
                Quality = value.Quality,
                PropertyId = value.PropertyId,
                DataType = value.ValueContainer.DataType,
                DataValue = value.ValueContainer.ConvertValueToBytes(),
                UserId = value.UserId
            };
        }

        public PropertyValue ToPropertyValue()
        {
            ValueContainer vc;
            try
            {
                vc = ValueContainer.Parse(DataValue, DataType, false);
                // Times are re-tagged as UTC with the same ticks, since values read from the
                // database come back without a kind.
                return PropertyValue.Create(PropertyId, vc, new DateTime(CreationTime.Ticks, DateTimeKind.Utc), Quality,
                    new DateTime(UpdateTime.Ticks, DateTimeKind.Utc), UserId);    
            }
            catch 
            {
                // If the stored bytes cannot be parsed, a default value of the same type is
                // returned with quality Bad_NoValues, so reading never throws here.
                vc = ValueContainer.CreateDefault(DataType, false);
                return PropertyValue.Create(PropertyId, vc, new DateTime(CreationTime.Ticks, DateTimeKind.Utc), Quality.Bad_NoValues,
                    new DateTime(UpdateTime.Ticks, DateTimeKind.Utc), UserId);
            }
        }

        public object Clone()
        {
            // The byte array is shared, not copied, between the original and the clone.
            return new ArchiveValue()
            {
                PropertyId = PropertyId,
                CreationTime = CreationTime,
                DataType = DataType,
                DataValue = DataValue,
                Quality = Quality,
                UpdateTime = UpdateTime,
                UserId = UserId
            };
        }
    }
}
