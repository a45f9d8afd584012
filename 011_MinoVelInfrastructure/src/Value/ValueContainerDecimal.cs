/*
 * Wraps a Decimal and exposes it as a bool, each integral type, Single, Double, and one-element
 * arrays of each. Each integral CanGetX compares the value against that type's bounds, and the
 * matching GetX casts it, so callers check first. The array getters reuse the scalar checks and
 * getters.
 */
using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerDecimal : ValueContainer<Decimal>
	{
		internal ValueContainerDecimal(Decimal value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.Decimal;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return BitconverterExt.GetBytes(Value);
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetDecimal())
				return false;

			SetValue(other.GetDecimal());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerDecimal(Value, changeable);
		}

		public static Decimal ConvertValueFromBytes(Byte[] bytes)
		{
			// A null buffer decodes to zero.
			return bytes == null ? Decimal.Zero : BitconverterExt.ToDecimal(bytes);
		}

		public override Boolean CanGetBool() { return true; }

		public override Boolean GetBool()
		{
			// Only strictly positive values count as true, so both -3 and 0 give false.
			return Value > 0;
		}

		public override Boolean CanGetSByte() { return SByte.MinValue <= Value && Value <= SByte.MaxValue; }

		public override SByte GetSByte()
		{
			// Decimal-to-integral casts truncate toward zero, so -7.9 becomes -7.
			return (SByte)Value;
		}

		/// <summary>
		/// The bound test uses the fractional value. 12.7 passes and GetByte truncates it to 12.
		/// 255.4 fails because it is above 255, and -0.5 fails because it is below 0.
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

		/// <summary>
		/// Int64 limits are exact in Decimal, so the comparison has no rounding at the edges.
		/// </summary>
		public override Boolean CanGetInt64() { return Int64.MinValue <= Value && Value <= Int64.MaxValue; }

		public override Int64 GetInt64()
		{
			return (Int64)Value;
		}

		/// <summary>
		/// UInt64 bounds start at zero, so any negative value is rejected, even -0.1.
		/// </summary>
		public override Boolean CanGetUInt64() { return UInt64.MinValue <= Value && Value <= UInt64.MaxValue; }

		public override UInt64 GetUInt64()
		{
			return (UInt64)Value;
		}

		/// <summary>
		/// Always true because the whole Decimal range lies within Single's range. The cast can
		/// still round away digits beyond Single's precision.
		/// </summary>
		public override Boolean CanGetSingle() { return true; }

		public override Single GetSingle()
		{
			return (Single)Value;
		}

		/// <summary>
		/// Always true for the same reason, but long Decimal values are rounded to Double
		/// precision.
		/// </summary>
		public override Boolean CanGetDouble() { return true; }

		public override Double GetDouble()
		{
			return (Double)Value;
		}

		public override Boolean CanGetDecimal() { return true; }

		public override Decimal GetDecimal()
		{
			return Value;
		}

		/// <summary>
		/// Wraps GetBool in a one-element array, so it is available for every value.
		/// </summary>
		public override Boolean CanGetBoolArray() { return true; }

		public override Boolean[] GetBoolArray()
		{
			return new Boolean[] { GetBool() };
		}

		/// <summary>
		/// Array checks defer to the scalar checks, so an out-of-range value yields neither the
		/// scalar nor the one-element array.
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
