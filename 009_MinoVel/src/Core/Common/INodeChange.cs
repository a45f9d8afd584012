using System;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Common
{
    /// <summary>
    /// Интерфейс доплнения для передачи информации об изменениях в сущностях.
    /// </summary>
    public interface INodeChange
    {
        /// <summary>
        /// Id of the changed node, paired with the kind of change.
        /// </summary>
        Guid NodeId { get; }

        /// <summary>
        /// The kind of change for that node, as an EChangeType value.
        /// </summary>
        EChangeType NodeChangeType { get; }
    }
}
