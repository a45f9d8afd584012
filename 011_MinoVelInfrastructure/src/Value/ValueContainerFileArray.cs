/*
 * Holds a FileDescription array and stores the whole array as a single JSON document turned into
 * bytes, decoded the same way in reverse. The first element also serves as a single file when one
 * exists. OnSetValue accepts any container that can give a file array.
 */
using System;
using Beldeno.Tools;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerFileArray : ValueContainer<FileDescription[]>
	{
		internal ValueContainerFileArray(FileDescription[] value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.File | EDataType.Array;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return Value == null ? null : BitconverterExt.GetBytes(JsonHelper.SerializeObject(Value));
		}

		public static FileDescription[] ConvertValueFromBytes(Byte[] bytes)
		{
			// Null or empty buffers decode to a null array, not an empty one.
			if (bytes == null || bytes.Length <= 0)
				return null;

			var value = BitconverterExt.ToString(bytes);
			return JsonHelper.DeserializeObject<FileDescription[]>(value);
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetFileArray())
				return false;

			SetValue(other.GetFileArray());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerFileArray(CommonHelper.CopyObject(Value), changeable);
		}

		/// <summary>
		/// Requires a non-null, non-empty array so that GetFile can read element 0.
		/// </summary>
		public override Boolean CanGetFile() { return Value != null && Value.Length > 0; }

		public override FileDescription GetFile()
		{
			return Value[0];
		}

		/// <summary>
		/// True even when Value is null, in which case GetFileArray returns null.
		/// </summary>
		public override Boolean CanGetFileArray() { return true; }

		public override FileDescription[] GetFileArray()
		{
			return Value;
		}
		#endregion
	}
}
