/*
 * Describes tree nodes whose children have the node's own type. The data variant adds a settable
 * payload to each node.
 */
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Hierarchy
{
    public interface IHierarchableData<TData, out THier> : IHierarchable<THier>
            where THier : IHierarchableData<TData, THier>
    {
        TData Data { get; set; }
    }

    public interface IHierarchable<out THier>
            where THier : IHierarchable<THier>
    {
        IEnumerable<THier> Children { get; }
    }
}
