/*
 * Holds a Double array, turning it into bytes with BitConverter per element and back in 8-byte
 * steps, and into a space-separated string. OnSetValue takes any container that can give a Double
 * array.
 */
using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerDoubleArray : ValueContainer<Double[]>
	{
		internal ValueContainerDoubleArray(Double[] value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.Double | EDataType.Array;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return Value == null ? null : BitconverterExt.GetBytes<Double>(Value, BitConverter.GetBytes);
		}

		public static Double[] ConvertValueFromBytes(Byte[] bytes)
		{
			// The width 8 is the byte size of one Double from BitConverter.GetBytes and must stay
			// in step with ConvertValueToBytes.
			return bytes == null ? null : BitconverterExt.ToArray<Double>(bytes, BitConverter.ToDouble, 8);
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetDoubleArray())
				return false;

			SetValue(other.GetDoubleArray());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerDoubleArray(CommonHelper.CopyObject(Value), changeable);
		}

		public override Boolean CanGetDoubleArray() { return true; }

		public override Double[] GetDoubleArray()
		{
			return Value;
		}

		public override Boolean CanGetString() { return true; }

		public override String GetString()
		{
			if (Value == null)
				return String.Empty;

			// Elements use the current culture's ToString with a single space between them. A null
			// array gives an empty string, not null.
			return String.Join(' '.ToString(), Value);
		}
		#endregion
	}
}
