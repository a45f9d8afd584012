/*
 * Nullable TemplateId, implemented by AttributeItem, Tag and the presentation entities.
 */
using System;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasTemplateId
    {
        Guid? TemplateId { get; set; }
    }
}
