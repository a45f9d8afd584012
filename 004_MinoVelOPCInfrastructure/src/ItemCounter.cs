/*
 * Keeps a thread-safe count per item and removes an entry once its count reaches zero. The range
 * methods hold the lock for the whole batch and call Increment or Decrement inside it, which works
 * because C# locks are reentrant. They return only the items whose counts cross the zero boundary.
 */
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.OPC.Infrastructure
{
    public class ItemCounter<T>
    {
        public int Increment(T item)
        {
            lock (dic)
            {
                int c = 0;
                // The first call for an item stores 1; a later call raises it, so 1 becomes 2.
                if (dic.TryGetValue(item, out c))                
                    dic[item] = ++c;                
                else
                    dic.Add(item, ++c);
                return c;
            }
        }

        public int Decrement(T item)
        {
            lock (dic)
            {
                int c = 0;
                // An absent item leaves the dictionary unchanged and returns 0.
                if (dic.TryGetValue(item, out c))
                {
                    c--;
                    // Removing the key at zero keeps Items limited to items that still have a
                    // count.
                    if (c == 0)
                        dic.Remove(item);
                    else
                        dic[item] = c;
                }
                return c;
            }
        }

        public int Count(T item)
        {
            lock (dic)
            {
                int c;
                if (dic.TryGetValue(item, out c))
                    return c;
                return 0;
            }
        }

        public IEnumerable<T> Items
        {
            get
            {
                // The keys are copied under the lock, so callers can enumerate them without
                // holding it.
                lock(dic)
                    return dic.Keys.ToList();
            }
        }

        public IEnumerable<T> IncrementRange(IEnumerable<T> items)
        {
            var ret = new List<T>();
            lock (dic)
                foreach (var item in items)
                    if (Increment(item) == 1)
                        ret.Add(item);
            return ret;
        }

        public IEnumerable<T> DecrementRange(IEnumerable<T> items)
        {
            var ret = new List<T>();
            lock (dic)
                foreach (var item in items)
                    if (Decrement(item) == 0)
                        ret.Add(item);
            return ret;
        }

        Dictionary<T, int> dic = new Dictionary<T, int>();
    }
}
