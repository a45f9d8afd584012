/*
 * LINQ-style helpers. MinBy and MaxBy return the element whose selected key is smallest or
 * largest, in a single pass. The IfNot conversions reuse an existing array or list instead of
 * copying it. Small list helpers remove the first match, filter out nulls and skip null adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beldeno.Tools
{
    public static class EnumerableTools
    {
        /// <summary>
        /// Uses Comparer&lt;TKey&gt;.Default, so TKey must implement IComparable or
        /// IComparable&lt;TKey&gt;, or the comparison fails at runtime.
        /// </summary>
        public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
        {
            return source.MinBy(selector, Comparer<TKey>.Default);
        }

        public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector, IComparer<TKey> comparer)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (selector == null)
                throw new ArgumentNullException("selector");
            if (comparer == null)
                throw new ArgumentNullException("comparer");

            using (var sourceIterator = source.GetEnumerator())
            {
                // The first element seeds the result, so an empty source has nothing to return and
                // throws.
                if (!sourceIterator.MoveNext())
                    throw new InvalidOperationException("Sequence was empty");

                var min = sourceIterator.Current;
                var minKey = selector(min);

                while (sourceIterator.MoveNext())
                {
                    var candidate = sourceIterator.Current;
                    // The selector runs exactly once per element, so keys are not recomputed
                    // during comparison.
                    var candidateProjected = selector(candidate);
                    
                    // A strict less-than keeps the earliest element on ties: for keys 3, 1, 1 the
                    // element with the first 1 is returned.
                    if (comparer.Compare(candidateProjected, minKey) < 0)
                    {
                        min = candidate;
                        minKey = candidateProjected;
                    }
                }
                
                return min;
            }
        }

        public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
        {
            return source.MaxBy(selector, Comparer<TKey>.Default);
        }

        public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector, IComparer<TKey> comparer)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (selector == null)
                throw new ArgumentNullException("selector");
            if (comparer == null)
                throw new ArgumentNullException("comparer");

            using (var sourceIterator = source.GetEnumerator())
            {
                if (!sourceIterator.MoveNext())
                    throw new InvalidOperationException("Sequence was empty");

                var max = sourceIterator.Current;
                var maxKey = selector(max);
                
                while (sourceIterator.MoveNext())
                {
                    var candidate = sourceIterator.Current;
                    var candidateProjected = selector(candidate);
                    
                    // Strict greater-than, so ties likewise keep the first element that reaches
                    // the maximum.
                    if (comparer.Compare(candidateProjected, maxKey) > 0)
                    {
                        max = candidate;
                        maxKey = candidateProjected;
                    }
                }
                
                return max;
            }
        }

        public static TSource[] ToArrayIfNot<TSource>(this IEnumerable<TSource> source)
        {
            if(source == null)
            {
                return new TSource[0];
            }

            // An existing array is returned as the same instance, not copied, so writes to the
            // result change the caller's array; null becomes an empty array.
            if ((source is TSource[]) == true)
            {
                return source as TSource[];
            }

            return source.ToArray();
        }

        public static List<TSource> ToListIfNot<TSource>(this IEnumerable<TSource> source)
        {
            if (source == null)
            {
                return new List<TSource>();
            }

            // Same rule for lists: a List<TSource> comes back as the same object, so adding to the
            // result modifies the source.
            if ((source is List<TSource>) == true)
            {
                return source as List<TSource>;
            }

            return source.ToList();
        }

        public  static bool RemoveFirst<TSource>(this List<TSource> source, Predicate<TSource> predicate)
        {
            var rslt = false;

            // Stops after the first match, so at most one element is removed; returns false when
            // nothing matches.
            for (var i = 0; i < source.Count; i++)
            {
                if (predicate(source[i]))
                {
                    source.RemoveAt(i);
                    rslt = true;
                    break;
                }
            }

            return rslt;
        }

        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> source) where T : class
        {
            // Deferred: nulls are filtered out as the result is enumerated, not when this is
            // called.
            return source.Where(s => s != null);
        }

        public static void AddSave<T>(this IList<T> source, T item) where T : class 
        {
            // Null items are skipped silently, leaving the list unchanged.
            if (item != null)
            {
                source.Add(item);
            }
        }
    }
}
