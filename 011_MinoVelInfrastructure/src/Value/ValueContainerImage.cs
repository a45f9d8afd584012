/*
 * Wraps a single ImageDescription so other containers can read it through the shared CanGet/Get
 * conversion pairs, and stores it as JSON bytes. ConvertValueToBytes and the static
 * ConvertValueFromBytes form the byte round trip, and null on either side gives null. OnSetValue
 * accepts any container whose CanGetImage is true. The image is also offered as a file, as a
 * one-element image array, or as a one-element file array.
 */
using System;
using Beldeno.Tools;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    /// <summary>
    /// Представляет контейнер ImageDescription.
    /// </summary>
    public class ValueContainerImage : ValueContainer<ImageDescription>
    {
        /// <summary>
        /// Конструктор класса ValueContainerImage.
        /// </summary>
        /// <param name="value">Значение.</param>
        /// <param name="changeable">Признак того, что значение изменяемое.</param>
        internal ValueContainerImage(ImageDescription value, bool changeable = false)
            : base(value, changeable)
        {

        }

        #region Overrides of ValueContainer

        /// <summary>
        /// Содержащийся тип данных.
        /// </summary>
        public override EDataType DataType => EDataType.Image;

        /// <summary>
        /// Converts value to array of bytes.
        /// </summary>
        /// <returns>Array of bytes.</returns>
        public override byte[] ConvertValueToBytes()
        {
            // A null image becomes null bytes rather than a JSON "null" text, so
            // ConvertValueFromBytes on that result returns null again.
            return Value == null 
                ? null 
                : JsonHelper.SerializeObject(Value).GetBytes();
        }
        protected override bool OnSetValue(ValueContainer other)
        {
            // A false return leaves the current value untouched and tells the caller that the
            // source cannot be read as an image.
            if (!other.CanGetImage())
                return false;

            SetValue(other.GetImage());

            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // Passes the image through CommonHelper.CopyObject before wrapping it, and the new
            // container takes the changeable flag given here rather than this container's flag.
            var copy = CommonHelper.CopyObject(Value);

            return new ValueContainerImage(copy, changeable);
        }

        /// <summary>
        /// Converts array of bytes to value.
        /// </summary>
        /// <param name="bytes">Array of bytes.</param>
        /// <returns>Value.</returns>
        public static ImageDescription ConvertValueFromBytes(byte[] bytes)
        { 
            // Reads the bytes as text through BitconverterExt.ToString, then parses that text as
            // JSON into an ImageDescription.
            return bytes == null 
                ? null 
                : JsonHelper.DeserializeObject<ImageDescription>(BitconverterExt.ToString(bytes));
        }

        public override bool CanGetImage()
        {
            return true;
        }

        public override ImageDescription GetImage()
        {
            return Value;
        }

        public override bool CanGetFile()
        {
            return true;
        }

        public override FileDescription GetFile()
        {
            return new FileDescription(Value);
        }

        public override bool CanGetImageArray()
        {
            return true;
        }

        public override ImageDescription[] GetImageArray()
        {
            // With a null Value this yields a one-element array holding null, not an empty array.
            return new[] {Value};
        }

        public override bool CanGetFileArray()
        {
            return true;
        }

        public override FileDescription[] GetFileArray()
        {
            return new[]{GetFile()};
        }
        #endregion
    }
}
