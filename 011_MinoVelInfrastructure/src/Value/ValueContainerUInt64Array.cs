/*
 * Holds a UInt64 array as a container value of type UInt64 | Array, converting it to and from
 * bytes at eight bytes per element and rendering it as space-separated text. The stored array is
 * serialized as it is, and CreateCopy duplicates it with CommonHelper.CopyObject.
 */
namespace MinoVel.Infrastructure.Value
{
	using System;
	using System.Data;
	using System.Linq;

	using MinoVel.Infrastructure.Common;
	using MinoVel.Infrastructure.Tools;

	using Beldeno.Tools;

	using MinoVel.Core.Tools;

	public class ValueContainerUInt64Array : ValueContainer<UInt64[]>
	{
		internal ValueContainerUInt64Array(UInt64[] value, Boolean changeable = false)
			: base(value, changeable)
		{
		}

		public override EDataType DataType
		{
			get { return EDataType.UInt64 | EDataType.Array; }
		}

		public override Byte[] ConvertValueToBytes()
		{
			if (this.Value == null)
				return null;

			// ReSharper disable once RedundantDelegateCreation
			return BitconverterExt.GetBytes(this.Value, new Func<UInt64, Byte[]>(BitConverter.GetBytes));
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			// Accepts any container that can yield a UInt64 array; a UInt64 scalar container, for
			// example, gives a one-element array.
			if (other.CanGetUInt64Array() == false)
				return false;

			this.SetValue(other.GetUInt64Array());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerUInt64Array(CommonHelper.CopyObject(this.Value), changeable);
		}

		/// <summary>
		/// Reads eight bytes per element, so 16 bytes give two values.
		/// </summary>
		public static UInt64[] ConvertValueFromBytes(Byte[] bytes)
		{
			if (bytes == null)
				return null;

			// ReSharper disable once RedundantDelegateCreation
			return BitconverterExt.ToArray(bytes, new Func<Byte[], Int32, UInt64>(BitConverter.ToUInt64), 8);
		}

		public override Boolean CanGetString()
		{
			return true;
		}

		/// <summary>
		/// [5, 6] becomes "5 6"; null gives an empty string.
		/// </summary>
		public override String GetString()
		{
			if (this.Value == null)
				return String.Empty;

			return String.Join(' '.ToString(), this.Value);
		}
	}
}
