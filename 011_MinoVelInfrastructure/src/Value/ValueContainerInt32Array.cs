using System;
using Beldeno.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Value
{
    /// <summary>
    /// Представляет контейнер Int32[].
    /// </summary>
    public class ValueContainerInt32Array : ValueContainer<Int32[]>
    {
        /// <summary>
        /// Конструктор класса ValueContainerInt32Array.
        /// </summary>
        /// <param name="value">Значение.</param>
        /// <param name="changeable">Признак того, что значение изменяемое.</param>
        internal ValueContainerInt32Array(Int32[] value, bool changeable = false)
            : base(value, changeable)
        {

        }

        #region Overrides of ValueContainer

        /// <summary>
        /// Содержащийся тип данных.
        /// </summary>
        public override EDataType DataType => EDataType.Object | EDataType.UInt16 | EDataType.Array;

        /// <summary>
        /// Converts value to array of bytes.
        /// </summary>
        /// <returns>Array of bytes.</returns>
        public override byte[] ConvertValueToBytes()
        {
            // Each element becomes four bytes laid end to end: for example, 2 elements give 8
            // bytes.
            return Value == null
                ? null
                : Value.GetBytes(BitConverter.GetBytes);
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            if (!other.CanGetInt32Array())
                return false;

            SetValue(other.GetInt32Array());

            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            var copy = CommonHelper.CopyObject(Value);

            return new ValueContainerInt32Array(copy, changeable);
        }

        /// <summary>
        /// Converts array of bytes to value.
        /// </summary>
        /// <param name="bytes">Array of bytes.</param>
        /// <returns>Value.</returns>
        public static Int32[] ConvertValueFromBytes(byte[] bytes)
        { 
            // Reads the bytes back in steps of 4; a null input gives null.
            return bytes == null
                ? null
                : bytes.ToArray(BitConverter.ToInt32, 4);
        }

        /// <summary>
        /// Only the Int32 array and string conversions are offered here. Every other getter keeps
        /// the base class behaviour.
        /// </summary>
        public override bool CanGetInt32Array()
        {
            return true;
        }

        public override int[] GetInt32Array()
        {
            return Value;
        }

        public override bool CanGetString()
        {
            return true;
        }

        public override string GetString()
        {
            // Null gives an empty string, unlike the Int16 array container, which returns null.
            // Elements are joined with single spaces.
            return Value == null
                ? string.Empty
                : string.Join(' '.ToString(), Value);
        }
        #endregion
    }
}
