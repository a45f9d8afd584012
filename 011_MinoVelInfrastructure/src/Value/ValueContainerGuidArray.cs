/*
 * Holds a Guid array, turning each element into its 16 ToByteArray bytes and reading buffers back
 * in 16-byte steps with the Guid constructor. The first element doubles as a single Guid when the
 * array is non-empty.
 */
using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerGuidArray : ValueContainer<Guid[]>
	{
		internal ValueContainerGuidArray(Guid[] value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.Guid | EDataType.Array;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return Value == null ? null : BitconverterExt.GetBytes<Guid>(Value, v => v.ToByteArray());
		}

		public static Guid[] ConvertValueFromBytes(Byte[] bytes)
		{
			return bytes == null ? null : BitconverterExt.ToArray<Guid>(bytes, v => new Guid(v), 16);
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetGuidArray())
				return false;

			SetValue(other.GetGuidArray());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerGuidArray(CommonHelper.CopyObject(Value), changeable);
		}

		/// <summary>
		/// Null and empty arrays report false, so a caller that checks first never makes GetGuid
		/// index an empty array.
		/// </summary>
		public override Boolean CanGetGuid() { return Value != null && Value.Length > 0; }

		public override Guid GetGuid()
		{
			return Value[0];
		}

		public override String GetString()
		{
			// Unlike the numeric array containers, a null array gives null here instead of an
			// empty string. Elements use the default hyphenated Guid format, joined by spaces.
			if (Value == null)
				return null;

			return String.Join(' '.ToString(), Value);
		}

		public override Boolean CanGetGuidArray() { return true; }

		public override Guid[] GetGuidArray()
		{
			return Value;
		}
		#endregion
	}
}
