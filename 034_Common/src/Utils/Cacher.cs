/*
 * Bounded lookup table. ICacher exposes lookup, insert and a hit ratio; Cacher keeps keys in _set
 * and values in _dic, using the same comparer for both. Contains counts each lookup for Efficient.
 * Add evicts a random batch of keys once the count has gone past the limit. Callers are expected
 * to call Contains before Get, since Get on an absent key throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;

namespace Common.Utils
{
    public interface ICacher<TF, TK>
    {
        bool Contains(TF f);
        TK Add(TF f, TK t);
        TK Get(TF f);
        double Efficient { get; }
    }

    public class Cacher<TF, TK> : ICacher<TF, TK>
    {
        private static readonly Random Random = new Random();
        private readonly IDictionary<TF, object> _set;
        private readonly IDictionary<TF, TK> _dic;


        private const int DefaultMaxSetSize = 1024;

        private double _qtyOk;
        /// <summary>
        /// Starts at 1 so Efficient never divides by zero. It reads 0 before any lookup, and after
        /// three lookups with two hits it reads 2/4 = 0.5.
        /// </summary>
        private double _qty = 1;
        private readonly int _maxSetSize;
        /// <summary>
        /// Half of the limit; Compact removes maxSetSize - _compactSetSize keys each time it runs.
        /// </summary>
        private readonly int _compactSetSize;

        public Cacher()
            : this(DefaultMaxSetSize)
        {
        }

        public Cacher(int maxSetSize)
        {
            _set = new Dictionary<TF, object>();
            _dic = new Dictionary<TF, TK>();
            _maxSetSize = maxSetSize;
            _compactSetSize = maxSetSize / 2;
        }

        public Cacher(IEqualityComparer<TF> eqCmp)
            : this(eqCmp, DefaultMaxSetSize)
        {
        }

        public Cacher(IEqualityComparer<TF> eqCmp, int maxSetSize)
        {
            _maxSetSize = maxSetSize;
            _compactSetSize = maxSetSize / 2;
            _set = new Dictionary<TF, object>(eqCmp);
            _dic = new Dictionary<TF, TK>(eqCmp);
        }

        public bool Contains(TF f)
        {
            var ret = _set.ContainsKey(f);
            _qty++;
            if(ret)_qtyOk++;
            return ret;
        }

        /// <summary>
        /// Picks qty elements of arr uniformly at random, keeping their original order. The first
        /// qty flags are set, shuffled with a Fisher-Yates pass, and the flagged elements are
        /// collected. qty must not exceed arr.Length.
        /// </summary>
        private static T[] GetRandomSubset<T>(T[] arr, int qty)
        {
            var n = arr.Length;

            var b = new bool[n];
            for (int i = 0; i < qty; i++) b[i] = true;
            for (int i = 1; i < n; i++)
            {
                var j = Random.Next(i + 1);
                var t = b[i];
                b[i] = b[j];
                b[j] = t;
            }
            var retArr = new T[qty];
            int k = 0, j2=0;
            for (; k < n; k++) if (b[k]) retArr[j2++] = arr[k];
            return retArr;
        }

        private void Compact()
        {
            var arr = new TF[_set.Count];

            int i = 0;
            foreach(var k in _set.Keys)
                arr[i++] = k;

            // With the default limit this runs at 1025 keys and removes 512 of them, leaving 513.
            // The same keys also leave _dic, so the two tables stay in step.
            foreach(var e in GetRandomSubset(arr, _maxSetSize - _compactSetSize))
            {
                _set.Remove(e);
                _dic.Remove(e);
            }
        }

        public TK Add(TF f, TK t)
        {
            // The check comes before the insert, so the set can grow to maxSetSize + 1 before the
            // next Add compacts it.
            if (_set.Count > _maxSetSize) Compact();
            _set[f] = null;
            return (_dic[f] = t);
        }

        public TK Get(TF f)
        {
            return _dic[f];
        }

        public double Efficient {
            get {
                return _qtyOk/_qty;
            }
        }
    }
}
