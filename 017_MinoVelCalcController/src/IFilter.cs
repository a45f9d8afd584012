/*
 * Reduces several values for one input to one value.
 */
using System.Collections.Generic;

namespace MinoVel.CalcController
{
    public interface IFilter<T>
    {
        T FilterValues(IEnumerable<T> values);
    }
}
