/*
 * Treats two IHasId values as equal when their Id values match, and hashes by Id so they can key
 * sets and dictionaries.
 */
using System.Collections.Generic;

namespace MinoVel.Infrastructure.ObjectModel
{
    public class HasIdComparer<T> : IEqualityComparer<T> where T : IHasId
    {
        public bool Equals(T x, T y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(T obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
