/*
 * Holds a UInt32 array as a container value of type UInt32 | Array, converting it to and from
 * bytes at four bytes per element and rendering it as space-separated text. Unlike the UInt16
 * array container, it hands out and serializes the stored array directly; only CreateCopy
 * duplicates it.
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

	public class ValueContainerUInt32Array : ValueContainer<UInt32[]>
	{
		internal ValueContainerUInt32Array(UInt32[] value, Boolean changeable = false)
			: base(value, changeable)
		{
		}

		public override EDataType DataType
		{
			get { return EDataType.UInt32 | EDataType.Array; }
		}

		public override Byte[] ConvertValueToBytes()
		{
			if (this.Value == null)
				return null;

			// ReSharper disable once RedundantDelegateCreation
			return BitconverterExt.GetBytes(this.Value, new Func<UInt32, Byte[]>(BitConverter.GetBytes));
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			// Accepts any container that can yield a UInt32 array; a UInt32 scalar container, for
			// example, gives a one-element array.
			if (other.CanGetUInt32Array() == false)
				return false;

			this.SetValue(other.GetUInt32Array());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerUInt32Array(CommonHelper.CopyObject(this.Value), changeable);
		}

		/// <summary>
		/// Reads four bytes per element, so 8 bytes give two values.
		/// </summary>
		public static UInt32[] ConvertValueFromBytes(Byte[] bytes)
		{
			if (bytes == null)
				return null;

			// ReSharper disable once RedundantDelegateCreation
			return BitconverterExt.ToArray(bytes, new Func<Byte[], Int32, UInt32>(BitConverter.ToUInt32), 4);
		}

		public override Boolean CanGetUInt32Array()
		{
			return true;
		}
		/// <summary>
		/// Returns the stored array itself, so changes made by the caller reach this container.
		/// </summary>
		public override UInt32[] GetUInt32Array()
		{
			return this.Value;
		}

		public override Boolean CanGetString()
		{
			return true;
		}

		/// <summary>
		/// [1, 2] becomes "1 2"; null gives an empty string.
		/// </summary>
		public override String GetString()
		{
			if (this.Value == null)
				return String.Empty;

			return String.Join(' '.ToString(), this.Value);
		}
	}
}
