/*
 * Wraps a single bool and exposes it as every numeric type and as one-element arrays of each, with
 * true mapped to 1 and false to 0. Serialization uses one byte. OnSetValue lets this container be
 * overwritten by any container that can produce a bool; SetValue, from the generic base, then
 * enforces the changeable flag. Every CanGet override here returns true, so this container refuses
 * none of its conversions.
 */
using System;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerBool : ValueContainer<bool>
    {

        internal ValueContainerBool(bool value, bool changeable = false)
            : base(value, changeable)
        {
        }

        /// <summary>
        /// DataType is Boolean alone, without the Array flag that ValueContainerBoolArray adds.
        /// </summary>
        public override EDataType DataType
        {
            get { return EDataType.Boolean; }
        }

        public override byte[] ConvertValueToBytes()
        {
            // This serializes to exactly one byte, because Convert.ToByte maps true to 1 and false
            // to 0.
            return new[] { Convert.ToByte(Value) };
        }

        /// <summary>
        /// When the source cannot yield a bool, this returns false and leaves Value untouched. When
        /// it can, SetValue throws InvalidOperationException if this container was created with
        /// changeable false.
        /// </summary>
        protected override bool OnSetValue(ValueContainer other)
        {
            if (other.CanGetBool())
            {
                SetValue(other.GetBool());
                return true;
            }
            return false;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // A bool is a value type, so the copy holds the same value and takes its own
            // changeable flag.
            return new ValueContainerBool(Value, changeable);
        }

        /// <summary>
        /// Only the first byte is read, and any nonzero byte means true, so { 2, 0 } gives true. A
        /// null array yields false.
        /// </summary>
        public static bool ConvertValueFromBytes(byte[] bytes)
        {
            if (bytes == null)
                return default(bool);
            return Convert.ToBoolean(bytes[0]);
            
        }
        //Bool
        public override bool CanGetBool()
        {
            return true;
        }

        /// <summary>
        /// Another container's OnSetValue receives this stored value when it copies from this one
        /// through GetBool.
        /// </summary>
        public override bool GetBool()
        {
            return Value;
        }

        //SByte
        public override bool CanGetSByte()
        {
			return true;
        }

        /// <summary>
        /// Each scalar getter from here down maps true to 1 and false to 0 in its own type, so
        /// GetDouble on true returns 1.0.
        /// </summary>
        public override sbyte GetSByte()
        {
			return Value ? (sbyte)1 : (sbyte)0;
        }

        //Byte
        public override bool CanGetByte()
        {
            return true;
        }

        public override byte GetByte()
        {
            return Value ? (byte)1 : (byte)0;
        }

        //Int16
        public override bool CanGetInt16()
        {
            return true;
        }

        public override short GetInt16()
        {
            return Value ? (short)1 : (short)0;
        }

        //UInt16
        public override bool CanGetUInt16()
        {
            return true;
        }

        public override ushort GetUInt16()
        {
            return Value ? (ushort)1 : (ushort)0;
        }

        //Int32
        public override bool CanGetInt32()
        {
            return true;
        }

        public override int GetInt32()
        {
            return Value ? 1 : 0;
        }

        //UInt32
        public override bool CanGetUInt32()
        {
            return true;
        }

        public override uint GetUInt32()
        {
            return Value ? 1u : 0u;
        }

        //Int64
        public override bool CanGetInt64()
        {
            return true;
        }

        public override long GetInt64()
        {
            return Value ? 1 : 0;
        }

        //UInt64
        public override bool CanGetUInt64()
        {
            return true;
        }

        /// <summary>
        /// The literal 1u widens to ulong, so the result is still 1 or 0.
        /// </summary>
        public override ulong GetUInt64()
        {
            return Value ? 1u : 0u;
        }

        //Single
        public override bool CanGetSingle()
        {
            return true;
        }

        public override float GetSingle()
        {
            return Value ? 1f : 0f;
        }

        //Double
        public override bool CanGetDouble()
        {
            return true;
        }

        public override double GetDouble()
        {
            return Value ? 1.0d : 0;
        }

        //Decimal
        public override bool CanGetDecimal()
        {
            return true;
        }

        public override decimal GetDecimal()
        {
            return Value ? 1.0M : 0.0M;
        }

        //BoolArray
        public override bool CanGetBoolArray()
        {
            return true;
        }

        /// <summary>
        /// The array getters from here down each build a new one-element array. The numeric ones
        /// reuse the matching scalar getter, so GetInt32Array on true gives { 1 }.
        /// </summary>
        public override bool[] GetBoolArray()
        {
            return new[] { Value };
        }

        //SByteArray
        public override bool CanGetSByteArray()
        {
			return true;
        }

        public override sbyte[] GetSByteArray()
        {
			return new[] { GetSByte() };
        }

        //ByteArray
        public override bool CanGetByteArray()
        {
            return true;
        }

        public override byte[] GetByteArray()
        {
            return new[] { GetByte() };
        }

        //Int16Array
        public override bool CanGetInt16Array()
        {
            return true;
        }

        public override short[] GetInt16Array()
        {
            return new[] { GetInt16() };
        }

        //UInt16Array
        public override bool CanGetUInt16Array()
        {
            return true;
        }

        public override ushort[] GetUInt16Array()
        {
            return new[] { GetUInt16() };
        }

        //Int32Array
        public override bool CanGetInt32Array()
        {
            return true;
        }

        public override int[] GetInt32Array()
        {
            return new[] { GetInt32() };
        }

        //UInt32Array
        public override bool CanGetUInt32Array()
        {
            return true;
        }

        public override uint[] GetUInt32Array()
        {
            return new[] { GetUInt32() };
        }

        //Int64Array
        public override bool CanGetInt64Array()
        {
            return true;
        }

        public override long[] GetInt64Array()
        {
            return new[] { GetInt64() };
        }

        //UInt64Array
        public override bool CanGetUInt64Array()
        {
            return true;
        }

        public override ulong[] GetUInt64Array()
        {
            return new[] { GetUInt64() };
        }

        //SingleArray
        public override bool CanGetSingleArray()
        {
            return true;
        }

        public override float[] GetSingleArray()
        {
            return new[] { GetSingle() };
        }

        //DoubleArray
        public override bool CanGetDoubleArray()
        {
            return true;
        }

        public override double[] GetDoubleArray()
        {
            return new[] { GetDouble() };
        }

        //DecimalArray
        public override bool CanGetDecimalArray()
        {
            return true;
        }

        public override decimal[] GetDecimalArray()
        {
            return new[] { GetDecimal() };
        }
    }
}
