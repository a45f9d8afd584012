/*
 * Holds a DateTime array that can also be read as one DateTime, which is its first element. Bytes
 * come from a per-element converter and are read back in 8-byte steps, so both sides must keep the
 * same element width.
 */
using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerDateTimeArray : ValueContainer<DateTime[]>
	{
		internal ValueContainerDateTimeArray(DateTime[] value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.DateTime | EDataType.Array;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return Value == null ? null : BitconverterExt.GetBytes<DateTime>(Value, BitconverterExt.GetBytes);
		}

		public static DateTime[] ConvertValueFromBytes(Byte[] bytes)
		{
			return bytes == null ? null : BitconverterExt.ToArray<DateTime>(bytes, BitconverterExt.ToDateTime, 8);
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetDateTimeArray())
				return false;

			SetValue(other.GetDateTimeArray());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerDateTimeArray(CommonHelper.CopyObject(Value), changeable);
		}

		/// <summary>
		/// A null or empty array reports false here, which keeps GetDateTime from indexing element
		/// 0 of nothing.
		/// </summary>
		public override Boolean CanGetDateTime() { return Value != null && Value.Length > 0; }

		public override DateTime GetDateTime()
		{
			return Value[0];
		}

		/// <summary>
		/// True even when Value is null, in which case GetDateTimeArray returns null.
		/// </summary>
		public override Boolean CanGetDateTimeArray() { return true; }

		public override DateTime[] GetDateTimeArray()
		{
			return Value;
		}
		#endregion
	}
}
