/*
 * Holds an Int16 array, tagged as Int16 combined with Array, and converts it into scalars, a
 * string, and arrays of other element types. Scalar reads look only at element 0. They are allowed
 * only when the array is non-null and non-empty, and for narrow or unsigned targets only when that
 * first element fits. Array reads convert element by element and pass null through as null; for
 * narrow targets every element must fit. Bytes go through the GetBytes and ToArray extensions with
 * a BitConverter call per element.
 */
using System;
using System.Linq;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    /// <summary>
    /// Представляет контейнер Int16[].
    /// </summary>
    public class ValueContainerInt16Array : ValueContainer<Int16[]>
    {
        /// <summary>
        /// Конструктор класса ValueContainerInt16Array.
        /// </summary>
        /// <param name="value">Значение.</param>
        /// <param name="changeable">Признак того, что значение изменяемое.</param>
        internal ValueContainerInt16Array(Int16[] value, bool changeable = false)
            : base(value, changeable)
        {

        }

        #region Overrides of ValueContainer

        /// <summary>
        /// Содержащийся тип данных.
        /// </summary>
        public override EDataType DataType => EDataType.Int16 | EDataType.Array;

        /// <summary>
        /// Converts value to array of bytes.
        /// </summary>
        /// <returns>Array of bytes.</returns>
        public override byte[] ConvertValueToBytes()
        {
            // Supplies BitConverter.GetBytes as the per-element converter to the GetBytes
            // extension; a null array gives null bytes.
            return Value == null 
                ? null 
                : Value.GetBytes(BitConverter.GetBytes);
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            // A scalar Int16 container also qualifies, since it reports CanGetInt16Array as true
            // and returns its value as a one-element array.
            if (!other.CanGetInt16Array())
                return false;

            SetValue(other.GetInt16Array());

            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // Passes the array through CommonHelper.CopyObject before wrapping it, with the
            // changeable flag given here.
            var copy = CommonHelper.CopyObject(Value);

            return new ValueContainerInt16Array(copy, changeable);
        }

        /// <summary>
        /// Converts array of bytes to value.
        /// </summary>
        /// <param name="bytes">Array of bytes.</param>
        /// <returns>Value.</returns>
        public static Int16[] ConvertValueFromBytes(byte[] bytes)
        { 
            // Hands BitConverter.ToInt16 and an element width of 2 bytes to the ToArray extension
            // to rebuild the elements.
            return bytes == null 
                ? null 
                : bytes.ToArray(BitConverter.ToInt16, 2);
        }

        public override bool CanGetBool()
        {
            // Guards GetBool, which reads Value[0] without its own null or length check.
            return Value != null && Value.Length > 0;
        }

        public override bool GetBool()
        {
            return Value[0] > 0;
        }

        public override bool CanGetSByte()
        {
            // Only element 0 is checked: for {300, 5} this is false because 300 exceeds 127, even
            // though 5 would fit.
            return Value != null && Value.Length > 0 && sbyte.MinValue <= Value[0] && Value[0] <= sbyte.MaxValue;
        }

        public override sbyte GetSByte()
        {
            return (sbyte) Value[0];
        }

        public override bool CanGetByte()
        {
            return Value != null && Value.Length > 0 && byte.MinValue <= Value[0] && Value[0] <= byte.MaxValue;
        }

        public override byte GetByte()
        {
            return (byte) Value[0];
        }

        public override bool CanGetInt16()
        {
            return Value != null && Value.Length > 0;
        }

        public override short GetInt16()
        {
            return Value[0];
        }

        public override bool CanGetUInt16()
        {
            // A negative first element, as in {-3, 4}, is refused because the cast in GetUInt16
            // does no sign check.
            return Value != null && Value.Length > 0 && Value[0] >= 0;
        }

        public override ushort GetUInt16()
        {
            return (ushort) Value[0];
        }

        public override bool CanGetInt32()
        {
            return Value != null && Value.Length > 0;
        }

        public override int GetInt32()
        {
            return Value[0];
        }

        public override bool CanGetUInt32()
        {
            return Value != null && Value.Length > 0 && Value[0] >= 0;
        }

        public override uint GetUInt32()
        {
            return (uint) Value[0];
        }

        public override bool CanGetInt64()
        {
            return Value != null && Value.Length > 0;
        }

        public override long GetInt64()
        {
            return Value[0];
        }

        public override bool CanGetUInt64()
        {
            return Value != null && Value.Length > 0 && Value[0] >= 0;
        }

        public override ulong GetUInt64()
        {
            return (ulong) Value[0];
        }

        public override bool CanGetSingle()
        {
            return Value != null && Value.Length > 0;
        }

        public override float GetSingle()
        {
            return Value[0];
        }

        public override bool CanGetDouble()
        {
            return Value != null && Value.Length > 0;
        }

        public override double GetDouble()
        {
            return Value[0];
        }

        public override bool CanGetDecimal()
        {
            return Value != null && Value.Length > 0;
        }

        public override decimal GetDecimal()
        {
            return Value[0];
        }

        public override string GetString()
        {
            // Joins the elements with a single space, so {1, -2, 3} becomes "1 -2 3"; an empty
            // array gives an empty string and null gives null.
            return Value == null
                ? null
                : string.Join(' '.ToString(), Value);
        }

        public override bool CanGetBoolArray()
        {
            return true;
        }

        public override bool[] GetBoolArray()
        {
            // Maps each element by v > 0, so {2, 0, -1} becomes {true, false, false}.
            return Value == null
                ? null
                : Value.Select(v => v > 0).ToArray();
        }

        public override bool CanGetSByteArray()
        {
            // A null array passes, matching GetSByteArray returning null, and an empty array
            // passes because All is true when there are no elements. For {10, -200} this is false,
            // since -200 is below -128.
            return Value == null  || Value.All(v => sbyte.MinValue <= v && v <= sbyte.MaxValue);
        }

        public override sbyte[] GetSByteArray()
        {
            return Value == null
                ? null
                : Value.Select(v => (sbyte) v).ToArray();
        }

        public override bool CanGetByteArray()
        {
            // Every element must lie in 0..255, so {10, -1} fails on -1.
            return Value == null || Value.All(v => byte.MinValue <= v && v <= byte.MaxValue);
        }

        public override byte[] GetByteArray()
        {
            return Value == null
                ? null
                : Value.Select(v => (byte) v).ToArray();
        }

        public override bool CanGetInt16Array()
        {
            return true;
        }

        public override short[] GetInt16Array()
        {
            // Returns the stored array itself, so a caller that changes its elements changes this
            // container's value.
            return Value;
        }

        public override bool CanGetUInt16Array()
        {
            return Value != null && Value.All(v => v >= 0);
        }

        public override ushort[] GetUInt16Array()
        {
            return Value == null
                ? null
                : Value.Select(s => (ushort)s).ToArray();
        }

        public override bool CanGetInt32Array()
        {
            // Widening element types accept any array, including null, which the getter passes
            // through as null.
            return true;
        }

        public override int[] GetInt32Array()
        {
            return Value == null
                ? null
                : Value.Select(s => (int)s).ToArray();
        }

        public override bool CanGetUInt32Array()
        {
            // Refuses any negative element, because the uint cast in GetUInt32Array does no sign
            // check.
            return Value == null || Value.All(v => v >= 0);
        }

        public override uint[] GetUInt32Array()
        {
            return Value == null
                ? null
                : Value.Select(s => (uint)s).ToArray();
        }

        public override bool CanGetInt64Array()
        {
            return true;
        }

        public override long[] GetInt64Array()
        {
            return Value == null
                ? null
                : Value.Select(s => (long)s).ToArray();
        }

        public override bool CanGetUInt64Array()
        {
            return Value == null || Value.All(v => v >= 0);
        }

        public override ulong[] GetUInt64Array()
        {
            return Value == null
                ? null
                : Value.Select(s => (ulong)s).ToArray();
        }

        public override bool CanGetSingleArray()
        {
            return true;
        }

        public override float[] GetSingleArray()
        {
            // Each Int16 converts to float exactly, so no element is rounded.
            return Value == null
                ? null
                : Value.Select(s => (float)s).ToArray();
        }

        public override bool CanGetDoubleArray()
        {
            return true;
        }

        public override double[] GetDoubleArray()
        {
            return Value == null
                ? null
                : Value.Select(s => (double)s).ToArray();
        }

        public override bool CanGetDecimalArray()
        {
            return true;
        }

        public override decimal[] GetDecimalArray()
        {
            return Value == null
                ? null
                : Value.Select(s => (decimal)s).ToArray();
        }
        #endregion
    }
}
