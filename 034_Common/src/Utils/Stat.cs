/*
 * String-keyed value table in which every read and write takes the same lock, so concurrent
 * callers are serialized. Reading an id that was never set throws KeyNotFoundException.
 */
using System.Collections.Generic;

namespace Common.Utils
{
    public class Stat<T>
    {
        private readonly IDictionary<string, T> _dic = new Dictionary<string, T>();
        private readonly object _locker = new object();

        public T this[string id]
        {
            get
            {
                lock(_locker)
                {
                    return _dic[id];
                }
            }
            set
            {
                lock (_locker)
                {
                    _dic[id] = value;
                }
            }
        }

    }
}
