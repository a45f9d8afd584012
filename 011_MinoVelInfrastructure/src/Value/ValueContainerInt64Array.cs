/*
 * Holds a long array in the value-container hierarchy and converts it to and from bytes through
 * BitconverterExt using the BitConverter Int64 functions. A new value is accepted only from a
 * container that can supply a long array, and the array can be read back as space-separated text.
 */
using Beldeno.Tools;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;
using System;
using System.Linq;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerInt64Array : ValueContainer<long[]>
    {
        internal ValueContainerInt64Array(long[] value, bool changeable = false) : base(value, changeable)
        {
        }

        public override EDataType DataType { get { return EDataType.Int64 | EDataType.Array; } }

        public override byte[] ConvertValueToBytes()
        {
            if (Value == null) return null;
            // A null array gives null rather than an empty byte array, which ConvertValueFromBytes
            // then turns back into null.
            return BitconverterExt.GetBytes(Value, BitConverter.GetBytes);
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            if (!other.CanGetInt64Array()) return false;
            SetValue(other.GetInt64Array());
            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // The changeable flag comes from the caller, not from this container; how deep the
            // copy goes is up to CopyObject.
            return new ValueContainerInt64Array(Value.CopyObject(), changeable);
        }

        public static long[] ConvertValueFromBytes(byte[] bytes)
        {
            if (bytes == null) return null;
            // 8 is the byte size of a long, the width each element is read at.
            return BitconverterExt.ToArray(bytes, BitConverter.ToInt64, 8);
        }

        public override bool CanGetString()
        {
            return true;
        }

        public override string GetString()
        {
            if (Value == null) return string.Empty;
            // For { 1, -2, 3 } this yields "1 -2 3"; a null array yields an empty string.
            return string.Join(' '.ToString(), Value);
        }
    }
}
