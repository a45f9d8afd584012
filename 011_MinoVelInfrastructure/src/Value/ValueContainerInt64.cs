/*
 * Holds one Int64 and offers it as a bool, as every numeric type, and as one-element arrays of
 * each, with each Get paired with a CanGet check. Every narrower target, signed or unsigned, is
 * allowed only when the value lies within that type's range; the Get casts do not check this
 * themselves. Bytes are the eight-byte BitConverter form, and null bytes read back as 0.
 * OnSetValue fills this container from any other container whose CanGetInt64 is true.
 */
using System;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    /// <summary>
    /// Представляет контейнер Int64.
    /// </summary>
    public class ValueContainerInt64 : ValueContainer<Int64>
    {
        /// <summary>
        /// Конструктор класса ValueContainerInt64.
        /// </summary>
        /// <param name="value">Значение.</param>
        /// <param name="changeable">Признак того, что значение изменяемое.</param>
        internal ValueContainerInt64(Int64 value, bool changeable = false)
            : base(value, changeable)
        {

        }

        #region Overrides of ValueContainer

        /// <summary>
        /// Converts value to array of bytes.
        /// </summary>
        /// <returns>Array of bytes.</returns>
        public override byte[] ConvertValueToBytes()
        {
            // Produces eight bytes in the machine's byte order, the same width that
            // ConvertValueFromBytes reads back.
            return BitConverter.GetBytes(Value);
        }

        /// <summary>
        /// Содержащийся тип данных.
        /// </summary>
        public override EDataType DataType => EDataType.Int64;

        protected override bool OnSetValue(ValueContainer other)
        {
            // The scalar Int16 and Int32 containers always pass this test, since their CanGetInt64
            // returns true.
            if (!other.CanGetInt64())
                return false;

            SetValue(other.GetInt64());

            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // Int64 is a value type, so the new container holds its own copy; only the changeable
            // flag may differ.
            return new ValueContainerInt64(Value, changeable);
        }

        /// <summary>
        /// Converts array of bytes to value.
        /// </summary>
        /// <param name="bytes">Array of bytes.</param>
        /// <returns>Value.</returns>
        public static Int64 ConvertValueFromBytes(byte[] bytes)
        { 
            // Null gives 0; otherwise eight bytes from index 0 are read and any extra bytes are
            // ignored.
            if (bytes == null)
                return default(Int64);

            return BitConverter.ToInt64(bytes, 0);
        }

        public override bool CanGetBool()
        {
            return true;
        }

        public override bool GetBool()
        {
            // Only positive values give true; 0 and negatives give false.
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
            return short.MinValue <= Value && Value <= short.MaxValue;
        }

        public override short GetInt16()
        {
            return (short)Value;
        }

        public override bool CanGetUInt16()
        {
            return ushort.MinValue <= Value && Value <= ushort.MaxValue;
        }

        public override ushort GetUInt16()
        {
            return (ushort)Value;
        }

        public override bool CanGetInt32()
        {
            // Accepts -2147483648..2147483647, so 3000000000 fails here but passes CanGetUInt32.
            return int.MinValue <= Value && Value <= int.MaxValue;
        }

        public override int GetInt32()
        {
            return (int)Value;
        }

        public override bool CanGetUInt32()
        {
            // Accepts 0..4294967295; the uint bounds are widened to long for the comparison.
            return uint.MinValue <= Value && Value <= uint.MaxValue;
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
            // Any non-negative long fits in ulong, so the sign is the only test.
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
            // The implicit long-to-float conversion rounds large magnitudes to the nearest float:
            // 16777217 becomes 16777216.
            return Value;
        }

        public override bool CanGetDouble()
        {
            return true;
        }

        public override double GetDouble()
        {
            // A double holds integers exactly only up to 2^53, so 9007199254740993 is returned as
            // 9007199254740992.
            return Value;
        }

        public override bool CanGetDecimal()
        {
            return true;
        }

        public override decimal GetDecimal()
        {
            // Decimal holds every Int64 value exactly.
            return Value;
        }

        public override bool CanGetBoolArray()
        {
            return true;
        }

        public override bool[] GetBoolArray()
        {
            // Each array getter wraps the matching scalar getter in a one-element array. Each
            // array check defers to its scalar check, except CanGetBoolArray, which returns true
            // just as CanGetBool does.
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
