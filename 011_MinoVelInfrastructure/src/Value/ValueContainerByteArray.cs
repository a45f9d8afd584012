/*
 * Wraps a byte array that is also its own serialized form: converting to and from bytes passes the
 * same array through unchanged. Scalar conversions read only element 0 and need a non-null,
 * non-empty array. Array conversions widen each element into a new array and map a null array to
 * null. Only the sbyte conversions can be refused for range, when an element above 127 is
 * involved.
 */
using System;
using System.Linq;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerByteArray : ValueContainer<byte[]>
    {

        internal ValueContainerByteArray(byte[] value, bool changeable = false)
            : base(value, changeable)
        {
        }

        public override EDataType DataType
        {
            get { return EDataType.Byte|EDataType.Array; }
        }

        public override byte[] ConvertValueToBytes()
        {
            // This returns the stored array itself, not a new one, so a caller that writes into
            // the result also changes this container's value.
            return Value;
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            if (!other.CanGetByteArray())
                return false;
            SetValue(other.GetByteArray());
            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // The array goes through CopyObject before it is passed to the new container.
            return new ValueContainerByteArray(Value.CopyObject(), changeable);
        }

        /// <summary>
        /// The input is returned as it is, including null and empty arrays.
        /// </summary>
        public static byte[] ConvertValueFromBytes(byte[] bytes)
        {
            return bytes;
        }

        //Bool
        public override bool CanGetBool()
        {
            // Scalar getters use element 0 only, so { 0, 9 } gives false from GetBool and 0 from
            // GetInt32.
            return Value != null && Value.Length != 0;
        }

        public override bool GetBool()
        {
            return Value[0] > 0;
        }

        //SByte
        public override bool CanGetSByte()
        {
            // Element 0 is checked against 127 because Convert.ToSByte in GetSByte throws
            // OverflowException for values from 128 to 255.
            return Value != null && Value.Length != 0 && Value[0] <= sbyte.MaxValue;
        }

        public override sbyte GetSByte()
        {
            return Convert.ToSByte(Value[0]);
        }

        //Byte
        public override bool CanGetByte()
        {
            return Value != null && Value.Length != 0;
        }

        public override byte GetByte()
        {
            return Value[0];
        }

        //Int16
        public override bool CanGetInt16()
        {
            return Value != null && Value.Length != 0;
        }

        public override short GetInt16()
        {
            // These Convert calls widen a byte and cannot overflow. They do index element 0
            // directly, though, and throw on a null or empty array, which the CanGet checks report
            // as false.
            return Convert.ToInt16(Value[0]);
        }

        //UInt16
        public override bool CanGetUInt16()
        {
            return Value != null && Value.Length != 0;
        }

        public override ushort GetUInt16()
        {
            return Convert.ToUInt16(Value[0]);
        }

        //Int32
        public override bool CanGetInt32()
        {
            return Value != null && Value.Length != 0;
        }

        public override int GetInt32()
        {
            return Convert.ToInt32(Value[0]);
        }

        //UInt32
        public override bool CanGetUInt32()
        {
            return Value != null && Value.Length != 0;
        }

        public override uint GetUInt32()
        {
            return Convert.ToUInt32(Value[0]);
        }

        //Int64
        public override bool CanGetInt64()
        {
            return Value != null && Value.Length != 0;
        }

        public override long GetInt64()
        {
            return Convert.ToInt64(Value[0]);
        }

        //UInt64
        public override bool CanGetUInt64()
        {
            return Value != null && Value.Length != 0;
        }

        public override ulong GetUInt64()
        {
            return Convert.ToUInt64(Value[0]);
        }

        //Single
        public override bool CanGetSingle()
        {
            return Value != null && Value.Length != 0;
        }

        public override float GetSingle()
        {
            return Convert.ToSingle(Value[0]);
        }

        //Double
        public override bool CanGetDouble()
        {
            return Value != null && Value.Length != 0;
        }

        public override double GetDouble()
        {
            return Convert.ToDouble(Value[0]);
        }

        //Decimal
        public override bool CanGetDecimal()
        {
            return Value != null && Value.Length != 0;
        }

        public override decimal GetDecimal()
        {
            return Convert.ToDecimal(Value[0]);
        }

        //String
        public override string GetString()
        {
            // The byte values are joined in decimal with spaces, so { 1, 255 } gives "1 255"; null
            // gives null.
            return Value == null ? null : string.Join(" ", Value);
        }

        //BoolArray
        public override bool CanGetBoolArray()
        {
            return true;
        }

        public override bool[] GetBoolArray()
        {
            // Each nonzero byte becomes true, so { 0, 3 } gives { false, true }.
            return Value == null ? null : Value.Select(v => v > 0).ToArray();
        }

        //SByteArray
        public override bool CanGetSByteArray()
        {
            // A null array is accepted because GetSByteArray passes it on as null, and an empty
            // array is accepted too. Otherwise every element must be 127 or less, so { 10, 200 }
            // is refused.
            return Value == null || Value.All(v => v <= sbyte.MaxValue);
        }

        public override sbyte[] GetSByteArray()
        {
            // The cast does not check the range here; CanGetSByteArray is what rules out elements
            // above 127.
            return Value == null ? null : Value.Select(v => (sbyte)v).ToArray();
        }

        //ByteArray
        public override bool CanGetByteArray()
        {
            return true;
        }

        public override byte[] GetByteArray()
        {
            // Like ConvertValueToBytes, this hands back the stored array itself.
            return Value;
        }

        //Int16Array
        public override bool CanGetInt16Array()
        {
            return true;
        }

        public override short[] GetInt16Array()
        {
            // The remaining array getters widen each element into a new array, so { 1, 255 } stays
            // { 1, 255 } in the wider type and no element can overflow.
            return Value == null ? null : Value.Select(v => (short)v).ToArray();
        }

        //UInt16Array
        public override bool CanGetUInt16Array()
        {
            return true;
        }

        public override ushort[] GetUInt16Array()
        {
            return Value == null ? null : Value.Select(v => (ushort)v).ToArray();
        }

        //Int32Array
        public override bool CanGetInt32Array()
        {
            return true;
        }

        public override int[] GetInt32Array()
        {
            return Value == null ? null : Value.Select(v => (int)v).ToArray();
        }

        //UInt32Array
        public override bool CanGetUInt32Array()
        {
            return true;
        }

        public override uint[] GetUInt32Array()
        {
            return Value == null ? null : Value.Select(v => (uint)v).ToArray();
        }

        //Int64Array
        public override bool CanGetInt64Array()
        {
            return true;
        }

        public override long[] GetInt64Array()
        {
            return Value == null ? null : Value.Select(v => (long)v).ToArray();
        }

        //UInt64Array
        public override bool CanGetUInt64Array()
        {
            return true;
        }

        public override ulong[] GetUInt64Array()
        {
            return Value == null ? null : Value.Select(v => (ulong)v).ToArray();
        }

        //SingleArray
        public override bool CanGetSingleArray()
        {
            return true;
        }

        public override float[] GetSingleArray()
        {
            return Value == null ? null : Value.Select(v => (float)v).ToArray();
        }

        //DoubleArray
        public override bool CanGetDoubleArray()
        {
            return true;
        }

        public override double[] GetDoubleArray()
        {
            return Value == null ? null : Value.Select(v => (double)v).ToArray();
        }

        //DecimalArray
        public override bool CanGetDecimalArray()
        {
            return true;
        }

        public override decimal[] GetDecimalArray()
        {
            return Value == null ? null : Value.Select(v => (decimal)v).ToArray();
        }
    }
}
