/*
 * Entities carrying attribute templates alongside their IHasId identity.
 */
using MinoVel.Entities.Templates;
using System.Collections.Generic;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasAttributesTemplates : IHasId
    {
        IEnumerable<AttributeTemplate> AttributeTemplates { get; set; }
    }
}
