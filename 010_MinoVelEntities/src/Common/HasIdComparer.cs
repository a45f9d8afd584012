/*
 * Compares IHasId values by Id alone; when T is a reference type both arguments must be non-null,
 * because Id is read directly.
 */
using MinoVel.Entities.Interfaces;
using System.Collections.Generic;

namespace MinoVel.Entities.Common
{
    public class HasIdComparer<T> : IEqualityComparer<T> where T : IHasId
    {
        public bool Equals(T x, T y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(T obj) => obj.Id.GetHashCode();
    }
}
