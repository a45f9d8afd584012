using System.Collections.Generic;

namespace MinoVel.Service.Tools
{
    public static class CollectionTools
    {
        /// <summary>
        /// Adds the item unless it is null.
        /// </summary>
        public static void AddNotNull<T>(this ICollection<T> source, T item) where T : class
        {
            if (item != null)
                source.Add(item);
        }
    }
}
