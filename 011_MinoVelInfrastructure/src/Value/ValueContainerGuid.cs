/*
 * Wraps one Guid, stored as the 16 bytes from Guid.ToByteArray and read back with the Guid
 * byte-array constructor. It can also be read as a one-element Guid array.
 */
using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerGuid : ValueContainer<Guid>
	{
		internal ValueContainerGuid(Guid value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.Guid;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return Value.ToByteArray();
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetGuid())
				return false;

			SetValue(other.GetGuid());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerGuid(Value, changeable);
		}

		public static Guid ConvertValueFromBytes(Byte[] bytes)
		{
			// A null buffer gives Guid.Empty. A non-null buffer must be exactly 16 bytes long, or
			// the constructor throws.
			return bytes == null ? Guid.Empty : new Guid(bytes);
		}

		public override Boolean CanGetGuid() { return true; }

		public override Guid GetGuid()
		{
			return Value;
		}

		public override Boolean CanGetGuidArray() { return true; }

		public override Guid[] GetGuidArray()
		{
			return new Guid[] { Value };
		}
		#endregion
	}
}
