/*
 * Entities carrying access control record templates as a settable sequence.
 */
using MinoVel.Entities.Templates;
using System.Collections.Generic;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasAccessListTemplates:IHasId
    {
        IEnumerable<AccessControlRecordTemplate> AccessListTemplate { get; set; }
    }
}
