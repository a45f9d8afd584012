/*
 * Exposes a settable, non-nullable Guid of the original template.
 */
using System;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasOriginalTemplateId
    {
        Guid OriginalTemplateId { get; set; }
    }
}
