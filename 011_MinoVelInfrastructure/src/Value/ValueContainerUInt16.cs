/*
 * Wraps an unsigned 16-bit number and answers the shared conversion queries. Narrowing targets are
 * allowed only within their positive range, while widening and floating-point targets are always
 * allowed. Each array conversion is a one-element array guarded by the matching scalar check. The
 * value moves as the two bytes BitConverter produces, in the machine's byte order.
 */
using System;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerUInt16 : ValueContainer<ushort>
    {
        internal ValueContainerUInt16(ushort value, bool changeable = false)
            : base(value, changeable)
        {
        }

        public override EDataType DataType
        {
            get
            {
                return EDataType.UInt16;
            }
        }

        public override byte[] ConvertValueToBytes()
        {
            // The result is two bytes in machine byte order; on a little-endian machine, 300
            // becomes {44, 1}.
            return BitConverter.GetBytes(this.Value);
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            if (!other.CanGetUInt16())
                return false;

            // The value is taken only after the other container's CanGetUInt16 agrees. For a
            // string container, "70000" is therefore refused, because ushort.TryParse fails on it.
            this.SetValue(other.GetUInt16());
            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // A ushort is copied by value, so the copy shares nothing with this container.
            return new ValueContainerUInt16(this.Value, changeable);
        }

        public static ushort ConvertValueFromBytes(byte[] bytes)
        {
            // A null input reads as 0 instead of failing.
            if (bytes == null)
                return default(ushort);

            // Only the first two bytes are read: extra bytes are ignored, and fewer than two make
            // BitConverter throw.
            return BitConverter.ToUInt16(bytes, 0);
        }

        public override bool CanGetBool()
        {
            return true;
        }

        public override bool GetBool()
        {
            // Any non-zero value is true.
            return this.Value > 0;
        }

        public override bool CanGetSByte()
        {
            // 127 is the largest sbyte, so 200 is refused here but accepted by CanGetByte.
            return this.Value <= 127;
        }

        public override sbyte GetSByte()
        {
            // Within the range CanGetSByte allows, the cast keeps the value.
            return (sbyte)this.Value;
        }

        public override bool CanGetByte()
        {
            return this.Value <= 255;
        }

        public override byte GetByte()
        {
            return (byte)this.Value;
        }

        public override bool CanGetInt16()
        {
            // 32767 is short.MaxValue, so values from 32768 to 65535 have no Int16 form.
            return this.Value <= 32767;
        }

        public override short GetInt16()
        {
            return (short)this.Value;
        }

        public override bool CanGetUInt16()
        {
            return true;
        }

        public override ushort GetUInt16()
        {
            return this.Value;
        }

        public override bool CanGetInt32()
        {
            // Every ushort value fits in int, uint, long, ulong, float, double and decimal, so
            // these checks need no range test.
            return true;
        }

        public override int GetInt32()
        {
            return this.Value;
        }

        public override bool CanGetUInt32()
        {
            return true;
        }

        public override uint GetUInt32()
        {
            return this.Value;
        }

        public override bool CanGetInt64()
        {
            return true;
        }

        public override long GetInt64()
        {
            return this.Value;
        }

        public override bool CanGetUInt64()
        {
            return true;
        }

        public override ulong GetUInt64()
        {
            return this.Value;
        }

        public override bool CanGetSingle()
        {
            return true;
        }

        public override float GetSingle()
        {
            return this.Value;
        }

        public override bool CanGetDouble()
        {
            return true;
        }

        public override double GetDouble()
        {
            return this.Value;
        }

        public override bool CanGetDecimal()
        {
            return true;
        }

        public override decimal GetDecimal()
        {
            return this.Value;
        }

        public override bool CanGetBoolArray()
        {
            // Each array check defers to its scalar check. For 200, the sbyte array is refused and
            // the byte array {200} is allowed.
            return CanGetBool();
        }

        public override bool[] GetBoolArray()
        {
            return new bool[] { GetBool() };
        }

        public override bool CanGetSByteArray()
        {
            return CanGetSByte();
        }

        public override sbyte[] GetSByteArray()
        {
            return new sbyte[] { GetSByte() };
        }

        public override bool CanGetByteArray()
        {
            return CanGetByte();
        }

        public override byte[] GetByteArray()
        {
            return new byte[] { GetByte() };
        }

        public override bool CanGetInt16Array()
        {
            return CanGetInt16();
        }

        public override short[] GetInt16Array()
        {
            return new short[] { GetInt16() };
        }

        public override bool CanGetUInt16Array()
        {
            return CanGetUInt16();
        }

        public override ushort[] GetUInt16Array()
        {
            // This reads the field directly, with the same result as new ushort[] { GetUInt16() }.
            return new ushort[] { this.Value };
        }

        public override bool CanGetInt32Array()
        {
            return CanGetInt32();
        }

        public override int[] GetInt32Array()
        {
            return new int[] { GetInt32() };
        }

        public override bool CanGetUInt32Array()
        {
            return CanGetUInt32();
        }

        public override uint[] GetUInt32Array()
        {
            return new uint[] { GetUInt32() };
        }

        public override bool CanGetInt64Array()
        {
            return CanGetInt64();
        }

        public override long[] GetInt64Array()
        {
            return new long[] { GetInt64() };
        }

        public override bool CanGetUInt64Array()
        {
            return CanGetUInt64();
        }

        public override ulong[] GetUInt64Array()
        {
            return new ulong[] { GetUInt64() };
        }

        public override bool CanGetSingleArray()
        {
            return CanGetSingle();
        }

        public override float[] GetSingleArray()
        {
            return new float[] { GetSingle() };
        }

        public override bool CanGetDoubleArray()
        {
            return CanGetDouble();
        }

        public override double[] GetDoubleArray()
        {
            return new double[] { GetDouble() };
        }

        public override bool CanGetDecimalArray()
        {
            return CanGetDecimal();
        }

        public override decimal[] GetDecimalArray()
        {
            return new decimal[] { GetDecimal() };
        }
    }
}
