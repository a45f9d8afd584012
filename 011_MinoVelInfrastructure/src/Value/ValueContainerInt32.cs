/*
 * Holds one Int32 and offers it as a bool, as every numeric type, and as one-element arrays of
 * each, through paired CanGet and Get methods. The CanGet methods carry all range checks, because
 * the Get casts do not test whether the value fits. Bytes are the four-byte BitConverter form, and
 * null bytes read back as 0. OnSetValue fills this container from any other container whose
 * CanGetInt32 is true.
 */
using System;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    /// <summary>
    /// Представляет контейнер Int32.
    /// </summary>
    public class ValueContainerInt32 : ValueContainer<Int32>
    {
        /// <summary>
        /// Конструктор класса ValueContainerInt32.
        /// </summary>
        /// <param name="value">Значение.</param>
        /// <param name="changeable">Признак того, что значение изменяемое.</param>
        internal ValueContainerInt32(Int32 value, bool changeable = false)
            : base(value, changeable)
        {

        }

        #region Overrides of ValueContainer

        /// <summary>
        /// Содержащийся тип данных.
        /// </summary>
        public override EDataType DataType => EDataType.Int32;

        /// <summary>
        /// Converts value to array of bytes.
        /// </summary>
        /// <returns>Array of bytes.</returns>
        public override byte[] ConvertValueToBytes()
        {
            // Produces four bytes in the machine's byte order; on a little-endian machine 1
            // becomes 01 00 00 00.
            return BitConverter.GetBytes(Value);
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            // An Int64 container qualifies only while its value lies within the Int32 range, as
            // its CanGetInt32 requires.
            if (!other.CanGetInt32())
                return false;

            SetValue(other.GetInt32());

            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // Int32 is a value type, so the copy is independent of this container; only the
            // changeable flag can differ.
            return new ValueContainerInt32(Value, changeable);
        }

        /// <summary>
        /// Converts array of bytes to value.
        /// </summary>
        /// <param name="bytes">Array of bytes.</param>
        /// <returns>Value.</returns>
        public static Int32 ConvertValueFromBytes(byte[] bytes)
        { 
            // Null gives 0; otherwise the first four bytes from index 0 are read and the rest are
            // ignored.
            if (bytes == null)
                return default(Int32);

            return BitConverter.ToInt32(bytes, 0);
        }
        public override bool CanGetBool()
        {
            return true;
        }

        public override bool GetBool()
        {
            // Zero and negative values both map to false; only positive values map to true.
            return Value > 0;
        }

        public override bool CanGetSByte()
        {
            return sbyte.MinValue <= Value && Value <= sbyte.MaxValue;
        }

        public override sbyte GetSByte()
        {
            return (sbyte)Value;
        }

        public override bool CanGetByte()
        {
            return byte.MinValue <= Value && Value <= byte.MaxValue;
        }

        public override byte GetByte()
        {
            return (byte)Value;
        }

        public override bool CanGetInt16()
        {
            // Accepts -32768..32767, so 40000 fails here even though it passes CanGetUInt16.
            return short.MinValue <= Value && Value <= short.MaxValue;
        }

        public override short GetInt16()
        {
            return (short)Value;
        }

        public override bool CanGetUInt16()
        {
            // Accepts 0..65535; both bounds are widened to int for the comparison.
            return ushort.MinValue <= Value && Value <= ushort.MaxValue;
        }

        public override ushort GetUInt16()
        {
            return (ushort)Value;
        }

        public override bool CanGetInt32()
        {
            return true;
        }

        public override int GetInt32()
        {
            return Value;
        }

        public override bool CanGetUInt32()
        {
            // Any non-negative Int32 fits in uint and in ulong, so the sign is the only test for
            // those targets.
            return Value >= 0;
        }

        public override uint GetUInt32()
        {
            return (uint)Value;
        }

        public override bool CanGetInt64()
        {
            return true;
        }

        public override long GetInt64()
        {
            return Value;
        }

        public override bool CanGetUInt64()
        {
            return Value >= 0;
        }

        public override ulong GetUInt64()
        {
            return (ulong)Value;
        }

        public override bool CanGetSingle()
        {
            return true;
        }

        public override float GetSingle()
        {
            // Convert.ToSingle rounds values above 2^24 in magnitude to the nearest float:
            // 16777217 becomes 16777216.
            return Convert.ToSingle(Value);
        }

        public override bool CanGetDouble()
        {
            return true;
        }

        public override double GetDouble()
        {
            // Every Int32 is exact as a double and as a decimal, so these conversions need no
            // range check.
            return Convert.ToDouble(Value);
        }

        public override bool CanGetDecimal()
        {
            return true;
        }

        public override decimal GetDecimal()
        {
            return Convert.ToDecimal(Value);
        }

        public override bool CanGetBoolArray()
        {
            // Gives the same result as CanGetBool, which is also unconditional; the other array
            // checks defer to their scalar checks.
            return true;
        }

        public override bool[] GetBoolArray()
        {
            // Each array getter wraps the matching scalar getter in a one-element array, so its
            // range rules are those of the scalar getter.
            return new[] { GetBool() };
        }

        public override bool CanGetSByteArray()
        {
            return CanGetSByte();
        }

        public override sbyte[] GetSByteArray()
        {
            return new[] { GetSByte() };
        }

        public override bool CanGetByteArray()
        {
            return CanGetByte();
        }

        public override byte[] GetByteArray()
        {
            return new[] { GetByte() };
        }

        public override bool CanGetInt16Array()
        {
            return CanGetInt16();
        }

        public override short[] GetInt16Array()
        {
            return new[] { GetInt16() };
        }

        public override bool CanGetUInt16Array()
        {
            return CanGetUInt16();
        }

        public override ushort[] GetUInt16Array()
        {
            return new[] { GetUInt16() };
        }

        public override bool CanGetInt32Array()
        {
            return CanGetInt32();
        }

        public override int[] GetInt32Array()
        {
            return new[] { GetInt32() };
        }

        public override bool CanGetUInt32Array()
        {
            return CanGetUInt32();
        }

        public override uint[] GetUInt32Array()
        {
            return new[] { GetUInt32() };
        }

        public override bool CanGetInt64Array()
        {
            return CanGetInt64();
        }

        public override long[] GetInt64Array()
        {
            return new[] { GetInt64() };
        }

        public override bool CanGetUInt64Array()
        {
            return CanGetUInt64();
        }

        public override ulong[] GetUInt64Array()
        {
            return new[] { GetUInt64() };
        }

        public override bool CanGetSingleArray()
        {
            return CanGetSingle();
        }

        public override float[] GetSingleArray()
        {
            return new[] { GetSingle() };
        }

        public override bool CanGetDoubleArray()
        {
            return CanGetDouble();
        }

        public override double[] GetDoubleArray()
        {
            return new[] { GetDouble() };
        }

        public override bool CanGetDecimalArray()
        {
            return CanGetDecimal();
        }

        public override decimal[] GetDecimalArray()
        {
            return new[] { GetDecimal() };
        }
        #endregion
    }
}
