/*
 * Holds a Single array, written with BitConverter per element and read back in 4-byte steps, and
 * shown as a space-separated string. OnSetValue takes any container that can give a Single array.
 */
using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerFloatArray : ValueContainer<Single[]>
	{
		internal ValueContainerFloatArray(Single[] value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.Single | EDataType.Array;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return Value == null ? null : BitconverterExt.GetBytes<Single>(Value, BitConverter.GetBytes);
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetSingleArray())
				return false;

			SetValue(other.GetSingleArray());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerFloatArray(CommonHelper.CopyObject(Value), changeable);
		}

		public static Single[] ConvertValueFromBytes(Byte[] bytes)
		{
			// The width 4 is the byte size of one Single from BitConverter.GetBytes and must agree
			// with ConvertValueToBytes.
			return bytes == null ? null : BitconverterExt.ToArray<Single>(bytes, BitConverter.ToSingle, 4);
		}

		public override Boolean CanGetString() { return true; }

		public override String GetString()
		{
			// A null array gives an empty string, not null.
			if (Value == null)
				return String.Empty;

			return String.Join(' '.ToString(), Value);
		}
		#endregion
	}
}
