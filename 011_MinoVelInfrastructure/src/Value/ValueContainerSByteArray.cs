/*
 * Wraps a signed byte array and answers the shared conversion queries: each CanGetX says whether
 * the matching GetX may be called, and GetX does the conversion. Scalar getters read only the
 * first element, while array getters convert element by element. Unsigned targets are refused when
 * a negative value is involved: the first element for scalars, any element for arrays.
 * ConvertValueToBytes and ConvertValueFromBytes form a pair that moves the array through raw
 * bytes. OnSetValue takes a new array from another container through that container's own
 * CanGetSByteArray and GetSByteArray.
 */
using System;
using System.Linq;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerSByteArray : ValueContainer<sbyte[]>
    {
        internal ValueContainerSByteArray(sbyte[] value, bool changeable = false)
            : base(value, changeable)
        {
        }

        public override EDataType DataType
        {
            get
            {
                return EDataType.SByte | EDataType.Array;
            }
        }

        /// <summary>
        /// Each element keeps its bit pattern, so negative values become bytes above 127.
        /// </summary>
        public override byte[] ConvertValueToBytes()
        {
            if (this.Value == null)
                return null;

            // Example: {-1, -128, 5} becomes {255, 128, 5}. The unchecked cast keeps this from
            // throwing even when the build checks arithmetic.
            return this.Value.Select(v => unchecked((byte)v)).ToArray();
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            // If the other container cannot supply a signed byte array, the current value is left
            // as it is, and false tells the caller the assignment was refused.
            if (!other.CanGetSByteArray())
                return false;

            this.SetValue(other.GetSByteArray());
            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // The array is passed through CopyObject before it is wrapped. The copy gets the
            // changeable flag passed in, not this container's own.
            return new ValueContainerSByteArray(this.Value.CopyObject(), changeable);
        }

        /// <summary>
        /// Each byte keeps its bit pattern, so bytes above 127 become negative values.
        /// </summary>
        public static sbyte[] ConvertValueFromBytes(byte[] bytes)
        {
            if (bytes == null)
                return null;

            // Example: {255, 128, 5} becomes {-1, -128, 5}, the inverse of ConvertValueToBytes.
            return bytes.Select(b => unchecked((sbyte)b)).ToArray();
        }

        public override bool CanGetBool()
        {
            // Scalar access needs at least one element. A null or empty array refuses every scalar
            // conversion, and the matching Get methods would throw on Value[0].
            return this.Value != null && this.Value.Length >= 1;
        }

        public override bool GetBool()
        {
            // Only the first element counts, and only positive values are true: {3, -1} gives
            // true, while {-5} and {0} give false.
            return this.Value[0] > 0;
        }

        public override bool CanGetSByte()
        {
            return this.Value != null && this.Value.Length >= 1;
        }

        public override sbyte GetSByte()
        {
            return this.Value[0];
        }

        public override bool CanGetByte()
        {
            // Only the first element must be non-negative, so {-1} is refused while {0, -1} is
            // accepted.
            return this.Value != null && this.Value.Length >= 1 && this.Value[0] >= 0;
        }

        public override byte GetByte()
        {
            // CanGetByte limits Value[0] to 0..127, a range this cast keeps unchanged.
            return (byte)this.Value[0];
        }

        public override bool CanGetInt16()
        {
            return this.Value != null && this.Value.Length >= 1;
        }

        public override short GetInt16()
        {
            // This is a signed widening, so -128 stays -128. Like every scalar getter here, it
            // ignores all elements after the first.
            return this.Value[0];
        }

        public override bool CanGetUInt16()
        {
            return this.Value != null && this.Value.Length >= 1 && this.Value[0] >= 0;
        }

        public override ushort GetUInt16()
        {
            return (ushort)this.Value[0];
        }

        public override bool CanGetInt32()
        {
            return this.Value != null && this.Value.Length >= 1;
        }

        public override int GetInt32()
        {
            return this.Value[0];
        }

        public override bool CanGetUInt32()
        {
            return this.Value != null && this.Value.Length >= 1 && this.Value[0] >= 0;
        }

        public override uint GetUInt32()
        {
            return (uint)this.Value[0];
        }

        public override bool CanGetInt64()
        {
            return this.Value != null && this.Value.Length >= 1;
        }

        public override long GetInt64()
        {
            return this.Value[0];
        }

        public override bool CanGetUInt64()
        {
            return this.Value != null && this.Value.Length >= 1 && this.Value[0] >= 0;
        }

        public override ulong GetUInt64()
        {
            return (ulong)this.Value[0];
        }

        public override bool CanGetSingle()
        {
            return this.Value != null && this.Value.Length >= 1;
        }

        public override float GetSingle()
        {
            return this.Value[0];
        }

        public override bool CanGetDouble()
        {
            return this.Value != null && this.Value.Length >= 1;
        }

        public override double GetDouble()
        {
            return this.Value[0];
        }

        public override bool CanGetDecimal()
        {
            return this.Value != null && this.Value.Length >= 1;
        }

        public override decimal GetDecimal()
        {
            return this.Value[0];
        }

        public override string GetString()
        {
            if (this.Value == null)
                return null;

            // Elements are joined with single spaces, so {-1, 2, 30} becomes "-1 2 30".
            // ValueContainerString's array getters split that same layout back apart. An empty
            // array gives an empty string.
            return string.Join(' '.ToString(), this.Value);
        }

        public override bool CanGetBoolArray()
        {
            // Every sbyte converts to bool, so this is true even for a null array; the getter then
            // returns null.
            return true;
        }

        public override bool[] GetBoolArray()
        {
            if (this.Value == null)
                return null;

            // This applies GetBool's rule to each element: {2, 0, -3} becomes {true, false,
            // false}.
            return this.Value.Select(v => v > 0).ToArray();
        }

        public override bool CanGetSByteArray()
        {
            return true;
        }

        public override sbyte[] GetSByteArray()
        {
            // The stored array itself is returned, not a copy, so writing to the result changes
            // this container's value.
            return this.Value;
        }

        public override bool CanGetByteArray()
        {
            // Null passes, and so does an empty array, because All is true when there are no
            // elements. {0, 127} passes and {1, -1} fails.
            return this.Value == null || this.Value.All(v => v >= 0);
        }

        public override byte[] GetByteArray()
        {
            if (this.Value == null)
                return null;

            // After CanGetByteArray only non-negative elements arrive here, and they keep their
            // value. ConvertValueToBytes is the variant that maps negative values by bit pattern
            // instead.
            return this.Value.Select(v => (byte)v).ToArray();
        }

        public override bool CanGetInt16Array()
        {
            return true;
        }

        public override short[] GetInt16Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Select(s => (short)s).ToArray();
        }

        public override bool CanGetUInt16Array()
        {
            // This uses the same non-negative rule as CanGetByteArray. The signed and
            // floating-point array checks accept everything, because every sbyte fits those types.
            return this.Value == null || this.Value.All(v => v >= 0);
        }

        public override ushort[] GetUInt16Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Select(s => (ushort)s).ToArray();
        }

        public override bool CanGetInt32Array()
        {
            return true;
        }

        public override int[] GetInt32Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Select(s => (int)s).ToArray();
        }

        public override bool CanGetUInt32Array()
        {
            return this.Value == null || this.Value.All(v => v >= 0);
        }

        public override uint[] GetUInt32Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Select(s => (uint)s).ToArray();
        }

        public override bool CanGetInt64Array()
        {
            return true;
        }

        public override long[] GetInt64Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Select(s => (long)s).ToArray();
        }

        public override bool CanGetUInt64Array()
        {
            return this.Value == null || this.Value.All(v => v >= 0);
        }

        public override ulong[] GetUInt64Array()
        {
            if (this.Value == null)
                return null;

            return this.Value.Select(s => (ulong)s).ToArray();
        }

        public override bool CanGetSingleArray()
        {
            return true;
        }

        public override float[] GetSingleArray()
        {
            if (this.Value == null)
                return null;

            return this.Value.Select(s => (float)s).ToArray();
        }

        public override bool CanGetDoubleArray()
        {
            return true;
        }

        public override double[] GetDoubleArray()
        {
            if (this.Value == null)
                return null;

            return this.Value.Select(s => (double)s).ToArray();
        }

        public override bool CanGetDecimalArray()
        {
            return true;
        }

        public override decimal[] GetDecimalArray()
        {
            if (this.Value == null)
                return null;

            return this.Value.Select(s => (decimal)s).ToArray();
        }
    }
}
