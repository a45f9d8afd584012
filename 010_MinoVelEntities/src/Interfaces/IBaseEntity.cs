/*
 * Entity contract; it redeclares Id with a setter over IHasId's read-only Id.
 */
using System;

namespace MinoVel.Entities.Interfaces
{
    public interface IBaseEntity: IHasId, ICloneable
    {
        DateTime CreationTime { get; set; }
        Guid Id { get; set; }
    }
}
