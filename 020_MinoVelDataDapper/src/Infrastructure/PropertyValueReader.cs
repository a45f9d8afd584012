using System.Collections.Generic;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Data.Dapper.Infrastructure
{
    /// <summary>
    /// Значения свойств в порядке столбцов PropertyValue / PropertyValueArch.
    /// </summary>
    public class PropertyValueReader : EnumerableDataReader<PropertyValue>
    {
        public PropertyValueReader(IEnumerable<PropertyValue> values)
            : base(values,
                new[] { "PropertyId", "CreationTime", "Quality", "UpdateTime", "UserId", "DataType", "DataValue" },
                v => new object[] { v.PropertyId, v.CreationTime, v.Quality, v.UpdateTime, v.UserId, v.DataType, v.ValueContainer?.ConvertValueToBytes() })
        {
        }
    }
}
