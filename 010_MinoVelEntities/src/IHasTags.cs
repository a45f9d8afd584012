/*
 * Exposes a read-only sequence of Tag objects for any implementing entity.
 */
using System.Collections.Generic;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    public interface IHasTags
    {
        IEnumerable<Tag> Tags { get; }
    }
}
