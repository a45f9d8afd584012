/*
 * Wraps one FileDescription and stores it as JSON. ConvertValueToBytes serializes through
 * JsonHelper and then BitconverterExt, and ConvertValueFromBytes reverses both steps. The value
 * can also be read as a JSON string or as a one-element array.
 */
using System;
using Beldeno.Tools;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
	public class ValueContainerFile : ValueContainer<FileDescription>
	{
		internal ValueContainerFile(FileDescription value, bool changeable = false)
			: base(value, changeable)
		{
		}

		#region Override
		public override EDataType DataType
		{
			get
			{
				return EDataType.File;
			}
		}

		public override Byte[] ConvertValueToBytes()
		{
			return Value == null ? null : BitconverterExt.GetBytes(JsonHelper.SerializeObject(Value));
		}

		protected override Boolean OnSetValue(ValueContainer other)
		{
			if (!other.CanGetFile())
				return false;

			SetValue(other.GetFile());
			return true;
		}

		public override ValueContainer CreateCopy(Boolean changeable)
		{
			return new ValueContainerFile(CommonHelper.CopyObject(Value), changeable);
		}

		public static FileDescription ConvertValueFromBytes(Byte[] bytes)
		{
			// Both null and zero-length buffers give null, so no empty text reaches the JSON
			// deserializer.
			if (bytes == null || bytes.Length <= 0)
				return null;

			var value = BitconverterExt.ToString(bytes);
			return JsonHelper.DeserializeObject<FileDescription>(value);
		}

		public override Boolean CanGetFile() { return true; }

		public override FileDescription GetFile()
		{
			return Value;
		}

		public override Boolean CanGetString() { return true; }

		public override String GetString()
		{
			// Returns null, not an empty string, when no description is set.
			return Value == null ? null : JsonHelper.SerializeObject(Value);
		}

		public override Boolean CanGetFileArray() { return true; }

		public override FileDescription[] GetFileArray()
		{
			// A null Value still yields a one-element array that holds null.
			return new FileDescription[] { Value };
		}
		#endregion
	}
}
