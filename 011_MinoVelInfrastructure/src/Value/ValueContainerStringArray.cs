/*
 * Wraps an array of strings, which it stores as JSON text in byte form. It offers only string and
 * string-array conversions, and the first element stands in as the single string.
 */
using Beldeno.Tools;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerStringArray : ValueContainer<string[]>
    {
        internal ValueContainerStringArray(string[] value, bool changeable = false)
            : base(value, changeable)
        {
        }

        public override EDataType DataType
        {
            get
            {
                return EDataType.String | EDataType.Array;
            }
        }

        public override byte[] ConvertValueToBytes()
        {
            if (this.Value == null)
                return null;

            // ConvertValueFromBytes reads these bytes back through BitconverterExt.ToString and
            // JSON deserialization, so both sides depend on the same byte-to-text conversion.
            return JsonHelper.SerializeObject(this.Value).GetBytes();
        }

        public static string[] ConvertValueFromBytes(byte[] bytes)
        {
            if (bytes == null)
                return null;

            return JsonHelper.DeserializeObject<string[]>(BitconverterExt.ToString(bytes));
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            if (!other.CanGetStringArray())
                return false;

            this.SetValue(other.GetStringArray());
            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            return new ValueContainerStringArray(this.Value.CopyObject(), changeable);
        }

        public override bool CanGetString()
        {
            // A null or empty array has no first element, so GetString is refused for it. {"a",
            // "b"} gives "a".
            return this.Value != null && this.Value.Length >= 1;
        }

        public override string GetString()
        {
            return this.Value[0];
        }

        public override bool CanGetStringArray()
        {
            return true;
        }

        public override string[] GetStringArray()
        {
            // The stored array itself is returned, so changes made through the result reach this
            // container.
            return this.Value;
        }
    }
}
