/*
 * Reads or assigns a nullable template Guid on any implementing entity.
 */
using System;
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities
{
    public interface IHasTemplateId
    {
        Guid? TemplateId { get; set; }
    }
}
