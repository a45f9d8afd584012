/*
 * Wraps a UInt64 and answers numeric conversion requests as CanGet/Get pairs: each CanGet check
 * compares the value with the target's maximum, and the Get method casts once the check passes.
 * Floating and decimal targets are always allowed, and array requests return a one-element array
 * gated by the matching scalar check. Bytes are written and read with BitConverter at eight bytes.
 */
namespace MinoVel.Infrastructure.Value
{
	using System;

	using MinoVel.Infrastructure.Common;

	public class ValueContainerUInt64 : ValueContainer<UInt64>
	{
		internal ValueContainerUInt64(UInt64 value, Boolean changeable = false)
			: base(value, changeable)
		{
		}

		public override EDataType DataType
		{
			get { return EDataType.UInt64; }
		}

		public override Byte[] ConvertValueToBytes()
		{
			// Always eight bytes, in the machine's byte order.
			return BitConverter.GetBytes(this.Value);
		}

		/// <summary>
		/// A container whose value fits in UInt64 is accepted; on false this value is left
		/// unchanged.
		/// </summary>
		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (other.CanGetUInt64() == false)
				return false;

			this.SetValue(other.GetUInt64());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerUInt64(this.Value, changeable);
		}

		public static UInt64 ConvertValueFromBytes(Byte[] bytes)
		{
			// Null reads as 0; otherwise the first eight bytes are used.
			return bytes == null ? 0UL : BitConverter.ToUInt64(bytes, 0);
		}

		public override Boolean CanGetBool()
		{
			return true;
		}
		public override Boolean GetBool()
		{
			// Any nonzero value is true.
			return this.Value != 0UL;
		}

		public override Boolean CanGetSByte()
		{
			// Only values up to 127 fit in SByte.
			return this.Value <= (UInt64)SByte.MaxValue;
		}
		public override SByte GetSByte()
		{
			// Callers check first: in the default unchecked context the cast keeps the low byte,
			// so 200 would become -56.
			return (SByte)this.Value;
		}

		public override Boolean CanGetByte()
		{
			return this.Value <= Byte.MaxValue;
		}
		public override Byte GetByte()
		{
			return (Byte)this.Value;
		}

		public override Boolean CanGetInt16()
		{
			// Values up to 32767 fit.
			return this.Value <= (UInt64)Int16.MaxValue;
		}
		public override Int16 GetInt16()
		{
			return (Int16)this.Value;
		}

		public override Boolean CanGetUInt16()
		{
			return this.Value <= UInt16.MaxValue;
		}
		public override UInt16 GetUInt16()
		{
			return (UInt16)this.Value;
		}

		public override Boolean CanGetInt32()
		{
			// Values up to 2147483647 fit.
			return this.Value <= Int32.MaxValue;
		}
		public override Int32 GetInt32()
		{
			return (Int32)this.Value;
		}

		public override Boolean CanGetUInt32()
		{
			// Values up to 4294967295 fit; 4294967296 is refused, and the unchecked cast in
			// GetUInt32 would turn it into 0.
			return this.Value <= UInt32.MaxValue;
		}
		public override UInt32 GetUInt32()
		{
			return (UInt32)this.Value;
		}

		public override Boolean CanGetInt64()
		{
			// Values above 9223372036854775807 do not fit in Int64.
			return this.Value <= Int64.MaxValue;
		}
		public override Int64 GetInt64()
		{
			return (Int64)this.Value;
		}

		public override Boolean CanGetUInt64()
		{
			return true;
		}
		public override UInt64 GetUInt64()
		{
			return this.Value;
		}

		public override Boolean CanGetSingle()
		{
			return true;
		}
		public override Single GetSingle()
		{
			// Single keeps 24 bits of precision, so large values are rounded.
			return this.Value;
		}

		public override Boolean CanGetDouble()
		{
			return true;
		}
		public override Double GetDouble()
		{
			// Double keeps 53 bits of precision, so 9007199254740993 becomes 9007199254740992.
			return this.Value;
		}

		public override Boolean CanGetDecimal()
		{
			return true;
		}
		public override Decimal GetDecimal()
		{
			// Decimal holds every UInt64 exactly.
			return this.Value;
		}

		public override Boolean CanGetBoolArray()
		{
			// Each array request is allowed exactly when the matching scalar request is, and
			// returns that scalar as a one-element array.
			return CanGetBool();
		}
		public override Boolean[] GetBoolArray()
		{
			return new[] { GetBool() };
		}

		public override Boolean CanGetSByteArray()
		{
			return CanGetSByte();
		}
		public override SByte[] GetSByteArray()
		{
			return new[] { GetSByte() };
		}

		public override Boolean CanGetByteArray()
		{
			return CanGetByte();
		}
		public override Byte[] GetByteArray()
		{
			return new[] { GetByte() };
		}

		public override Boolean CanGetInt16Array()
		{
			return CanGetInt16();
		}
		public override Int16[] GetInt16Array()
		{
			return new[] { GetInt16() };
		}

		public override Boolean CanGetUInt16Array()
		{
			return CanGetUInt16();
		}
		public override UInt16[] GetUInt16Array()
		{
			return new[] { GetUInt16() };
		}

		public override Boolean CanGetInt32Array()
		{
			return CanGetInt32();
		}
		public override Int32[] GetInt32Array()
		{
			return new[] { GetInt32() };
		}

		public override Boolean CanGetUInt32Array()
		{
			return CanGetUInt32();
		}
		public override UInt32[] GetUInt32Array()
		{
			return new[] { GetUInt32() };
		}

		public override Boolean CanGetInt64Array()
		{
			return CanGetInt64();
		}
		public override Int64[] GetInt64Array()
		{
			return new[] { GetInt64() };
		}

		public override Boolean CanGetUInt64Array()
		{
			return CanGetUInt64();
		}
		public override UInt64[] GetUInt64Array()
		{
			return new[] { GetUInt64() };
		}

		public override Boolean CanGetSingleArray()
		{
			return CanGetSingle();
		}
		public override Single[] GetSingleArray()
		{
			return new[] { GetSingle() };
		}

		public override Boolean CanGetDoubleArray()
		{
			return CanGetDouble();
		}
		public override Double[] GetDoubleArray()
		{
			return new[] { GetDouble() };
		}

		public override Boolean CanGetDecimalArray()
		{
			return CanGetDecimal();
		}
		public override Decimal[] GetDecimalArray()
		{
			return new[] { GetDecimal() };
		}
	}
}
