/*
 * Wraps a UInt32 and answers each numeric conversion request as a CanGet/Get pair: the CanGet
 * check says whether the value fits the target type, and the Get method then casts or widens it.
 * Array requests return a one-element array and are allowed exactly when the matching scalar
 * request is. Bytes are written and read with BitConverter at four bytes.
 */
namespace MinoVel.Infrastructure.Value
{
	using System;

	using MinoVel.Infrastructure.Common;

	public class ValueContainerUInt32 : ValueContainer<UInt32>
	{
		internal ValueContainerUInt32(UInt32 value, Boolean changeable = false)
			: base(value, changeable)
		{
		}

		public override EDataType DataType
		{
			get { return EDataType.UInt32; }
		}

		/// <summary>
		/// Always four bytes, in the machine's byte order.
		/// </summary>
		public override Byte[] ConvertValueToBytes()
		{
			return BitConverter.GetBytes(this.Value);
		}

		/// <summary>
		/// Any container whose value fits in UInt32 is accepted; on false this value is left
		/// unchanged.
		/// </summary>
		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (other.CanGetUInt32() == false)
				return false;

			this.SetValue(other.GetUInt32());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerUInt32(this.Value, changeable);
		}

		public static UInt32 ConvertValueFromBytes(Byte[] bytes)
		{
			// Null reads as 0; otherwise the first four bytes are used, and shorter arrays make
			// BitConverter throw.
			return bytes == null ? 0U : BitConverter.ToUInt32(bytes, 0);
		}

		public override Boolean CanGetBool()
		{
			return true;
		}
		public override Boolean GetBool()
		{
			// Any nonzero value is true.
			return this.Value != 0;
		}

		public override Boolean CanGetSByte()
		{
			// Values up to 127 fit; 200 does not.
			return this.Value <= SByte.MaxValue;
		}
		public override SByte GetSByte()
		{
			// Callers check CanGetSByte first: in the default unchecked context the cast keeps the
			// low byte, so 200 would come out as -56.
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
			return this.Value <= Int16.MaxValue;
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
			// Values up to 2147483647 fit; 3000000000 is refused.
			return this.Value <= Int32.MaxValue;
		}
		public override Int32 GetInt32()
		{
			return (Int32)this.Value;
		}

		public override Boolean CanGetUInt32()
		{
			return true;
		}
		public override UInt32 GetUInt32()
		{
			return this.Value;
		}

		public override Boolean CanGetInt64()
		{
			return true;
		}
		public override Int64 GetInt64()
		{
			// Every UInt32 fits in Int64 and UInt64, so these widen without checks.
			return this.Value;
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
			// Single keeps 24 bits of precision, so large values round: 16777217 becomes 16777216.
			return Convert.ToSingle(this.Value);
		}

		public override Boolean CanGetDouble()
		{
			return true;
		}
		public override Double GetDouble()
		{
			// Double and Decimal hold every UInt32 exactly.
			return Convert.ToDouble(this.Value);
		}

		public override Boolean CanGetDecimal()
		{
			return true;
		}
		public override Decimal GetDecimal()
		{
			return Convert.ToDecimal(this.Value);
		}

		public override Boolean CanGetBoolArray()
		{
			// Each array request is allowed exactly when the scalar request is, and returns that
			// scalar as a one-element array.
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
