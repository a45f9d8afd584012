// Stand-in for the ForEach extension of Microsoft.Practices.ObjectBuilder2, which came with the
// older Unity packages; Unity 5 no longer has it.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.ObjectBuilder2
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Calls the action for each item of the sequence, in order.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> sequence, Action<T> action)
        {
            foreach (var item in sequence)
            {
                action(item);
            }
        }
    }
}
