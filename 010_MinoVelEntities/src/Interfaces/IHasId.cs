/*
 * Read-only Guid identity, used by HasIdComparer and by IHasInnerItems constraints.
 */
using System;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasId
    {
        Guid Id { get; }
    }
}
