/*
 * Serializes and deserializes objects with a DataContractSerializer built for the Type passed to
 * the constructor, creating a new serializer on each call.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Common.Converters
{
    public class DataContractConverter: IConverter
    {
        private Type _dataType;

        public DataContractConverter(Type datatype)
        {
            _dataType = datatype;
        }

        public byte[] Serialize(object obj)
        {
            var ds = new DataContractSerializer(_dataType);
            var mstr = new MemoryStream();
            ds.WriteObject(mstr, obj);
            var ret = new byte[mstr.Length];
            // Rewinding to 0 is needed because WriteObject leaves the position at the end, where
            // Read would copy nothing.
            mstr.Position = 0;
            mstr.Read(ret, 0, ret.Length);
            return ret;
        }

        public object Deserialize(byte[] data)
        {
            var mstr = new MemoryStream(data);
            var ds = new DataContractSerializer(_dataType);
            return ds.ReadObject(mstr);
        }

    }
}
