/*
 * Extension methods that keep IDictionary contents in step with incoming items: single-key add,
 * add-or-replace, and list-valued entries that grow by appending. AddOrUpdate and
 * AddOrUpdateCollection do the core work. AddOrUpdateRange and the AddRange overloads loop over
 * their input and pass each pair to one of these two methods. As a result, a later duplicate key
 * replaces the earlier value in a plain dictionary but appends to the list in a list-valued one.
 * TryAddUnique is what the Try variants use to keep list entries distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beldeno.Tools
{
    public static class DictionaryTools
    {
        /// <summary>
        /// Keeps the first value stored for a key: when the key exists, the new value is dropped
        /// silently instead of Add throwing on the duplicate.
        /// </summary>
        public static void AddIfNoContent<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
        {
            if (dict.ContainsKey(key))
            {
                return;
            }

            dict.Add(key, value);
        }

        /// <summary>
        /// Returns true of any action with dictionary is implemented
        /// </summary>
        public static bool AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
        {
            TValue oldValue;
            // Reports whether the dictionary changed. Example: with {a:1}, AddOrUpdate(a, 1)
            // returns false and leaves it alone, AddOrUpdate(a, 2) stores 2 and returns true, and
            // AddOrUpdate(b, 3) adds b and returns true.
            if (dict.TryGetValue(key, out oldValue))
            {
                // object.Equals lets a null stored value or a null argument be compared without
                // dereferencing it; two nulls count as equal.
                if(object.Equals(oldValue, value))
                {
                    return false;
                }
                dict[key] = value;
            }
            else
            {
                dict[key] = value;
            }

            return true;
        }

        public static void AddOrUpdateRange<TKey, TValue>(this IDictionary<TKey, TValue> dict, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
                dict.AddOrUpdate(item.Key, item.Value);
        }

        /// <summary>
        /// The key must already exist, because the indexer read throws KeyNotFoundException for a
        /// missing key; returns false when the stored value already equals the new one.
        /// </summary>
        public static bool Update<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
        {
            if (dict[key].Equals(value))
            {
                return false;
            }
            dict[key] = value;
            return true;
        }

        /// <summary>
        /// Appends to the existing list in place, so duplicates are kept; a missing key gets a new
        /// one-item list.
        /// </summary>
        public static void AddOrUpdateCollection<TKey, TValue>(this IDictionary<TKey, List<TValue>> dict, TKey key, TValue value)
        {
            List<TValue> oldValue;
            if (dict.TryGetValue(key, out oldValue))
            {
                oldValue.Add(value);
            }
            else
            {
                dict.Add(key, new List<TValue> { value });
            }
        }

        /// <summary>
        /// Returns false only when the key exists and its list already holds the value; a new key
        /// always gets a new one-item list and true.
        /// </summary>
        public static bool TryAddOrUpdateCollection<TKey, TValue>(this IDictionary<TKey, List<TValue>> dict, TKey key, TValue value)
        {
            List<TValue> oldValue;
            if (dict.TryGetValue(key, out oldValue))
            {
                return oldValue.TryAddUnique(value);
            }

            dict.Add(key, new List<TValue> { value });

            return true;
        }

        public static void AddOrUpdateCollection<TKey, TValue>(this IDictionary<TKey, List<TValue>> dict, TKey key, IEnumerable<TValue> value)
        {
            List<TValue> oldValue;
            if (dict.TryGetValue(key, out oldValue))
            {
                oldValue.AddRange(value);
            }
            else
            {
                // ToList copies the input into a new list, so later appends under this key don't
                // alter the caller's collection.
                dict.Add(key, value.ToList());
            }
        }

        /// <summary>
        /// Returns how many items were added. For an existing key holding [1, 2], the input [2, 3,
        /// 3] adds 3 once and returns 1; for a new key the same input is stored as is, duplicates
        /// included, and 3 is returned.
        /// </summary>
        public static int TryAddOrUpdateCollection<TKey, TValue>(this IDictionary<TKey, List<TValue>> dict, TKey key, IEnumerable<TValue> value)
        {
            List<TValue> oldValue;
            if (dict.TryGetValue(key, out oldValue))
            {
                var count = 0;
                // The input is copied first, so passing the very list stored under this key does
                // not modify that list while it is being enumerated.
                foreach (var item in value.ToList())
                {
                    if (oldValue.TryAddUnique(item))
                    {
                        count++;
                    }
                }

                return count;
            }

            var list = value.ToList();
            dict.Add(key, list);

            return list.Count;
        }

        public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
        {
            TValue val;
            if (dict.TryGetValue(key, out val))
            {
                return val;
            }

            // TValue needs a public parameterless constructor (value types get their default). The
            // new instance is stored before it is returned, so the caller can fill it in place,
            // e.g. an empty List<int> for a missing key.
            val = Activator.CreateInstance<TValue>();
            dict.Add(key, val);

            return val;
        }

        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dict, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            // A null dictionary or null items make every AddRange overload a no-op instead of
            // throwing.
            if (dict == null || items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                dict.AddOrUpdate(item.Key, item.Value);
            }
        }

        public static void AddRange<TKey, TValue>(this IDictionary<TKey, List<TValue>> dict, Dictionary<TKey, IEnumerable<TValue>> items)
        {
            if (dict == null || items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                dict.AddOrUpdateCollection(item.Key, item.Value);
            }
        }

        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dict, IEnumerable<TValue> items, Func<TValue, TKey> keySelector)
        {
            if (dict == null || items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                dict.AddOrUpdate(keySelector(item), item);
            }
        }

        public static void AddRange<TKey, TValue, TOther>(this IDictionary<TKey, TValue> dict, IEnumerable<TOther> items, Func<TOther, TKey> keySelector, Func<TOther, TValue> valueSelector)
        {
            if (dict == null || items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                dict.AddOrUpdate(keySelector(item), valueSelector(item));
            }
        }

        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dict, IEnumerable<TKey> items, Func<TKey, TValue> valueSelector)
        {
            if (dict == null || items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                dict.AddOrUpdate(item, valueSelector(item));
            }
        }

        public static void AddRange<TKey, TValue>(this IDictionary<TKey, List<TValue>> dict, IEnumerable<TValue> items, Func<TValue, TKey> keySelector)
        {
            if (dict == null || items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                dict.AddOrUpdateCollection(keySelector(item), item);
            }
        }

        public static void RemoveRange<TKey, TValue>(this IDictionary<TKey, TValue> dict, IEnumerable<TKey> keys)
        {
            if (dict == null || keys == null)
            {
                return;
            }

            foreach (var key in keys)
            {
                // Absent keys are ignored, since Remove just returns false for them.
                dict.Remove(key);
            }
        }

        /// <summary>
        /// Получение значения по ключу. Если такого ключа нет, то возвращается значение null
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key) where TValue : class
        {
            TValue val;
            if (dict.TryGetValue(key, out val))
            {
                return val;
            }

            return default(TValue);
        }

        public static bool TryAddUnique<TKey>(this IList<TKey> source, TKey value)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            // Contains uses the list's default equality and scans the whole list, so each call is
            // linear in the list length.
            if (source.Contains(value) == false)
            {
                source.Add(value);

                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
