/*
 * Holds a single signed byte and converts it to other numeric types and to one-element arrays.
 * Signed, floating and decimal targets are always allowed because every sbyte fits them, while
 * unsigned targets are allowed only for zero or more. The matching Get methods cast without
 * checking, so callers are expected to consult the Can method first. The byte form is exactly one
 * byte holding the two's-complement bit pattern.
 */
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;
using System;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerSByte : ValueContainer<sbyte>
    {
        internal ValueContainerSByte(sbyte value, bool changeable = false) : base(value, changeable)
        {
        }

        public override byte[] ConvertValueToBytes()
        {
            // unchecked reinterprets the bits, so -1 is stored as 255 and 127 as 127.
            return new byte[] { unchecked((byte)Value) };
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            // Any container whose CanGetSByte is true can supply the value, and that container's
            // own GetSByte decides how it narrows.
            if (other.CanGetSByte())
            {
                SetValue(other.GetSByte());
                return true;
            }
            return false;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            return new ValueContainerSByte(Value, changeable);
        }

        public static sbyte ConvertValueFromBytes(byte[] bytes)
        {
            // Null input yields 0 and only the first byte is read, so 255 comes back as -1; an
            // empty array throws IndexOutOfRangeException.
            if (bytes == null) return 0;
            return unchecked((sbyte)bytes[0]);
        }

        public override EDataType DataType { get { return EDataType.SByte; } }

        public override bool CanGetBool()
        {
            return true;
        }

        public override bool GetBool()
        {
            // Only strictly positive values are true; 0 and all negatives are false.
            return Value > 0;
        }

        public override bool CanGetSByte()
        {
            return true;
        }

        public override sbyte GetSByte()
        {
            return Value;
        }

        public override bool CanGetByte()
        {
            // Negative values are refused because they have no byte equivalent; the other unsigned
            // Can methods below apply the same rule.
            return Value >= 0;
        }

        public override byte GetByte()
        {
            // The cast does not check the sign; without checked arithmetic, -5 gives 251, which is
            // why CanGetByte should be consulted first.
            return (byte)Value;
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
            return Value >= 0;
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
            return true;
        }

        public override bool[] GetBoolArray()
        {
            // Each array getter wraps the single converted value, so it carries the same
            // conditions as its scalar getter.
            return new[] { GetBool() };
        }

        public override bool CanGetSByteArray()
        {
            return true;
        }

        public override sbyte[] GetSByteArray()
        {
            return new[] { Value };
        }

        public override bool CanGetByteArray()
        {
            // Delegates to CanGetByte so the array form refuses negatives just as the scalar form
            // does.
            return CanGetByte();
        }

        public override byte[] GetByteArray()
        {
            return new[] { (byte)Value };
        }

        public override bool CanGetInt16Array()
        {
            return true;
        }

        public override short[] GetInt16Array()
        {
            return new short[] { Value };
        }

        public override bool CanGetUInt16Array()
        {
            return CanGetUInt16();
        }

        public override ushort[] GetUInt16Array()
        {
            return new[] { (ushort)Value };
        }

        public override bool CanGetInt32Array()
        {
            return true;
        }

        public override int[] GetInt32Array()
        {
            return new int[] { Value };
        }

        public override bool CanGetUInt32Array()
        {
            return CanGetUInt32();
        }

        public override uint[] GetUInt32Array()
        {
            return new[] { (uint)Value };
        }

        public override bool CanGetInt64Array()
        {
            return true;
        }

        public override long[] GetInt64Array()
        {
            return new long[] { Value };
        }

        public override bool CanGetUInt64Array()
        {
            return CanGetUInt64();
        }

        public override ulong[] GetUInt64Array()
        {
            return new[] { (ulong)Value };
        }

        public override bool CanGetSingleArray()
        {
            return true;
        }

        public override float[] GetSingleArray()
        {
            return new float[] { Value };
        }

        public override bool CanGetDoubleArray()
        {
            return true;
        }

        public override double[] GetDoubleArray()
        {
            return new double[] { Value };
        }

        public override bool CanGetDecimalArray()
        {
            return true;
        }

        public override decimal[] GetDecimalArray()
        {
            // The cast makes new[] infer decimal[]; without it the array would be sbyte[].
            return new[] { (decimal)Value };
        }
    }
}
