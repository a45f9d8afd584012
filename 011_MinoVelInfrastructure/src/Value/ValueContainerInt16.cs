/*
 * Holds one Int16 and converts it on request into every numeric type, a bool, and one-element
 * arrays of each. Each Get method is paired with a CanGet method. Callers such as OnSetValue in
 * the other containers check CanGet first, because the Get casts do no range check of their own.
 * Widening targets are always allowed; narrower or unsigned targets are allowed only when the
 * value fits. Bytes are the value's two-byte BitConverter form.
 */
using System;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    /// <summary>
    /// Представляет контейнер Int16.
    /// </summary>
    public class ValueContainerInt16 : ValueContainer<Int16>
    {
        /// <summary>
        /// Конструктор класса ValueContainerInt16.
        /// </summary>
        /// <param name="value">Значение.</param>
        /// <param name="changeable">Признак того, что значение изменяемое.</param>
        internal ValueContainerInt16(Int16 value, bool changeable = false)
            : base(value, changeable)
        {

        }

        #region Overrides of ValueContainer

        /// <summary>
        /// Содержащийся тип данных.
        /// </summary>
        public override EDataType DataType => EDataType.Int16;

        /// <summary>
        /// Converts value to array of bytes.
        /// </summary>
        /// <returns>Array of bytes.</returns>
        public override byte[] ConvertValueToBytes()
        {
            // BitConverter.GetBytes on a short returns two bytes in the machine's byte order; on a
            // little-endian machine 258 becomes 0x02, 0x01.
            return BitConverter.GetBytes(Value);
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            // Any container whose CanGetInt16 is true can supply the value, for example an Int32
            // container holding 1000, but not one holding 40000.
            if (!other.CanGetInt16())
                return false;

            SetValue(other.GetInt16());

            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // Int16 is a value type, so the new container gets its own copy of the number, with
            // the changeable flag given here.
            return new ValueContainerInt16(Value, changeable);
        }

        /// <summary>
        /// Converts array of bytes to value.
        /// </summary>
        /// <param name="bytes">Array of bytes.</param>
        /// <returns>Value.</returns>
        public static Int16 ConvertValueFromBytes(byte[] bytes)
        { 
            // Null bytes give 0 instead of throwing; otherwise only the first two bytes from index
            // 0 are read and any further bytes are ignored.
            if (bytes == null)
                return default(Int16);

            return BitConverter.ToInt16(bytes, 0);
        }

        public override bool CanGetBool()
        {
            return true;
        }

        public override bool GetBool()
        {
            // Only positive values map to true; both 0 and negatives such as -5 give false.
            return Value > 0;
        }

        public override bool CanGetSByte()
        {
            // Limits the value to -128..127, so 200 is rejected here even though GetSByte itself
            // would still cast it.
            return sbyte.MinValue <= Value && Value <= sbyte.MaxValue;
        }

        public override sbyte GetSByte()
        {
            return (sbyte) Value;
        }

        public override bool CanGetByte()
        {
            // Accepts only 0..255, so a value of -1 or 256 fails here.
            return byte.MinValue <= Value && Value <= byte.MaxValue;
        }

        public override byte GetByte()
        {
            return (byte) Value;
        }

        public override bool CanGetInt16()
        {
            return true;
        }

        public override short GetInt16()
        {
            return Value;
        }

        public override bool CanGetUInt16()
        {
            // Negative values are refused for each unsigned target, because the casts in the
            // unsigned getters do not check the sign.
            return Value >= 0;
        }

        public override ushort GetUInt16()
        {
            return (ushort) Value;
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
            return Value >= 0;
        }

        public override uint GetUInt32()
        {
            return (uint) Value;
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
            return (ulong) Value;
        }

        public override bool CanGetSingle()
        {
            return true;
        }

        public override float GetSingle()
        {
            // Every Int16 value fits exactly in a float's 24-bit significand, so this widening
            // loses nothing.
            return Value;
        }

        public override bool CanGetDouble()
        {
            return true;
        }

        public override double GetDouble()
        {
            return Value;
        }

        public override bool CanGetDecimal()
        {
            return true;
        }

        public override decimal GetDecimal()
        {
            return Value;
        }

        public override bool CanGetBoolArray()
        {
            // Each array check defers to its scalar check, and each array getter wraps the scalar
            // result in a one-element array, so the two always agree.
            return CanGetBool();
        }

        public override bool[] GetBoolArray()
        {
            return new[] {GetBool()};
        }

        public override bool CanGetSByteArray()
        {
            return CanGetSByte();
        }

        public override sbyte[] GetSByteArray()
        {
            return new[] {GetSByte()};
        }

        public override bool CanGetByteArray()
        {
            return CanGetByte();
        }

        public override byte[] GetByteArray()
        {
            return new[] {GetByte()};
        }

        public override bool CanGetInt16Array()
        {
            return CanGetInt16();
        }

        public override short[] GetInt16Array()
        {
            return new[] { Value };
        }

        public override bool CanGetUInt16Array()
        {
            return CanGetUInt16();
        }

        public override ushort[] GetUInt16Array()
        {
            return new[] {GetUInt16()};
        }

        public override bool CanGetInt32Array()
        {
            return CanGetInt32();
        }

        public override int[] GetInt32Array()
        {
            return new[] {GetInt32()};
        }

        public override bool CanGetUInt32Array()
        {
            return CanGetUInt32();
        }

        public override uint[] GetUInt32Array()
        {
            return new[] {GetUInt32()};
        }

        public override bool CanGetInt64Array()
        {
            return CanGetInt64();
        }

        public override long[] GetInt64Array()
        {
            return new[] {GetInt64()};
        }

        public override bool CanGetUInt64Array()
        {
            return CanGetUInt64();
        }

        public override ulong[] GetUInt64Array()
        {
            return new[] {GetUInt64()};
        }

        public override bool CanGetSingleArray()
        {
            return CanGetSingle();
        }

        public override float[] GetSingleArray()
        {
            return new[] {GetSingle()};
        }

        public override bool CanGetDoubleArray()
        {
            return CanGetDouble();
        }

        public override double[] GetDoubleArray()
        {
            return new[] {GetDouble()};
        }

        public override bool CanGetDecimalArray()
        {
            return CanGetDecimal();
        }

        public override decimal[] GetDecimalArray()
        {
            return new[] {GetDecimal()};
        }
        #endregion
    }
}
