/*
 * Wraps another IConverter and caches results in both directions. Serialize looks the object up in
 * one Cacher, and Deserialize looks the byte content up in another. The wrapped converter is
 * called only on a miss, and its result is stored. Byte arrays are keyed by content through the
 * nested comparer, so two distinct arrays with equal bytes share one entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Contexts;
using Common.Utils;

namespace Common.Converters
{
    [Synchronization]
    public class CachedConverter: IConverter
    {
        private readonly IConverter _base;

        private readonly ICacher<object, byte[]> _cacheSerialize = new Cacher<object, byte[]>();
        private readonly ICacher<byte[], object> _cacheDeserialize = new Cacher<byte[], object>(new ByteArrComparer());


        public CachedConverter(IConverter baseConverter)
        {
            _base = baseConverter;
        }

        public byte[] Serialize(object obj)
        {
            if (_cacheSerialize.Contains(obj)) return _cacheSerialize.Get(obj);
            return _cacheSerialize.Add(obj, _base.Serialize(obj));
        }

        public object Deserialize(byte[] data)
        {
            if(_cacheDeserialize.Contains(data)) return _cacheDeserialize.Get(data);
            // A hit returns the stored object itself, so repeat calls with equal bytes give every
            // caller the same instance.
            return  _cacheDeserialize.Add(data, _base.Deserialize(data));
        }

        public double Efficient
        {
            get
            {
                // Plain mean of the two hit ratios, each computed by Cacher.Efficient.
                return (_cacheDeserialize.Efficient + _cacheSerialize.Efficient)/2.0;
            }
        }

        class ByteArrComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] x, byte[] y)
            {
                if (x.Length != y.Length) return false;
                for(int i=0; i<x.Length; i++)
                {
                    if (x[i] != y[i]) return false;
                }
                return true;
            }

            public int GetHashCode(byte[] obj)
            {
                // Polynomial rolling hash with unchecked int overflow: for {1, 2} the steps are
                // 0*239+1 = 1, then 1*239+2 = 241.
                int hash = 0;
                for (int i = 0; i < obj.Length; i++)
                    hash = hash*239 + obj[i];

                return hash;
            }
        }
    }
}
