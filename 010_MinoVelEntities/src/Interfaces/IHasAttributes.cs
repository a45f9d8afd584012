/*
 * Entities owning AttributeItem values; BaseEntity.Copy writes OriginalSource through this.
 */
using MinoVel.Entities.Common;
using System.Collections.Generic;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasAttributes: IHasId
    {
        IEnumerable<AttributeItem> Attributes { get; set; }
    }

}
