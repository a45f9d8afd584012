/*
 * Three tag contracts: plain strings, tag templates and Tag entities. IHasTagString and IHasTags
 * both declare Tags with different element types, so a class implementing both must implement one
 * of them explicitly.
 */
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using System.Collections.Generic;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasTagString 
    {
        IEnumerable<string> Tags { get; set; }
    }

    public interface IHasTagTemplates: IHasId
    {
        IEnumerable<TagTemplate> TagTemplates { get; set; }
    }

    public interface IHasTags : IHasId
    {
        IEnumerable<Tag> Tags { get; set; }
    }
}
