/*
 * Wraps a Double and exposes it as a bool, each integral type, Single, Decimal, and one-element
 * arrays. Each CanGetX checks the value against the target range before the matching GetX casts
 * it, and the array forms reuse those checks.
 */
using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerDouble : ValueContainer<Double>
	{
		internal ValueContainerDouble(Double value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.Double;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return BitConverter.GetBytes(Value);
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetDouble())
				return false;

			SetValue(other.GetDouble());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerDouble(Value, changeable);
		}

		public static Double ConvertValueFromBytes(Byte[] bytes)
		{
			// A null buffer gives 0. Otherwise the first 8 bytes are read in machine byte order,
			// and a shorter buffer throws.
			return bytes == null ? 0 : BitConverter.ToDouble(bytes, 0);
		}

		public override Boolean CanGetBool() { return true; }

		public override Boolean GetBool()
		{
			// NaN compares false, so NaN reads as false, just like 0 and negatives.
			return Value > 0;
		}

		/// <summary>
		/// Every comparison with NaN is false, so NaN fails each range check, and so do infinities.
		/// This keeps the casts below from seeing them.
		/// </summary>
		public override Boolean CanGetSByte() { return SByte.MinValue <= Value && Value <= SByte.MaxValue; }

		public override SByte GetSByte()
		{
			// Casting a Double to an integral type drops the fraction toward zero: 100.9 becomes
			// 100 and -100.9 becomes -100.
			return (SByte)Value;
		}

		/// <summary>
		/// The test uses the unrounded value, so 255.5 fails even though its cast would fit, and
		/// -0.2 fails the zero lower bound.
		/// </summary>
		public override Boolean CanGetByte() { return Byte.MinValue <= Value && Value <= Byte.MaxValue; }

		public override Byte GetByte()
		{
			return (Byte)Value;
		}

		public override Boolean CanGetInt16() { return Int16.MinValue <= Value && Value <= Int16.MaxValue; }

		public override Int16 GetInt16()
		{
			return (Int16)Value;
		}

		public override Boolean CanGetUInt16() { return UInt16.MinValue <= Value && Value <= UInt16.MaxValue; }

		public override UInt16 GetUInt16()
		{
			return (UInt16)Value;
		}

		public override Boolean CanGetInt32() { return Int32.MinValue <= Value && Value <= Int32.MaxValue; }

		public override Int32 GetInt32()
		{
			return (Int32)Value;
		}

		public override Boolean CanGetUInt32() { return UInt32.MinValue <= Value && Value <= UInt32.MaxValue; }

		public override UInt32 GetUInt32()
		{
			return (UInt32)Value;
		}

		public override Boolean CanGetInt64() { return Int64.MinValue <= Value && Value <= Int64.MaxValue; }

		public override Int64 GetInt64()
		{
			return (Int64)Value;
		}

		/// <summary>
		/// The zero lower bound rejects all negatives, so -1.0 cannot be read as UInt64.
		/// </summary>
		public override Boolean CanGetUInt64() { return UInt64.MinValue <= Value && Value <= UInt64.MaxValue; }

		public override UInt64 GetUInt64()
		{
			return (UInt64)Value;
		}

		/// <summary>
		/// Finite doubles beyond about ±3.4e38 fail. Values inside that range are rounded to the
		/// nearest Single, so 0.1 loses digits.
		/// </summary>
		public override Boolean CanGetSingle() { return Single.MinValue <= Value && Value <= Single.MaxValue; }

		public override Single GetSingle()
		{
			return (Single)Value;
		}

		public override Boolean CanGetDouble() { return true; }

		public override Double GetDouble()
		{
			return Value;
		}

		/// <summary>
		/// Decimal's bounds are converted to Double for the test. Values too small for Decimal's 28
		/// decimal places pass and convert to 0.
		/// </summary>
		public override Boolean CanGetDecimal() { return (Double)Decimal.MinValue <= Value && Value <= (Double)Decimal.MaxValue; }

		public override Decimal GetDecimal()
		{
			return (Decimal)Value;
		}

		/// <summary>
		/// Available for any value, including NaN.
		/// </summary>
		public override Boolean CanGetBoolArray() { return true; }

		public override Boolean[] GetBoolArray()
		{
			return new Boolean[] { GetBool() };
		}

		/// <summary>
		/// Array checks defer to the scalar checks, so a value that fails one fails both.
		/// </summary>
		public override Boolean CanGetSByteArray() { return CanGetSByte(); }

		public override SByte[] GetSByteArray()
		{
			return new SByte[] { GetSByte() };
		}

		public override Boolean CanGetByteArray() { return CanGetByte(); }

		public override Byte[] GetByteArray()
		{
			return new Byte[] { GetByte() };
		}

		public override Boolean CanGetInt16Array() { return CanGetInt16(); }

		public override Int16[] GetInt16Array()
		{
			return new Int16[] { GetInt16() };
		}

		public override Boolean CanGetUInt16Array() { return CanGetUInt16(); }

		public override UInt16[] GetUInt16Array()
		{
			return new UInt16[] { GetUInt16() };
		}

		public override Boolean CanGetInt32Array() { return CanGetInt32(); }

		public override Int32[] GetInt32Array()
		{
			return new Int32[] { GetInt32() };
		}

		public override Boolean CanGetUInt32Array() { return CanGetUInt32(); }

		public override UInt32[] GetUInt32Array()
		{
			return new UInt32[] { GetUInt32() };
		}

		public override Boolean CanGetInt64Array() { return CanGetInt64(); }

		public override Int64[] GetInt64Array()
		{
			return new Int64[] { GetInt64() };
		}

		public override Boolean CanGetUInt64Array() { return CanGetUInt64(); }

		public override UInt64[] GetUInt64Array()
		{
			return new UInt64[] { GetUInt64() };
		}

		public override Boolean CanGetSingleArray() { return CanGetSingle(); }

		public override Single[] GetSingleArray()
		{
			return new Single[] { GetSingle() };
		}

		public override Boolean CanGetDoubleArray() { return CanGetDouble(); }

		public override Double[] GetDoubleArray()
		{
			return new Double[] { GetDouble() };
		}

		public override Boolean CanGetDecimalArray() { return CanGetDecimal(); }

		public override Decimal[] GetDecimalArray()
		{
			return new Decimal[] { GetDecimal() };
		}
		#endregion
	}
}
