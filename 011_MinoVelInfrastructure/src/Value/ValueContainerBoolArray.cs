/*
 * Wraps a bool array and converts it to every numeric type, with true becoming 1 and false 0.
 * Array targets get a conversion of each element; scalar targets get a conversion of the first
 * element only. Scalar conversions are offered only when the array is non-null and non-empty, and
 * the scalar getters read element 0 without checking, so a caller must ask the matching CanGet
 * first. Array conversions are always offered and pass a null array on as null. Serialization
 * stores one byte per element.
 */
using System;
using System.Linq;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerBoolArray : ValueContainer<bool[]>
    {
        internal ValueContainerBoolArray(bool[] value, bool changeable = false)
            : base(value, changeable)
        {
        }

        public override EDataType DataType
        {
            // DataType combines the Boolean and Array flags with a bitwise OR, which sets this
            // container apart from the single-bool one.
            get { return EDataType.Boolean|EDataType.Array; }
        }

        public override byte[] ConvertValueToBytes()
        {
            // Each element becomes one byte, 1 or 0, so { true, false, true } serializes to { 1,
            // 0, 1 }; a null array serializes to null.
            return Value == null ? null : Value.Select(Convert.ToByte).ToArray();
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            if (!other.CanGetBoolArray())
                return false;
            SetValue(other.GetBoolArray());
            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // The array goes through the CopyObject extension before it is handed to the new
            // container, which takes its own changeable flag.
            return new ValueContainerBoolArray(Value.CopyObject(), changeable);
        }

        public static bool[] ConvertValueFromBytes(byte[] bytes)
        {
            // Any nonzero byte reads back as true, so { 0, 7 } gives { false, true }. Null input
            // gives null, and an empty array gives an empty array.
            return bytes == null ? null : bytes.Select(Convert.ToBoolean).ToArray();
        }

        //Bool
        public override bool CanGetBool()
        {
            // Scalar access uses element 0 only, so it needs at least one element; GetBool on {
            // false, true } returns false.
            return Value != null && Value.Length != 0;
        }

        public override bool GetBool()
        {
            return Value[0];
        }

        //SByte
        public override bool CanGetSByte()
        {
            return Value != null && Value.Length != 0;
        }

        public override sbyte GetSByte()
        {
            return Value[0] ? (sbyte)1 : (sbyte)0;
        }

        //Byte
        public override bool CanGetByte()
        {
            return Value != null && Value.Length != 0;
        }

        public override byte GetByte()
        {
            return Value[0] ? (byte)1 : (byte)0;
        }

        //Int16
        public override bool CanGetInt16()
        {
            return Value != null && Value.Length != 0;
        }

        public override short GetInt16()
        {
            return Value[0] ? (short)1 : (short)0;
        }

        //UInt16
        public override bool CanGetUInt16()
        {
            return Value != null && Value.Length != 0;
        }

        public override ushort GetUInt16()
        {
            return Value[0] ? (ushort)1 : (ushort)0;
        }

        //Int32
        public override bool CanGetInt32()
        {
            return Value != null && Value.Length != 0;
        }

        /// <summary>
        /// Like every scalar getter here, this reads Value[0] directly and throws on a null or
        /// empty array, which CanGetInt32 reports as false; { true } gives 1.
        /// </summary>
        public override int GetInt32()
        {
            return Value[0] ? 1 : 0;
        }

        //UInt32
        public override bool CanGetUInt32()
        {
            return Value != null && Value.Length != 0;
        }

        public override uint GetUInt32()
        {
            return Value[0] ? 1u : 0u;
        }

        //Int64
        public override bool CanGetInt64()
        {
            return Value != null && Value.Length != 0;
        }

        public override long GetInt64()
        {
            return Value[0] ? 1 : 0;
        }

        //UInt64
        public override bool CanGetUInt64()
        {
            return Value != null && Value.Length != 0;
        }

        public override ulong GetUInt64()
        {
            return Value[0] ? 1u : 0u;
        }

        //Single
        public override bool CanGetSingle()
        {
            return Value != null && Value.Length != 0;
        }

        public override float GetSingle()
        {
            return Value[0] ? 1f : 0f;
        }

        //Double
        public override bool CanGetDouble()
        {
            return Value != null && Value.Length != 0;
        }

        public override double GetDouble()
        {
            return Value[0] ? 1.0d : 0;
        }

        //Decimal
        public override bool CanGetDecimal()
        {
            return Value != null && Value.Length != 0;
        }

        public override decimal GetDecimal()
        {
            return Value[0] ? 1.0M : 0.0M;
        }

        //String
        public override string GetString()
        {
            // The elements are joined with single spaces using bool.ToString, so { true, false }
            // gives "True False". A null array gives null, instead of the array type name that the
            // generic base's ToString call would produce.
            return Value == null ? null : string.Join(" ", Value);
        }

        //BoolArray
        public override bool CanGetBoolArray()
        {
            // This is true even for a null array, since GetBoolArray then just returns null.
            return true;
        }

        public override bool[] GetBoolArray()
        {
            // This returns the stored array itself, not a new one, so changes a caller makes to it
            // show up in this container.
            return Value;
        }

        //SByteArray
        public override bool CanGetSByteArray()
        {
			// Array conversions are always offered. Each getter below maps every element to 1 or 0
			// in a new array and passes a null array on as null.
			return true;
        }

        public override sbyte[] GetSByteArray()
        {
            return Value == null ?null : Value.Select(b => b ? (sbyte)1 : (sbyte)0).ToArray();
        }

        //ByteArray
        public override bool CanGetByteArray()
        {
            return true;
        }

        public override byte[] GetByteArray()
        {
            return Value == null ? null : Value.Select(b => b ? (byte)1 : (byte)0).ToArray();
        }

        //Int16Array
        public override bool CanGetInt16Array()
        {
            return true;
        }

        public override short[] GetInt16Array()
        {
            return Value == null ? null : Value.Select(b => b ? (short)1 : (short)0).ToArray();
        }

        //UInt16Array
        public override bool CanGetUInt16Array()
        {
            return true;
        }

        public override ushort[] GetUInt16Array()
        {
            return Value == null ? null : Value.Select(b => b ? (ushort)1 : (ushort)0).ToArray();
        }

        //Int32Array
        public override bool CanGetInt32Array()
        {
            return true;
        }

        public override int[] GetInt32Array()
        {
            // For example, { true, false } gives { 1, 0 }.
            return Value == null ? null : Value.Select(b => b ? 1 : 0).ToArray();
        }

        //UInt32Array
        public override bool CanGetUInt32Array()
        {
            return true;
        }

        public override uint[] GetUInt32Array()
        {
            return Value == null ? null : Value.Select(b => b ? 1u : 0u).ToArray();
        }

        //Int64Array
        public override bool CanGetInt64Array()
        {
            return true;
        }

        public override long[] GetInt64Array()
        {
            return Value == null ? null : Value.Select(b => b ? 1L : 0L).ToArray();
        }

        //UInt64Array
        public override bool CanGetUInt64Array()
        {
            return true;
        }

        public override ulong[] GetUInt64Array()
        {
            return Value == null ? null : Value.Select(b => b ? 1UL : 0UL).ToArray();
        }

        //SingleArray
        public override bool CanGetSingleArray()
        {
            return true;
        }

        public override float[] GetSingleArray()
        {
            return Value == null ? null : Value.Select(b => b ? 1f : 0f).ToArray() ;
        }

        //DoubleArray
        public override bool CanGetDoubleArray()
        {
            return true;
        }

        public override double[] GetDoubleArray()
        {
            return Value == null ? null : Value.Select(b => b ? 1d : 0d).ToArray();
        }

        //DecimalArray
        public override bool CanGetDecimalArray()
        {
            return true;
        }

        public override decimal[] GetDecimalArray()
        {
            return Value == null ? null : Value.Select(b => b ? 1m : 0m).ToArray();
        }
    }
}
