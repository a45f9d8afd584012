/*
 * Holds a Decimal array and turns it into bytes as 16-byte elements, or into a space-separated
 * string. OnSetValue accepts any container that can give a Decimal array.
 */
using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerDecimalArray : ValueContainer<Decimal[]>
	{
		internal ValueContainerDecimalArray(Decimal[] value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.Decimal | EDataType.Array;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return Value == null ? null : BitconverterExt.GetBytes<Decimal>(Value, BitconverterExt.GetBytes);
		}

		public static Decimal[] ConvertValueFromBytes(Byte[] bytes)
		{
			// The element width 16 must stay in step with what ConvertValueToBytes writes per
			// Decimal, or elements will be split at the wrong offsets.
			return bytes == null ? null : BitconverterExt.ToArray<Decimal>(bytes, BitconverterExt.ToDecimal, 16);
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetDecimalArray())
				return false;

			SetValue(other.GetDecimalArray());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerDecimalArray(CommonHelper.CopyObject(Value), changeable);
		}

		public override Boolean CanGetString() { return true; }

		public override String GetString()
		{
			if (Value == null)
				return String.Empty;

			// Each element goes through ToString with the current culture, so [1.5, 2] gives "1.5
			// 2" or "1,5 2" depending on culture. An empty array gives an empty string.
			return String.Join(' '.ToString(), Value);
		}
		#endregion
	}
}
