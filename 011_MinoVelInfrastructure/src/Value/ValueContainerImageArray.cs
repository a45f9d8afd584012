/*
 * Holds an ImageDescription array, flagged as Image combined with Array, and exposes it as images
 * or files for other containers. Its bytes are the JSON form of the whole array, and null maps to
 * null in both directions. Single-item reads take the first element and are allowed only for a
 * non-null, non-empty array. Whole-array reads are always allowed and pass null through.
 * OnSetValue takes its data from the other container's image-array view.
 */
using System.Linq;
using Beldeno.Tools;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    /// <summary>
    /// Представляет контейнер ImageDescription[].
    /// </summary>
    public class ValueContainerImageArray : ValueContainer<ImageDescription[]>
    {
        /// <summary>
        /// Конструктор класса ValueContainerImageArray.
        /// </summary>
        /// <param name="value">Значение.</param>
        /// <param name="changeable">Признак того, что значение изменяемое.</param>
        internal ValueContainerImageArray(ImageDescription[] value, bool changeable = false)
            : base(value, changeable)
        {

        }

        #region Overrides of ValueContainer

        /// <summary>
        /// Содержащийся тип данных.
        /// </summary>
        public override EDataType DataType => EDataType.Image | EDataType.Array;

        /// <summary>
        /// Converts value to array of bytes.
        /// </summary>
        /// <returns>Array of bytes.</returns>
        public override byte[] ConvertValueToBytes()
        {
            return Value == null
                ? null
                : JsonHelper.SerializeObject(Value).GetBytes();
        }

        /// <summary>
        /// Converts array of bytes to value.
        /// </summary>
        /// <param name="bytes">Array of bytes.</param>
        /// <returns>Value.</returns>
        public static ImageDescription[] ConvertValueFromBytes(byte[] bytes)
        {
            // Reads the bytes as text via BitconverterExt.ToString, then parses that text as a
            // JSON array of ImageDescription.
            return bytes == null
                ? null
                : JsonHelper.DeserializeObject<ImageDescription[]>(BitconverterExt.ToString(bytes));
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            // A single-image source also passes here, because ValueContainerImage reports
            // CanGetImageArray as true and returns a one-element array.
            if (!other.CanGetImageArray())
                return false;

            SetValue(other.GetImageArray());

            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            var copy = CommonHelper.CopyObject(Value);

            return new ValueContainerImageArray(copy, changeable);
        }

        public override bool CanGetImage()
        {
            // Guards GetImage, which reads element 0 without a check of its own; for an empty
            // array this returns false.
            return Value != null && Value.Length > 0;
        }

        public override ImageDescription GetImage()
        {
            return Value[0];
        }

        public override bool CanGetFile()
        {
            return Value != null && Value.Length > 0;
        }

        public override FileDescription GetFile()
        {
            return new FileDescription(Value[0]);
        }

        public override bool CanGetImageArray()
        {
            return true;
        }

        public override ImageDescription[] GetImageArray()
        {
            return Value;
        }

        public override bool CanGetFileArray()
        {
            return true;
        }

        public override FileDescription[] GetFileArray()
        {
            if (Value == null)
                return null;

            // Each element is wrapped in its own FileDescription, so the result keeps the order
            // and length of the image array.
            return Value.Select(v => new FileDescription(v)).ToArray();
        }
        #endregion
    }
}
