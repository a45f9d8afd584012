/*
 * Keeps items in an int-keyed dictionary whose keys come from the items themselves through a key
 * function, with a private lock around its own members. Add(T) derives the key, then stores the
 * item or, for a default item, removes that key; AddRange and the indexer setter share the same
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.OPCDA_s
{
    internal class SafeHashDict<T>:Dictionary<int, T>
    {
        public class DuplicateKeyException:Exception
        {
            public DuplicateKeyException():base()
        {
            }
        }

        private Func<T, int> m_keyGetter = null;
        private readonly object _locker = new object();
        public SafeHashDict(Func<T, int> keyGetter)
        {
            // With no key function, an item's GetHashCode becomes its key.
            m_keyGetter = keyGetter??(t=>t.GetHashCode());
        }
        public new T this[int key]
        {
            get
            {
                lock (_locker)
                    return TryGetValue(key, out T ret) ? ret : default(T);
            }
            set
            {
                lock (_locker)
                    base[key] = value;
            }
        }

        public int Add(T item)
        {
            lock (_locker)
            {
                var key = m_keyGetter(item);

                // A default item (null, or zero for numbers) removes whatever is stored under its
                // key.
                if (EqualityComparer<T>.Default.Equals(default(T), item))
                    Remove(key);
                else
                {
                    // Unlike the indexer setter, Add refuses to overwrite an existing key.
                    if (ContainsKey(key))
                        throw new DuplicateKeyException();
                    this[key] = item;
                }
                return key;
            }
        }
        public void AddRange(IEnumerable<T> items)
        {
            // Each Add locks separately, so a duplicate midway leaves earlier items added.
            foreach(var item in items)
            {
                Add(item);
            }
        }
        public List<T> ValuesToList(Predicate<T> pred)
        {
            lock (_locker)
                return Values.Where(i => pred(i)).ToList();
        }
        public List<T> ValuesToList()
        {
            lock (_locker)
                return Values.ToList();
        }

        public void AddIfNotContains(int key, T value)
        {
            lock (_locker)
            {
                // Here the caller supplies the key, and an existing entry is kept silently.
                if (!ContainsKey(key))
                    Add(key, value);
            }
        }
    }
}
