/*
 * Wraps a single DateTime in the ValueContainer scheme, which pairs each CanGetX check with a GetX
 * read. Besides the DateTime itself, it offers a file-time Int64, a formatted string and
 * one-element arrays of either. OnSetValue accepts any container that reports it can give a
 * DateTime.
 */
using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerDateTime : ValueContainer<DateTime>
	{
		internal ValueContainerDateTime(DateTime value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override Byte[] ConvertValueToBytes()
		{
			return BitconverterExt.GetBytes(Value);
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetDateTime())
				return false;

			SetValue(other.GetDateTime());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerDateTime(Value, changeable);
		}

		public static DateTime ConvertValueFromBytes(Byte[] bytes)
		{
			// A null buffer decodes to DateTime.MinValue instead of throwing.
			return bytes == null ? DateTime.MinValue : BitconverterExt.ToDateTime(bytes);
		}

		public override EDataType DataType
		{
			get
			{
				return EDataType.DateTime;
			}
		}

		/// <summary>
		/// DateTime comparison looks only at ticks and ignores Kind, so the converted value is
		/// compared directly with the file-time origin.
		/// </summary>
		public override Boolean CanGetInt64() { return Value.ToUniversalTime() >= DateTime.FromFileTimeUtc(0); }

		/// <summary>
		/// ToFileTime first converts the value to UTC, then counts 100-nanosecond ticks from
		/// 1601-01-01. Dates before that throw, and CanGetInt64 says false for them.
		/// </summary>
		public override Int64 GetInt64()
		{
			return Value.ToFileTime();
		}

		public override Boolean CanGetDateTime() { return true; }

		public override DateTime GetDateTime()
		{
			return Value;
		}

		public override Boolean CanGetString() { return true; }

		public override String GetString()
		{
			// Uppercase Z is not a format specifier, so Utc and Unspecified values get a literal Z
			// suffix and are not converted. Local values get their offset through zzz, for example
			// +01:00, after the 24-hour time.
			return Value.Kind != DateTimeKind.Local ? Value.ToString("dd.MM.yyyy HH:mm:ssZ") : Value.ToString("dd.MM.yyyy HH:mm:sszzz");
		}

		public override Boolean CanGetInt64Array() { return CanGetInt64(); }

		public override Int64[] GetInt64Array()
		{
			return new Int64[] { GetInt64() };
		}

		public override Boolean CanGetDateTimeArray() { return true; }

		public override DateTime[] GetDateTimeArray()
		{
			return new DateTime[] { Value };
		}
		#endregion
	}
}
