/*
 * Wraps one byte and exposes it as a bool, as every other numeric type, and as one-element arrays
 * of each. The conversions to short, int, long, their unsigned forms, float, double and decimal
 * are implicit widenings that hold every byte exactly, so they are always offered. Only the sbyte
 * targets depend on the value, because bytes above 127 do not fit. Serialization is the byte
 * itself.
 */
using System;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerByte : ValueContainer<byte>
    {
        internal ValueContainerByte(byte value, bool changeable = false)
            : base(value, changeable)
        {
        }

        public override EDataType DataType
        {
            get { return EDataType.Byte; }
        }

        public override byte[] ConvertValueToBytes()
        {
            // This serializes to a one-element array holding the raw byte.
            return new[] { Value };
        }

        /// <summary>
        /// This copies from any container that can supply a byte. When the source cannot, it
        /// returns false and Value stays as it was.
        /// </summary>
        protected override bool OnSetValue(ValueContainer other)
        {
            if (other.CanGetByte())
            {
                SetValue(other.GetByte());
                return true;
            }
            return false;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            return new ValueContainerByte(Value, changeable);
        }

        public static byte ConvertValueFromBytes(byte[] bytes)
        {
            if (bytes == null)
                return default(byte);
            // Only the first byte is read and any further bytes are ignored; a null array gives 0.
            return bytes[0];
        }

        //Bool
        public override bool CanGetBool()
        {
            return true;
        }

        public override bool GetBool()
        {
            // Any nonzero byte counts as true, so 0 is false while both 1 and 255 are true.
            return Value > 0;
        }

        //SByte
        public override bool CanGetSByte()
        {
            // Only 0 to 127 fit in sbyte, so 127 passes and 128 does not.
            return Value <= sbyte.MaxValue;
        }

        public override sbyte GetSByte()
        {
            // The cast itself does not test the range, so callers are expected to check
            // CanGetSByte first.
            return (sbyte)Value;
        }

        //Byte
        public override bool CanGetByte()
        {
            return true;
        }

        public override byte GetByte()
        {
            return Value;
        }

        //Int16
        public override bool CanGetInt16()
        {
            return true;
        }

        public override short GetInt16()
        {
            // The widening conversions from here down are implicit and keep the value exactly; for
            // example, 200 stays 200 as a short, a float or a decimal.
            return Value;
        }

        //UInt16
        public override bool CanGetUInt16()
        {
            return true;
        }

        public override ushort GetUInt16()
        {
            return Value;
        }

        //Int32
        public override bool CanGetInt32()
        {
            return true;
        }

        public override int GetInt32()
        {
            return Value;
        }

        //UInt32
        public override bool CanGetUInt32()
        {
            return true;
        }

        public override uint GetUInt32()
        {
            return Value;
        }

        //Int64
        public override bool CanGetInt64()
        {
            return true;
        }

        public override long GetInt64()
        {
            return Value;
        }

        //UInt64
        public override bool CanGetUInt64()
        {
            return true;
        }

        public override ulong GetUInt64()
        {
            return Value;
        }

        //Single
        public override bool CanGetSingle()
        {
            return true;
        }

        public override float GetSingle()
        {
            return Value;
        }

        //Double
        public override bool CanGetDouble()
        {
            return true;
        }

        public override double GetDouble()
        {
            return Value;
        }

        //Decimal
        public override bool CanGetDecimal()
        {
            return true;
        }

        public override decimal GetDecimal()
        {
            return Value;
        }

        //BoolArray
        public override bool CanGetBoolArray()
        {
            return true;
        }

        public override bool[] GetBoolArray()
        {
            // This reuses GetBool, so a value of 5 gives { true }.
            return new[] { GetBool() };
        }

        //SByteArray
        public override bool CanGetSByteArray()
        {
            // The same 0 to 127 rule as CanGetSByte applies to the single element.
            return Value <= sbyte.MaxValue;
        }

        public override sbyte[] GetSByteArray()
        {
            return new[] { (sbyte)Value };
        }

        //ByteArray
        public override bool CanGetByteArray()
        {
            return true;
        }

        public override byte[] GetByteArray()
        {
            return new[] { Value };
        }

        //Int16Array
        public override bool CanGetInt16Array()
        {
            return true;
        }

        public override short[] GetInt16Array()
        {
            // The explicit element types are needed in these initializers, because new[] { Value }
            // would infer a byte[].
            return new short[] { Value };
        }

        //UInt16Array
        public override bool CanGetUInt16Array()
        {
            return true;
        }

        public override ushort[] GetUInt16Array()
        {
            return new ushort[] { Value };
        }

        //Int32Array
        public override bool CanGetInt32Array()
        {
            return true;
        }

        public override int[] GetInt32Array()
        {
            return new int[] { Value };
        }

        //UInt32Array
        public override bool CanGetUInt32Array()
        {
            return true;
        }

        public override uint[] GetUInt32Array()
        {
            return new uint[] { Value };
        }

        //Int64Array
        public override bool CanGetInt64Array()
        {
            return true;
        }

        public override long[] GetInt64Array()
        {
            return new long[] { Value };
        }

        //UInt64Array
        public override bool CanGetUInt64Array()
        {
            return true;
        }

        public override ulong[] GetUInt64Array()
        {
            return new ulong[] { Value };
        }

        //SingleArray
        public override bool CanGetSingleArray()
        {
            return true;
        }

        public override float[] GetSingleArray()
        {
            return new float[] { Value };
        }

        //DoubleArray
        public override bool CanGetDoubleArray()
        {
            return true;
        }

        public override double[] GetDoubleArray()
        {
            return new double[] { Value };
        }

        //DecimalArray
        public override bool CanGetDecimalArray()
        {
            return true;
        }

        public override decimal[] GetDecimalArray()
        {
            return new decimal[] { Value };
        }
    }
}
