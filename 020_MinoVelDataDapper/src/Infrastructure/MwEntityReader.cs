using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MinoVel.Entities.Interfaces;

namespace MinoVel.Data.Dapper.Infrastructure
{
    /// <summary>
    /// Сущности по списку свойств; при appendNodeId последним столбцом идет NodeId из пары.
    /// </summary>
    public class MwEntityReader : EnumerableDataReader<Tuple<Guid, IHasId>>
    {
        public MwEntityReader(PropertyInfo[] properties, bool appendNodeId, List<Tuple<Guid, IHasId>> entities)
            : base(entities,
                properties.Select(p => p.Name).Concat(appendNodeId ? new[] { "NodeId" } : new string[0]).ToArray(),
                e => properties.Select(p => p.GetValue(e.Item2)).Concat(appendNodeId ? new object[] { e.Item1 } : new object[0]).ToArray())
        {
        }
    }
}
