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
                // Times are labelled UTC (see AsUtc).
                return PropertyValue.Create(PropertyId, vc, AsUtc(CreationTime), Quality,
                    AsUtc(UpdateTime), UserId);    
            }
            catch 
            {
                // If the stored bytes cannot be parsed, a default value of the same type is
                // returned with quality BAD_READ_FROM_BASE, so reading never throws here.
                vc = ValueContainer.CreateDefault(DataType, false);
                return PropertyValue.Create(PropertyId, vc, AsUtc(CreationTime), Quality.BAD_READ_FROM_BASE,
                    AsUtc(UpdateTime), UserId);
            }
        }

        /// <summary>
        /// A time read without a kind (datetime2, timestamp) holds UTC and keeps its ticks; a
        /// local one (timestamptz as Npgsql reads it) is converted to UTC.
        /// </summary>
        internal static DateTime AsUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : new DateTime(time.Ticks, DateTimeKind.Utc);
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
