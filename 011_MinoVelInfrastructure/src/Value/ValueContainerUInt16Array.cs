/*
 * Holds a UInt16 array as a container value of type UInt16 | Array, converts it to and from bytes
 * at two bytes per element, and renders it as space-separated text. Copies are made with
 * CommonHelper.CopyObject when serializing, when handing the array out and when cloning the
 * container, so the stored array is not shared.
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

	public class ValueContainerUInt16Array : ValueContainer<UInt16[]>
	{
		internal ValueContainerUInt16Array(UInt16[] value, Boolean changeable = false)
			: base(value, changeable)
		{
		}

		public override EDataType DataType
		{
			get { return EDataType.UInt16 | EDataType.Array; }
		}

		/// <summary>
		/// Three elements give six bytes, each element laid out by BitConverter in the machine's
		/// byte order.
		/// </summary>
		public override Byte[] ConvertValueToBytes()
		{
			if (this.Value == null)
				return null;

			// ReSharper disable once RedundantDelegateCreation
			return BitconverterExt.GetBytes(CommonHelper.CopyObject(this.Value), new Func<UInt16, Byte[]>(BitConverter.GetBytes));
		}

		/// <summary>
		/// Accepts any container that can yield a UInt16 array; a UInt32 container holding 7 gives
		/// [7], while one holding 70000 is refused with false.
		/// </summary>
		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (other.CanGetUInt16Array() == false)
				return false;

			this.SetValue(other.GetUInt16Array());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerUInt16Array(CommonHelper.CopyObject(this.Value), changeable);
		}

		public static UInt16[] ConvertValueFromBytes(Byte[] bytes)
		{
			if (bytes == null)
				return null;

			// ReSharper disable once RedundantDelegateCreation
			return BitconverterExt.ToArray(bytes, new Func<Byte[], Int32, UInt16>(BitConverter.ToUInt16), 2);
		}

		public override Boolean CanGetUInt16Array()
		{
			return true;
		}
		public override UInt16[] GetUInt16Array()
		{
			return this.Value == null ? null : CommonHelper.CopyObject(this.Value);
		}

		public override Boolean CanGetString()
		{
			return true;
		}

		/// <summary>
		/// [1, 2, 3] becomes "1 2 3"; a null array gives an empty string.
		/// </summary>
		public override String GetString()
		{
			if (this.Value == null)
				return String.Empty;

			return String.Join(' '.ToString(), this.Value);
		}
	}
}
