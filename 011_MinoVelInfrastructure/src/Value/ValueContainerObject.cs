/*
 * Wraps an arbitrary boxed object and answers typed getters by checking the object's runtime type.
 * The scalar numeric getters accept any value that IsNumber approves and convert it with explicit
 * casts. Those casts mostly wrap or truncate rather than refuse, though decimal sources can throw
 * on overflow. The date, GUID, image, file, alarm and array getters instead require that type
 * already and return the object as is. Bytes are made by serialising the object to JSON text and
 * are read back by parsing that text.
 */
using Beldeno.Tools;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;
using System;
using System.Text;

namespace MinoVel.Infrastructure.Value
{
    public class ValueContainerObject : ValueContainer<object>
    {
        internal ValueContainerObject(object value, bool changeable = false) : base(value, changeable)
        {
        }

        public override EDataType DataType { get { return EDataType.Object; } }

        public override byte[] ConvertValueToBytes()
        {
            if (Value == null) return null;
            // The byte form holds the JSON text, not the object's own binary layout, so it keeps
            // only what SerializeObject writes; a null object short-circuits to null bytes.
            var str = JsonHelper.SerializeObject(Value);
            return BitconverterExt.GetBytes(str);
        }

        protected override bool OnSetValue(ValueContainer other)
        {
            // Returns false and leaves the current value untouched when the other container cannot
            // produce an object; otherwise whatever GetObject returns is stored through SetValue.
            if (!other.CanGetObject()) return false;
            SetValue(other.GetObject());
            return true;
        }

        public override ValueContainer CreateCopy(bool changeable)
        {
            // The changeable flag comes from the caller, not from this container; how deep the
            // copy goes is up to CopyObject.
            return new ValueContainerObject(Value.CopyObject(), changeable);
        }

        public static object ConvertValueFromBytes(byte[] bytes)
        {
            if (bytes == null) return null;
            var str = BitconverterExt.ToString(bytes);
            // The runtime type of the returned object is decided by DeserializeObject from the
            // text alone, and the getters below work from whatever type that is.
            return JsonHelper.DeserializeObject(str);
        }

        public override bool CanGetBool()
        {
            // Any number counts as a boolean source because GetBool falls back to comparing the
            // number with zero.
            return Value is bool || Value.IsNumber();
        }

        public override bool GetBool()
        {
            if (Value is bool) return (bool)Value;
            // Numbers go through GetInt32 first and lose their fraction, so 0.7 becomes 0 and
            // gives false; every negative number also gives false, and only a result of 1 or more
            // gives true.
            return GetInt32() > 0;
        }

        public override bool CanGetSByte()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// A boxed value can only be unboxed to its exact type, so each numeric type is tested and
        /// unboxed separately before the narrowing cast; unboxing a boxed int straight to sbyte
        /// would throw. Without checked arithmetic, out-of-range integers wrap, so int 200 gives
        /// -56. Floating values lose their fraction, and a decimal outside the sbyte range raises
        /// OverflowException.
        /// </summary>
        public override sbyte GetSByte()
        {
            if (Value is sbyte) return (sbyte)Value;
            if (Value is byte) return (sbyte)(byte)Value;
            if (Value is short) return (sbyte)(short)Value;
            if (Value is ushort) return (sbyte)(ushort)Value;
            if (Value is int) return (sbyte)(int)Value;
            if (Value is uint) return (sbyte)(uint)Value;
            if (Value is long) return (sbyte)(long)Value;
            if (Value is ulong) return (sbyte)(ulong)Value;
            if (Value is float) return (sbyte)(float)Value;
            if (Value is double) return (sbyte)(double)Value;
            if (Value is decimal) return (sbyte)(decimal)Value;
            // Reached for anything outside the eleven numeric types tested above, including bool,
            // string and a null object, since every is test fails for null.
            throw new InvalidCastException();
        }

        public override bool CanGetByte()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// Uses the same per-type unboxing as GetSByte; negative and large integers wrap, so sbyte
        /// -1 gives 255 and int 300 gives 44.
        /// </summary>
        public override byte GetByte()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (byte)(sbyte)Value;
            if (Value is short) return (byte)(short)Value;
            if (Value is ushort) return (byte)(ushort)Value;
            if (Value is int) return (byte)(int)Value;
            if (Value is uint) return (byte)(uint)Value;
            if (Value is long) return (byte)(long)Value;
            if (Value is ulong) return (byte)(ulong)Value;
            if (Value is float) return (byte)(float)Value;
            if (Value is double) return (byte)(double)Value;
            if (Value is decimal) return (byte)(decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetInt16()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// byte and sbyte widen without loss; wider types keep only their low 16 bits, so ushort
        /// 40000 becomes -25536 and int 70000 becomes 4464.
        /// </summary>
        public override short GetInt16()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (sbyte)Value;
            if (Value is short) return (short)Value;
            if (Value is ushort) return (short)(ushort)Value;
            if (Value is int) return (short)(int)Value;
            if (Value is uint) return (short)(uint)Value;
            if (Value is long) return (short)(long)Value;
            if (Value is ulong) return (short)(ulong)Value;
            if (Value is float) return (short)(float)Value;
            if (Value is double) return (short)(double)Value;
            if (Value is decimal) return (short)(decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetUInt16()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// Negative sources wrap to large values, so short -1 gives 65535.
        /// </summary>
        public override ushort GetUInt16()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (ushort)(sbyte)Value;
            if (Value is ushort) return (ushort)Value;
            if (Value is short) return (ushort)(short)Value;
            if (Value is int) return (ushort)(int)Value;
            if (Value is uint) return (ushort)(uint)Value;
            if (Value is long) return (ushort)(long)Value;
            if (Value is ulong) return (ushort)(ulong)Value;
            if (Value is float) return (ushort)(float)Value;
            if (Value is double) return (ushort)(double)Value;
            if (Value is decimal) return (ushort)(decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetInt32()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// Types up to 16 bits widen exactly; uint above int.MaxValue wraps negative, so uint
        /// 3000000000 gives -1294967296, and long or ulong keep only their low 32 bits.
        /// </summary>
        public override int GetInt32()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (sbyte)Value;
            if (Value is ushort) return (ushort)Value;
            if (Value is short) return (short)Value;
            if (Value is int) return (int)Value;
            if (Value is uint) return (int)(uint)Value;
            if (Value is long) return (int)(long)Value;
            if (Value is ulong) return (int)(ulong)Value;
            if (Value is float) return (int)(float)Value;
            if (Value is double) return (int)(double)Value;
            if (Value is decimal) return (int)(decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetUInt32()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// Negative int, short or sbyte values wrap around, so int -1 gives 4294967295.
        /// </summary>
        public override uint GetUInt32()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (uint)(sbyte)Value;
            if (Value is ushort) return (ushort)Value;
            if (Value is short) return (uint)(short)Value;
            if (Value is int) return (uint)(int)Value;
            if (Value is uint) return (uint)Value;
            if (Value is long) return (uint)(long)Value;
            if (Value is ulong) return (uint)(ulong)Value;
            if (Value is float) return (uint)(float)Value;
            if (Value is double) return (uint)(double)Value;
            if (Value is decimal) return (uint)(decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetInt64()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// Every integer type except ulong widens exactly, while a ulong above long.MaxValue wraps
        /// negative. float and double lose their fraction toward zero, so 2.9 gives 2 and -2.9
        /// gives -2.
        /// </summary>
        public override long GetInt64()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (sbyte)Value;
            if (Value is ushort) return (ushort)Value;
            if (Value is short) return (short)Value;
            if (Value is int) return (int)Value;
            if (Value is uint) return (uint)Value;
            if (Value is long) return (long)Value;
            if (Value is ulong) return (long)(ulong)Value;
            if (Value is float) return (long)(float)Value;
            if (Value is double) return (long)(double)Value;
            if (Value is decimal) return (long)(decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetUInt64()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// A negative long wraps around, so long -1 gives ulong.MaxValue.
        /// </summary>
        public override ulong GetUInt64()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (ulong)(sbyte)Value;
            if (Value is ushort) return (ushort)Value;
            if (Value is short) return (ulong)(short)Value;
            if (Value is int) return (uint)(int)Value;
            if (Value is uint) return (uint)Value;
            if (Value is long) return (ulong)(long)Value;
            if (Value is ulong) return (ulong)Value;
            if (Value is float) return (ulong)(float)Value;
            if (Value is double) return (ulong)(double)Value;
            if (Value is decimal) return (ulong)(decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetSingle()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// Integer sources convert implicitly but may round because float has a 24-bit significand;
        /// int 16777217 gives 16777216, and a double also narrows with rounding.
        /// </summary>
        public override float GetSingle()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (sbyte)Value;
            if (Value is ushort) return (ushort)Value;
            if (Value is short) return (short)Value;
            if (Value is int) return (int)Value;
            if (Value is uint) return (uint)Value;
            if (Value is long) return (long)Value;
            if (Value is ulong) return (ulong)Value;
            if (Value is float) return (float)Value;
            if (Value is double) return (float)(double)Value;
            if (Value is decimal) return (float)(float)(decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetDouble()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// Every type except decimal converts implicitly; long and ulong values beyond 2^53 may
        /// round, and decimal needs an explicit conversion.
        /// </summary>
        public override double GetDouble()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (sbyte)Value;
            if (Value is ushort) return (ushort)Value;
            if (Value is short) return (short)Value;
            if (Value is int) return (int)Value;
            if (Value is uint) return (uint)Value;
            if (Value is long) return (long)Value;
            if (Value is ulong) return (ulong)Value;
            if (Value is float) return (float)Value;
            if (Value is double) return (double)Value;
            if (Value is decimal) return (double)(double)(decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetDecimal()
        {
            return Value.IsNumber();
        }

        /// <summary>
        /// Integer types convert exactly, while float and double go through explicit conversion.
        /// That conversion throws OverflowException for values beyond the decimal range, for
        /// infinity and for NaN.
        /// </summary>
        public override decimal GetDecimal()
        {
            if (Value is byte) return (byte)Value;
            if (Value is sbyte) return (sbyte)Value;
            if (Value is ushort) return (ushort)Value;
            if (Value is short) return (short)Value;
            if (Value is int) return (int)Value;
            if (Value is uint) return (uint)Value;
            if (Value is long) return (long)Value;
            if (Value is ulong) return (ulong)Value;
            if (Value is float) return (decimal)(float)Value;
            if (Value is double) return (decimal)(double)Value;
            if (Value is decimal) return (decimal)Value;
            throw new InvalidCastException();
        }

        public override bool CanGetDateTime()
        {
            // Unlike the numeric getters, a date is not converted from any other type; the object
            // must already be a DateTime.
            return Value is DateTime;
        }

        public override DateTime GetDateTime()
        {
            // A direct unbox, so calling this when CanGetDateTime is false throws
            // InvalidCastException, or NullReferenceException when the object is null.
            return (DateTime)Value;
        }

        public override bool CanGetString()
        {
            return true;
        }

        /// <summary>
        /// A string is returned as the same instance and any other object as its ToString text; a
        /// null object gives null even though CanGetString is always true.
        /// </summary>
        public override string GetString()
        {
            var isStr = Value as string;
            if (isStr != null) return isStr;
            else if (Value != null) return Value.ToString();
            return null;
        }

        public override bool CanGetImage()
        {
            return Value is ImageDescription;
        }

        public override ImageDescription GetImage()
        {
            // The cast throws InvalidCastException when the object is another type, so CanGetImage
            // should be consulted first; the file and alarm getters below follow the same rule.
            return (ImageDescription)Value;
        }

        public override bool CanGetFile()
        {
            return Value is FileDescription;
        }

        public override FileDescription GetFile()
        {
            return (FileDescription)Value;
        }

        public override bool CanGetGuid()
        {
            return Value is Guid;
        }

        public override Guid GetGuid()
        {
            // Like GetDateTime, a direct unbox that throws on a mismatched type or a null object.
            return (Guid)Value;
        }
        public override bool CanGetAlarm()
        {
            return Value is AlarmInstance;
        }

        public override AlarmInstance GetAlarm()
        {
            return (AlarmInstance)Value;
        }

        public override bool CanGetBoolArray()
        {
            // Array getters only test the array's type with is and never convert element by
            // element, so an int[] is not offered as a long[].
            return Value is bool[];
        }

        public override bool[] GetBoolArray()
        {
            // as yields null instead of throwing when the type does not match, so a caller that
            // skips CanGetBoolArray gets null; every array getter below behaves this way.
            return Value as bool[];
        }

        public override bool CanGetSByteArray()
        {
            return Value is sbyte[];
        }

        public override sbyte[] GetSByteArray()
        {
            return Value as sbyte[];
        }

        public override bool CanGetByteArray()
        {
            return Value is byte[];
        }

        public override byte[] GetByteArray()
        {
            return Value as byte[];
        }

        public override bool CanGetInt16Array()
        {
            return Value is short[];
        }

        public override Int16[] GetInt16Array()
        {
            return Value as short[];
        }

        public override bool CanGetUInt16Array()
        {
            return Value is ushort[];
        }

        public override UInt16[] GetUInt16Array()
        {
            return Value as ushort[];
        }

        public override bool CanGetInt32Array()
        {
            return Value is int[];
        }

        public override Int32[] GetInt32Array()
        {
            return Value as int[];
        }

        public override bool CanGetUInt32Array()
        {
            return Value is uint[];
        }

        public override UInt32[] GetUInt32Array()
        {
            return Value as uint[];
        }

        public override bool CanGetInt64Array()
        {
            return Value is long[];
        }

        public override Int64[] GetInt64Array()
        {
            return Value as long[];
        }

        public override bool CanGetUInt64Array()
        {
            return Value is ulong[];
        }

        public override UInt64[] GetUInt64Array()
        {
            return Value as ulong[];
        }

        public override bool CanGetSingleArray()
        {
            return Value is float[];
        }

        public override float[] GetSingleArray()
        {
            return Value as float[];
        }

        public override bool CanGetDoubleArray()
        {
            return Value is double[];
        }

        public override double[] GetDoubleArray()
        {
            return Value as double[];
        }

        public override bool CanGetDecimalArray()
        {
            return Value is decimal[];
        }

        public override decimal[] GetDecimalArray()
        {
            return Value as decimal[];
        }

        public override bool CanGetDateTimeArray()
        {
            return Value is DateTime[];
        }

        public override DateTime[] GetDateTimeArray()
        {
            return Value as DateTime[];
        }

        public override bool CanGetStringArray()
        {
            return Value is string[];
        }

        public override String[] GetStringArray()
        {
            return Value as string[];
        }

        public override bool CanGetImageArray()
        {
            return Value is ImageDescription[];
        }

        public override ImageDescription[] GetImageArray()
        {
            return Value as ImageDescription[];
        }

        public override bool CanGetFileArray()
        {
            return Value is FileDescription[];
        }

        public override FileDescription[] GetFileArray()
        {
            return Value as FileDescription[];
        }

        public override bool CanGetGuidArray()
        {
            return Value is Guid[];
        }

        public override Guid[] GetGuidArray()
        {
            return Value as Guid[];
        }

        public override bool CanGetObjectArray()
        {
            // Array covariance lets an array of any reference type, such as string[], pass this
            // test and be returned as object[]; arrays of value types such as int[] do not pass.
            return Value is object[];
        }

        public override object[] GetObjectArray()
        {
            return Value as object[];
        }
    }
}
