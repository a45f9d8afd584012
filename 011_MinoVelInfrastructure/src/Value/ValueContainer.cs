/*
 * Defines the abstract base for tag values held for a device and the static factories that build
 * its concrete typed containers. Each value type has a trio of members: a virtual CanGetX check, a
 * virtual GetX that throws InvalidCastException in the base, and a non-virtual GetXSafe that runs
 * the check first and returns null instead of throwing. Subclasses override these pairs for the
 * types they can supply. The Parse overloads turn bytes, text or a runtime object into a concrete
 * container, CreateDefault builds one from null bytes, and the Create overloads wrap a value of a
 * known static type. TryChangeType builds a writable default of the target type, fills it through
 * CopyFrom and OnSetValue, and then applies the requested Changeable flag.
 */
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;
using System;
using System.Linq;
using System.Reflection;

namespace MinoVel.Infrastructure.Value
{
    /// <summary>
    /// Свойство (значение тега) для устройства
    /// </summary>
    public abstract class ValueContainer
    {
        /// <summary>
        /// Shared instance behind Empty: an object container that holds null and cannot be changed.
        /// Because it is static readonly, it is created once with the class, and every read of
        /// Empty returns this same object.
        /// </summary>
        static readonly ValueContainer _empty = new ValueContainerObject(null, false);

        /// <summary>
        /// Можно ли изменять значение контейнера
        /// </summary>
        public bool Changeable
        {
            // The setter is private, so subclasses cannot alter the flag. Within this class it is
            // written only by the constructor and, after a successful copy, by TryChangeType.
            get; private set;
        }

        /// <summary>
        /// Every subclass passes its changeable argument up here. The base has no other instance
        /// field, so each subclass stores its own typed value.
        /// </summary>
        public ValueContainer(bool changeable)
        {
            Changeable = changeable;
        }

        #region GetValue Unsafe

        /// <summary>
        /// Safe Boolean read. It asks CanGetBool first and calls GetBool only when that returns
        /// true, so a container that cannot give a bool yields null instead of an
        /// InvalidCastException. The result is only sound if the subclass keeps CanGetBool and
        /// GetBool in agreement.
        /// </summary>
        public bool? GetBoolSafe()
        {
            if (CanGetBool())
                return GetBool();
            else
                return null;
        }

        /// <summary>
        /// The base answer is false. A subclass that can supply a bool, directly or by conversion,
        /// overrides this together with GetBool.
        /// </summary>
        public virtual bool CanGetBool()
        {
            return false;
        }

        /// <summary>
        /// Thrown when no subclass override exists, so the unsafe getter fails loudly on an
        /// unsuitable container. Callers who cannot be sure of the type should use GetBoolSafe.
        /// </summary>
        public virtual bool GetBool()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// Same check-then-get pattern for sbyte. The nullable return keeps a real 0 apart from
        /// "cannot convert", which a plain sbyte could not do.
        /// </summary>
        public sbyte? GetSByteSafe()
        {
            if(CanGetSByte())
                return GetSByte();
            else
                return null;
        }

        public virtual bool CanGetSByte()
        {
            return false;
        }

        /// <summary>
        /// This base throw mirrors GetBool. A subclass that overrides CanGetSByte to return true
        /// must also override this method, or GetSByteSafe will still throw.
        /// </summary>
        public virtual sbyte GetSByte()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// For byte, the wrapper returns null when CanGetByte is false. That happens on the base
        /// class itself and on any subclass that leaves both byte members unoverridden.
        /// </summary>
        public byte? GetByteSafe()
        {
            if (CanGetByte())
                return GetByte();
            else
                return null;
        }

        public virtual bool CanGetByte()
        {
            return false;
        }

        public virtual byte GetByte()
        {
            throw new InvalidCastException();
        }

        public short? GetInt16Safe()
        {
            if (CanGetInt16())
                return GetInt16();
            else
                return null;
        }

        public virtual bool CanGetInt16()
        {
            return false;
        }

        public virtual short GetInt16()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// Unsigned 16-bit read. The base never converts between types, so any handling of negative
        /// or oversized sources belongs to the subclass overrides.
        /// </summary>
        public ushort? GetUInt16Safe()
        {
            if (CanGetUInt16())
                return GetUInt16();
            else
                return null;
        }

        public virtual bool CanGetUInt16()
        {
            return false;
        }

        public virtual ushort GetUInt16()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// The Int32 read follows the same pattern. GetInt32Safe is non-virtual, so subclasses can
        /// change its behaviour only through CanGetInt32 and GetInt32.
        /// </summary>
        public int? GetInt32Safe()
        {
            if (CanGetInt32())
                return GetInt32();
            else
                return null;
        }

        public virtual bool CanGetInt32()
        {
            return false;
        }

        public virtual int GetInt32()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// UInt32 wrapper. As with every Safe method, if an overridden GetUInt32 throws after
        /// CanGetUInt32 has returned true, the exception is not caught here.
        /// </summary>
        public uint? GetUInt32Safe()
        {
            if (CanGetUInt32())
                return GetUInt32();
            else
                return null;
        }

        public virtual bool CanGetUInt32()
        {
            return false;
        }

        public virtual uint GetUInt32()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// For Int64, as for every numeric type here, the subclass override of CanGetInt64 alone
        /// decides whether a narrower or wider stored value converts. The base makes no
        /// conversions.
        /// </summary>
        public long? GetInt64Safe()
        {
            if (CanGetInt64())
                return GetInt64();
            else
                return null;
        }

        public virtual bool CanGetInt64()
        {
            return false;
        }

        public virtual long GetInt64()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// UInt64 read. Like the other Safe wrappers, it lets callers probe for a type without
        /// try/catch, at the cost of a second virtual call.
        /// </summary>
        public ulong? GetUInt64Safe()
        {
            if (CanGetUInt64())
                return GetUInt64();
            else
                return null;
        }

        public virtual bool CanGetUInt64()
        {
            return false;
        }

        public virtual ulong GetUInt64()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// Single, Double and Decimal follow the same pattern. The base does no rounding or range
        /// checks; those belong to each subclass's GetSingle, GetDouble and GetDecimal.
        /// </summary>
        public float? GetSingleSafe()
        {
            if (CanGetSingle())
                return GetSingle();
            else
                return null;
        }

        public virtual bool CanGetSingle()
        {
            return false;
        }

        public virtual float GetSingle()
        {
            throw new InvalidCastException();
        }

        public double? GetDoubleSafe()
        {
            if (CanGetDouble())
                return GetDouble();
            else
                return null;
        }

        public virtual bool CanGetDouble()
        {
            return false;
        }

        public virtual double GetDouble()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// The base converts to decimal from neither double nor string. CanGetDecimal stays false
        /// until a subclass overrides it.
        /// </summary>
        public decimal? GetDecimalSafe()
        {
            if (CanGetDecimal())
                return GetDecimal();
            else
                return null;
        }

        public virtual bool CanGetDecimal()
        {
            return false;
        }

        public virtual decimal GetDecimal()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// DateTime read. Parse maps the Date and Time data types to DateTime containers too, so
        /// this getter serves all three.
        /// </summary>
        public DateTime? GetDateTimeSafe()
        {
            if (CanGetDateTime())
                return GetDateTime();
            else
                return null;
        }

        public virtual bool CanGetDateTime()
        {
            return false;
        }

        public virtual DateTime GetDateTime()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// For reference-type results, a null from this wrapper is ambiguous: either the check
        /// failed or GetString itself returned null.
        /// </summary>
        public string GetStringSafe()
        {
            if (CanGetString())
                return GetString();
            else
                return null;
        }

        public virtual bool CanGetString()
        {
            return true;
        }

        public virtual string GetString()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// ImageDescription is a reference type, so this wrapper returns plain null, not a
        /// Nullable, when CanGetImage is false.
        /// </summary>
        public ImageDescription GetImageSafe()
        {
            if (CanGetImage())
                return GetImage();
            else
                return null;
        }

        public virtual bool CanGetImage()
        {
            return false;
        }

        public virtual ImageDescription GetImage()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// Parse(string) does not use this getter for files. It deserializes the text directly into
        /// a FileDescription.
        /// </summary>
        public FileDescription GetFileSafe()
        {
            if (CanGetFile())
                return GetFile();
            else
                return null;
        }

        public virtual bool CanGetFile()
        {
            return false;
        }

        public virtual FileDescription GetFile()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// Parse(string) calls GetGuid directly on a string container, without this safe wrapper. A
        /// failed conversion there therefore surfaces as an exception, which Parse catches.
        /// </summary>
        public Guid? GetGuidSafe()
        {
            if (CanGetGuid())
                return GetGuid();
            else
                return null;
        }

        public virtual bool CanGetGuid()
        {
            return false;
        }

        public virtual Guid GetGuid()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// Like files, alarms given as text are deserialized in Parse(string) instead of being read
        /// through this getter. This class has no array counterpart for alarms.
        /// </summary>
        public AlarmInstance GetAlarmSafe()
        {
            if (CanGetAlarm())
                return GetAlarm();
            else
                return null;
        }

        public virtual bool CanGetAlarm()
        {
            return false;
        }

        public virtual AlarmInstance GetAlarm()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// Unlike the other safe wrappers, this one skips CanGetObject and calls GetObject
        /// directly. Its result is whatever GetObject returns, which is null in the base.
        /// </summary>
        public object GetObjectSafe()
        {
            return GetObject();
        }

        /// <summary>
        /// Defaults to true, so any container counts as able to give an object form.
        /// </summary>
        public virtual bool CanGetObject()
        {
            return true;
        }

        /// <summary>
        /// The base returns null instead of throwing. Parse(string) uses this call for the Object
        /// data type, so the result there depends on the string subclass's override.
        /// </summary>
        public virtual object GetObject()
        {
            return null;
        }

        /// <summary>
        /// Array reads repeat the scalar pattern with array results. Since arrays are references,
        /// null covers both "not convertible" and a stored null array.
        /// </summary>
        public bool[] GetBoolArraySafe()
        {
            if (CanGetBoolArray())
                return GetBoolArray();
            else
                return null;
        }

        public virtual bool CanGetBoolArray()
        {
            return false;
        }

        /// <summary>
        /// Parse(string) calls the array getters directly on a string container for each array data
        /// type. Any exception from them is caught there and becomes a null result.
        /// </summary>
        public virtual bool[] GetBoolArray()
        {
            throw new InvalidCastException();
        }

        public sbyte[] GetSByteArraySafe()
        {
            if (CanGetSByteArray())
                return GetSByteArray();
            else
                return null;
        }

        public virtual bool CanGetSByteArray()
        {
            return false;
        }

        public virtual sbyte[] GetSByteArray()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// A container built from a byte[], by Parse(object) or Create, is a
        /// ValueContainerByteArray, whose overrides of this pair decide what it returns.
        /// </summary>
        public byte[] GetByteArraySafe()
        {
            if (CanGetByteArray())
                return GetByteArray();
            else
                return null;
        }

        public virtual bool CanGetByteArray()
        {
            return false;
        }

        public virtual byte[] GetByteArray()
        {
            throw new InvalidCastException();
        }

        public short[] GetInt16ArraySafe()
        {
            if (CanGetInt16Array())
                return GetInt16Array();
            else
                return null;
        }

        public virtual bool CanGetInt16Array()
        {
            return false;
        }

        public virtual short[] GetInt16Array()
        {
            throw new InvalidCastException();
        }

        public ushort[] GetUInt16ArraySafe()
        {
            if (CanGetUInt16Array())
                return GetUInt16Array();
            else
                return null;
        }

        public virtual bool CanGetUInt16Array()
        {
            return false;
        }

        public virtual ushort[] GetUInt16Array()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// The base never converts between element types. A container holding, for example, an
        /// Int16 array answers here only if its subclass overrides CanGetInt32Array.
        /// </summary>
        public int[] GetInt32ArraySafe()
        {
            if (CanGetInt32Array())
                return GetInt32Array();
            else
                return null;
        }

        public virtual bool CanGetInt32Array()
        {
            return false;
        }

        public virtual int[] GetInt32Array()
        {
            throw new InvalidCastException();
        }

        public uint[] GetUInt32ArraySafe()
        {
            if (CanGetUInt32Array())
                return GetUInt32Array();
            else
                return null;
        }

        public virtual bool CanGetUInt32Array()
        {
            return false;
        }

        public virtual uint[] GetUInt32Array()
        {
            throw new InvalidCastException();
        }

        public long[] GetInt64ArraySafe()
        {
            if (CanGetInt64Array())
                return GetInt64Array();
            else
                return null;
        }

        public virtual bool CanGetInt64Array()
        {
            return false;
        }

        public virtual long[] GetInt64Array()
        {
            throw new InvalidCastException();
        }

        public ulong[] GetUInt64ArraySafe()
        {
            if (CanGetUInt64Array())
                return GetUInt64Array();
            else
                return null;
        }

        public virtual bool CanGetUInt64Array()
        {
            return false;
        }

        public virtual ulong[] GetUInt64Array()
        {
            throw new InvalidCastException();
        }

        public float[] GetSingleArraySafe()
        {
            if (CanGetSingleArray())
                return GetSingleArray();
            else
                return null;
        }

        public virtual bool CanGetSingleArray()
        {
            return false;
        }

        public virtual float[] GetSingleArray()
        {
            throw new InvalidCastException();
        }

        public double[] GetDoubleArraySafe()
        {
            if (CanGetDoubleArray())
                return GetDoubleArray();
            else
                return null;
        }

        public virtual bool CanGetDoubleArray()
        {
            return false;
        }

        public virtual double[] GetDoubleArray()
        {
            throw new InvalidCastException();
        }

        public decimal[] GetDecimalArraySafe()
        {
            if (CanGetDecimalArray())
                return GetDecimalArray();
            else
                return null;
        }

        public virtual bool CanGetDecimalArray()
        {
            return false;
        }

        public virtual decimal[] GetDecimalArray()
        {
            throw new InvalidCastException();
        }

        public DateTime[] GetDateTimeArraySafe()
        {
            if (CanGetDateTimeArray())
                return GetDateTimeArray();
            else
                return null;
        }

        public virtual bool CanGetDateTimeArray()
        {
            return false;
        }

        public virtual DateTime[] GetDateTimeArray()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// In the factories, String, Password and Ip arrays all become a ValueContainerStringArray,
        /// so this getter serves all three.
        /// </summary>
        public string[] GetStringArraySafe()
        {
            if (CanGetStringArray())
                return GetStringArray();
            else
                return null;
        }

        public virtual bool CanGetStringArray()
        {
            return false;
        }

        public virtual string[] GetStringArray()
        {
            throw new InvalidCastException();
        }

        public ImageDescription[] GetImageArraySafe()
        {
            if (CanGetImageArray())
                return GetImageArray();
            else
                return null;
        }

        public virtual bool CanGetImageArray()
        {
            return false;
        }

        public virtual ImageDescription[] GetImageArray()
        {
            throw new InvalidCastException();
        }

        public FileDescription[] GetFileArraySafe()
        {
            if (CanGetFileArray())
                return GetFileArray();
            else
                return null;
        }

        public virtual bool CanGetFileArray()
        {
            return false;
        }

        public virtual FileDescription[] GetFileArray()
        {
            throw new InvalidCastException();
        }

        public Guid[] GetGuidArraySafe()
        {
            if (CanGetGuidArray())
                return GetGuidArray();
            else
                return null;
        }

        public virtual bool CanGetGuidArray()
        {
            return false;
        }

        public virtual Guid[] GetGuidArray()
        {
            throw new InvalidCastException();
        }

        /// <summary>
        /// Object-array read. Because CanGetObjectArray defaults to true, the base path always
        /// reaches GetObjectArray and its null.
        /// </summary>
        public object[] GetObjectArraySafe()
        {
            if (CanGetObjectArray())
                return GetObjectArray();
            else
                return null;
        }

        public virtual bool CanGetObjectArray ()
        {
	        return true;
        }

        /// <summary>
        /// Returns null instead of throwing, so on a container without an override the wrapper
        /// above yields null with no exception.
        /// </summary>
        public virtual object[] GetObjectArray()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Builds a new container from a byte encoding. The class is chosen by dataType, and that
        /// class's static ConvertValueFromBytes interprets the bytes. The result is wrapped with
        /// the requested changeable flag. Unlisted values throw ArgumentOutOfRangeException, and
        /// decoding errors from ConvertValueFromBytes propagate to the caller; TryParse is the
        /// non-throwing form.
        /// </summary>
        public static ValueContainer Parse(byte[] bytes, EDataType dataType, bool changeable = false)
        {
            switch (dataType)
            {
                case EDataType.Object:
                    return new ValueContainerObject(ValueContainerObject.ConvertValueFromBytes(bytes), changeable);

                // Scalar cases: dataType must be exactly one member, with no Array flag.
                case EDataType.Boolean:
                    return new ValueContainerBool(ValueContainerBool.ConvertValueFromBytes(bytes), changeable);
                case EDataType.SByte:
                    return new ValueContainerSByte(ValueContainerSByte.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Byte:
                    return new ValueContainerByte(ValueContainerByte.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Int16:
                    return new ValueContainerInt16(ValueContainerInt16.ConvertValueFromBytes(bytes), changeable);
                case EDataType.UInt16:
                    return new ValueContainerUInt16(ValueContainerUInt16.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Int32:
                    return new ValueContainerInt32(ValueContainerInt32.ConvertValueFromBytes(bytes), changeable);
                case EDataType.UInt32:
                    return new ValueContainerUInt32(ValueContainerUInt32.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Int64:
                    return new ValueContainerInt64(ValueContainerInt64.ConvertValueFromBytes(bytes), changeable);
                case EDataType.UInt64:
                    return new ValueContainerUInt64(ValueContainerUInt64.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Single:
                    return new ValueContainerFloat(ValueContainerFloat.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Double:
                    return new ValueContainerDouble(ValueContainerDouble.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Decimal:
                    return new ValueContainerDecimal(ValueContainerDecimal.ConvertValueFromBytes(bytes), changeable);
                // DateTime, Date and Time all become a ValueContainerDateTime here, so the
                // container class does not keep these three apart.
                case EDataType.DateTime:
                    return new ValueContainerDateTime(ValueContainerDateTime.ConvertValueFromBytes(bytes), changeable);
                case EDataType.String:
                    return new ValueContainerString(ValueContainerString.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Image:
                    return new ValueContainerImage(ValueContainerImage.ConvertValueFromBytes(bytes), changeable);
                case EDataType.File:
                    return new ValueContainerFile(ValueContainerFile.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Date:
                    return new ValueContainerDateTime(ValueContainerDateTime.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Time:
                    return new ValueContainerDateTime(ValueContainerDateTime.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Guid:
                    return new ValueContainerGuid(ValueContainerGuid.ConvertValueFromBytes(bytes), changeable);
                // Password and Ip are stored as plain strings. Only the dataType the caller passed
                // in tells them apart from String.
                case EDataType.Password:
                    return new ValueContainerString(ValueContainerString.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Ip:
                    return new ValueContainerString(ValueContainerString.ConvertValueFromBytes(bytes), changeable);
                // Alarm has a scalar case only. An Array | Alarm combination matches no case and
                // reaches the default branch.
                case EDataType.Alarm:
                    return new ValueContainerAlarm(ValueContainerAlarm.ConvertValueFromBytes(bytes), changeable);

                // Array cases: EDataType is used as flags, and Array is OR-ed with the element
                // type to select the array container class.
                case EDataType.Array | EDataType.Boolean:
                    return new ValueContainerBoolArray(ValueContainerBoolArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.SByte:
                    return new ValueContainerSByteArray(ValueContainerSByteArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Byte:
                    return new ValueContainerByteArray(ValueContainerByteArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Int16:
                    return new ValueContainerInt16Array(ValueContainerInt16Array.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.UInt16:
                    return new ValueContainerUInt16Array(ValueContainerUInt16Array.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.UInt16 | EDataType.Object:
                    return new ValueContainerInt32Array(ValueContainerInt32Array.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.UInt32:
                    return new ValueContainerUInt32Array(ValueContainerUInt32Array.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Int64:
                    return new ValueContainerInt64Array(ValueContainerInt64Array.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.UInt64:
                    return new ValueContainerUInt64Array(ValueContainerUInt64Array.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Single:
                    return new ValueContainerFloatArray(ValueContainerFloatArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Double:
                    return new ValueContainerDoubleArray(ValueContainerDoubleArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Decimal:
                    return new ValueContainerDecimalArray(ValueContainerDecimalArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.DateTime:
                    return new ValueContainerDateTimeArray(ValueContainerDateTimeArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.String:
                    return new ValueContainerStringArray(ValueContainerStringArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Image:
                    return new ValueContainerImageArray(ValueContainerImageArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.File:
                    return new ValueContainerFileArray(ValueContainerFileArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Date:
                    return new ValueContainerDateTimeArray(ValueContainerDateTimeArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Time:
                    return new ValueContainerDateTimeArray(ValueContainerDateTimeArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Guid:
                    return new ValueContainerGuidArray(ValueContainerGuidArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Password:
                    return new ValueContainerStringArray(ValueContainerStringArray.ConvertValueFromBytes(bytes), changeable);
                case EDataType.Array | EDataType.Ip:
                    return new ValueContainerStringArray(ValueContainerStringArray.ConvertValueFromBytes(bytes), changeable);
                // Reached for any value without a case, including unknown flag combinations. The
                // exception names the dataType parameter.
                default:
                    throw new ArgumentOutOfRangeException("dataType");
            }
        }

        /// <summary>
        /// Non-throwing wrapper over Parse(bytes). The bare catch takes every exception, whether it
        /// comes from an unknown dataType or from ConvertValueFromBytes rejecting the bytes.
        /// </summary>
        public static bool TryParse(byte[] bytes, EDataType dataType, out ValueContainer vc, bool changeable = false)
        {
            // Set before the try so that vc is definitely assigned on the false path. After a
            // failure the caller sees null.
            vc = null;
            try
            {
                vc = Parse(bytes, dataType, changeable: changeable);
            }
            catch
            {
                return false;
            }
            // Reached only when Parse returned without throwing.
            return true;
        }

        /// <summary>
        /// Converts text into a container of dataType. It first wraps the text in a
        /// ValueContainerString and then asks that container for the target type through its unsafe
        /// GetX methods. File, Image and Alarm are instead deserialized from the raw text. Unlike
        /// Parse(bytes), this overload never throws: conversion errors are swallowed, and an
        /// unknown dataType also ends in null.
        /// </summary>
        public static ValueContainer Parse(string value, EDataType dataType, bool changeable = false)
        {
            // Built with the caller's changeable flag because the String, Password and Ip cases
            // return this same instance as the result.
            ValueContainerString vc = new ValueContainerString(value, changeable: changeable);
            try
            {
                switch (dataType)
                {
                    case EDataType.Boolean:
                        // Scalar branches copy the converted value into a fresh container. Only
                        // the typed value survives; the string wrapper does not.
                        return new ValueContainerBool(vc.GetBool(), changeable);
                    case EDataType.SByte:
                        return new ValueContainerSByte(vc.GetSByte(), changeable);
                    case EDataType.Byte:
                        return new ValueContainerByte(vc.GetByte(), changeable);
                    case EDataType.Int16:
                        return new ValueContainerInt16(vc.GetInt16(), changeable);
                    case EDataType.UInt16:
                        return new ValueContainerUInt16(vc.GetUInt16(), changeable);
                    case EDataType.Int32:
                        return new ValueContainerInt32(vc.GetInt32(), changeable);
                    case EDataType.UInt32:
                        return new ValueContainerUInt32(vc.GetUInt32(), changeable);
                    case EDataType.Int64:
                        return new ValueContainerInt64(vc.GetInt64(), changeable);
                    case EDataType.UInt64:
                        return new ValueContainerUInt64(vc.GetUInt64(), changeable);
                    case EDataType.Single:
                        return new ValueContainerFloat(vc.GetSingle(), changeable);
                    case EDataType.Double:
                        return new ValueContainerDouble(vc.GetDouble(), changeable);
                    case EDataType.Decimal:
                        return new ValueContainerDecimal(vc.GetDecimal(), changeable);
                    case EDataType.DateTime:
                        return new ValueContainerDateTime(vc.GetDateTime(), changeable);
                    case EDataType.String:
                        // No conversion is needed, so the wrapper itself is returned, carrying the
                        // changeable flag it was built with.
                        return vc;
                    case EDataType.Guid:
                        return new ValueContainerGuid(vc.GetGuid(), changeable);
                    case EDataType.Password:
                        return vc;
                    case EDataType.Ip:
                        return vc;
                    case EDataType.Object:
                        // The Object type takes whatever GetObject on the string container
                        // returns, which may be null.
                        return new ValueContainerObject(vc.GetObject(), changeable);
                    case EDataType.File:
                        // Files are deserialized from the original string with the
                        // DeserializeObject extension, not through the string container's getters.
                        return new ValueContainerFile(value.DeserializeObject<FileDescription>(), changeable);
                    case EDataType.Image:
                        return new ValueContainerImage(value.DeserializeObject<ImageDescription>(), changeable);
                    case EDataType.Date:
                        // Date and Time are parsed the same way as DateTime, through GetDateTime.
                        return new ValueContainerDateTime(vc.GetDateTime(), changeable);
                    case EDataType.Time:
                        return new ValueContainerDateTime(vc.GetDateTime(), changeable);
                    case EDataType.Alarm:
                        return new ValueContainerAlarm(value.DeserializeObject<AlarmInstance>(), changeable);

                    // Array branches ask the string container for the whole array in one call. The
                    // element format and separators are decided by ValueContainerString.
                    case EDataType.Array | EDataType.Boolean:
                        return new ValueContainerBoolArray(vc.GetBoolArray(), changeable);
                    case EDataType.Array | EDataType.SByte:
                        return new ValueContainerSByteArray(vc.GetSByteArray(), changeable);
                    case EDataType.Array | EDataType.Byte:
                        return new ValueContainerByteArray(vc.GetByteArray(), changeable);
                    case EDataType.Array | EDataType.Int16:
                        return new ValueContainerInt16Array(vc.GetInt16Array(), changeable);
                    case EDataType.Array | EDataType.UInt16:
                        return new ValueContainerUInt16Array(vc.GetUInt16Array(), changeable);
                    case EDataType.Array | EDataType.UInt16 | EDataType.Object:
                        return new ValueContainerInt32Array(vc.GetInt32Array(), changeable);
                    case EDataType.Array | EDataType.UInt32:
                        return new ValueContainerUInt32Array(vc.GetUInt32Array(), changeable);
                    case EDataType.Array | EDataType.Int64:
                        return new ValueContainerInt64Array(vc.GetInt64Array(), changeable);
                    case EDataType.Array | EDataType.UInt64:
                        return new ValueContainerUInt64Array(vc.GetUInt64Array(), changeable);
                    case EDataType.Array | EDataType.Single:
                        return new ValueContainerFloatArray(vc.GetSingleArray(), changeable);
                    case EDataType.Array | EDataType.Double:
                        return new ValueContainerDoubleArray(vc.GetDoubleArray(), changeable);
                    case EDataType.Array | EDataType.Decimal:
                        return new ValueContainerDecimalArray(vc.GetDecimalArray(), changeable);
                    case EDataType.Array | EDataType.DateTime:
                        return new ValueContainerDateTimeArray(vc.GetDateTimeArray(), changeable);
                    case EDataType.Array | EDataType.String:
                        return new ValueContainerStringArray(vc.GetStringArray(), changeable);
                    case EDataType.Array | EDataType.Image:
                        return new ValueContainerImageArray(vc.GetImageArray(), changeable);
                    case EDataType.Array | EDataType.File:
                        return new ValueContainerFileArray(vc.GetFileArray(), changeable);
                    case EDataType.Array | EDataType.Date:
                        return new ValueContainerDateTimeArray(vc.GetDateTimeArray(), changeable);
                    case EDataType.Array | EDataType.Time:
                        return new ValueContainerDateTimeArray(vc.GetDateTimeArray(), changeable);
                    case EDataType.Array | EDataType.Guid:
                        return new ValueContainerGuidArray(vc.GetGuidArray(), changeable);
                    case EDataType.Array | EDataType.Password:
                        return new ValueContainerStringArray(vc.GetStringArray(), changeable);
                    case EDataType.Array | EDataType.Ip:
                        return new ValueContainerStringArray(vc.GetStringArray(), changeable);
                }
            }
            catch
            {
            }
            // Reached both when a conversion threw inside the try and when dataType matched no
            // case. Array | Alarm is one such unmatched value. Callers cannot tell these outcomes
            // apart from the null alone.
            return null;
        }

        /// <summary>
        /// Создает экземпляр по значению с автоопределением типа
        /// </summary>
        public static ValueContainer Parse(object value, bool changeable = false)
        {
            // Detects the runtime type of value with a chain of is checks in a fixed order and
            // wraps the value in the matching container. A boxed value matches only its own type,
            // so a boxed int goes to ValueContainerInt32 and never to Int64. A null value fails
            // every check and falls through to an object container that holds null.
            if (value is AlarmInstance)
                return new ValueContainerAlarm(value as AlarmInstance, changeable: changeable);
            if (value is bool)
                return new ValueContainerBool((bool)value, changeable: changeable);
            if (value is byte)
                return new ValueContainerByte((byte)value, changeable: changeable);
            if (value is DateTime)
                return new ValueContainerDateTime((DateTime)value, changeable: changeable);
            if (value is decimal)
                return new ValueContainerDecimal((decimal)value, changeable: changeable);
            if (value is double)
                return new ValueContainerDouble((double)value, changeable: changeable);
            if (value is FileDescription)
                return new ValueContainerFile((FileDescription)value, changeable: changeable);
            if (value is float)
                return new ValueContainerFloat((float)value, changeable: changeable);
            if (value is Guid)
                return new ValueContainerGuid((Guid)value, changeable: changeable);
            if (value is ImageDescription)
                return new ValueContainerImage((ImageDescription)value, changeable: changeable);
            if (value is short)
                return new ValueContainerInt16((short)value, changeable: changeable);
            if (value is int)
                return new ValueContainerInt32((int)value, changeable: changeable);
            if (value is long)
                return new ValueContainerInt64((long)value, changeable: changeable);
            if (value is sbyte)
                return new ValueContainerSByte((sbyte)value, changeable: changeable);
            if (value is ushort)
                return new ValueContainerUInt16((ushort)value, changeable: changeable);
            if (value is uint)
                return new ValueContainerUInt32((uint)value, changeable: changeable);
            if (value is ulong)
                return new ValueContainerUInt64((ulong)value, changeable: changeable);
            // Strings are matched after all scalar value types. A string is kept as a string here
            // and is never parsed into another type, unlike in Parse(string).
            if (value is string)
                return new ValueContainerString(value as string, changeable: changeable);

            // Array checks follow the scalars. Arrays of element types not listed, such as
            // AlarmInstance arrays, reach the final object container.
            if (value is bool[])
                return new ValueContainerBoolArray((bool[])value, changeable: changeable);
            if (value is byte[])
                return new ValueContainerByteArray((byte[])value, changeable: changeable);
            if (value is DateTime[])
                return new ValueContainerDateTimeArray((DateTime[])value, changeable: changeable);
            if (value is decimal[])
                return new ValueContainerDecimalArray((decimal[])value, changeable: changeable);
            if (value is double[])
                return new ValueContainerDoubleArray((double[])value, changeable: changeable);
            if (value is FileDescription[])
                return new ValueContainerFileArray((FileDescription[])value, changeable: changeable);
            if (value is float[])
                return new ValueContainerFloatArray((float[])value, changeable: changeable);
            if (value is Guid[])
                return new ValueContainerGuidArray((Guid[])value, changeable: changeable);
            if (value is ImageDescription[])
                return new ValueContainerImageArray((ImageDescription[])value, changeable: changeable);
            if (value is short[])
                return new ValueContainerInt16Array((short[])value, changeable: changeable);
            if (value is int[])
                return new ValueContainerInt32Array((int[])value, changeable: changeable);
            if (value is long[])
                return new ValueContainerInt64Array((long[])value, changeable: changeable);
            if (value is sbyte[])
                return new ValueContainerSByteArray((sbyte[])value, changeable: changeable);
            if (value is ushort[])
                return new ValueContainerUInt16Array((ushort[])value, changeable: changeable);
            if (value is uint[])
                return new ValueContainerUInt32Array((uint[])value, changeable: changeable);
            if (value is ulong[])
                return new ValueContainerUInt64Array((ulong[])value, changeable: changeable);
            if (value is string[])
                return new ValueContainerStringArray((string[])value, changeable: changeable);

            // Fallback for null and for any type that has no container of its own in the checks
            // above.
            return new ValueContainerObject(value, changeable: changeable);
        }

        /// <summary>
        /// Builds a default container for dataType by passing null bytes to the same
        /// ConvertValueFromBytes each class uses for decoding. The resulting value is whatever each
        /// class produces for null input. The case list matches Parse(bytes), including the shared
        /// DateTime and string containers.
        /// </summary>
        public static ValueContainer CreateDefault(EDataType dataType, bool changeable = false)
        {
            switch (dataType)
            {
                case EDataType.Object:
                    return new ValueContainerObject(ValueContainerObject.ConvertValueFromBytes(null), changeable);

                case EDataType.Boolean:
                    return new ValueContainerBool(ValueContainerBool.ConvertValueFromBytes(null), changeable);
                case EDataType.SByte:
                    return new ValueContainerSByte(ValueContainerSByte.ConvertValueFromBytes(null), changeable);
                case EDataType.Byte:
                    return new ValueContainerByte(ValueContainerByte.ConvertValueFromBytes(null), changeable);
                case EDataType.Int16:
                    return new ValueContainerInt16(ValueContainerInt16.ConvertValueFromBytes(null), changeable);
                case EDataType.UInt16:
                    return new ValueContainerUInt16(ValueContainerUInt16.ConvertValueFromBytes(null), changeable);
                case EDataType.Int32:
                    return new ValueContainerInt32(ValueContainerInt32.ConvertValueFromBytes(null), changeable);
                case EDataType.UInt32:
                    return new ValueContainerUInt32(ValueContainerUInt32.ConvertValueFromBytes(null), changeable);
                case EDataType.Int64:
                    return new ValueContainerInt64(ValueContainerInt64.ConvertValueFromBytes(null), changeable);
                case EDataType.UInt64:
                    return new ValueContainerUInt64(ValueContainerUInt64.ConvertValueFromBytes(null), changeable);
                case EDataType.Single:
                    return new ValueContainerFloat(ValueContainerFloat.ConvertValueFromBytes(null), changeable);
                case EDataType.Double:
                    return new ValueContainerDouble(ValueContainerDouble.ConvertValueFromBytes(null), changeable);
                case EDataType.Decimal:
                    return new ValueContainerDecimal(ValueContainerDecimal.ConvertValueFromBytes(null), changeable);
                case EDataType.DateTime:
                    return new ValueContainerDateTime(ValueContainerDateTime.ConvertValueFromBytes(null), changeable);
                case EDataType.String:
                    return new ValueContainerString(ValueContainerString.ConvertValueFromBytes(null), changeable);
                case EDataType.Image:
                    return new ValueContainerImage(ValueContainerImage.ConvertValueFromBytes(null), changeable);
                case EDataType.File:
                    return new ValueContainerFile(ValueContainerFile.ConvertValueFromBytes(null), changeable);
                case EDataType.Date:
                    return new ValueContainerDateTime(ValueContainerDateTime.ConvertValueFromBytes(null), changeable);
                case EDataType.Time:
                    return new ValueContainerDateTime(ValueContainerDateTime.ConvertValueFromBytes(null), changeable);
                case EDataType.Guid:
                    return new ValueContainerGuid(ValueContainerGuid.ConvertValueFromBytes(null), changeable);
                case EDataType.Password:
                    return new ValueContainerString(ValueContainerString.ConvertValueFromBytes(null), changeable);
                case EDataType.Ip:
                    return new ValueContainerString(ValueContainerString.ConvertValueFromBytes(null), changeable);
                case EDataType.Alarm:
                    return new ValueContainerAlarm(ValueContainerAlarm.ConvertValueFromBytes(null), changeable);

                case EDataType.Array | EDataType.Boolean:
                    return new ValueContainerBoolArray(ValueContainerBoolArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.SByte:
                    return new ValueContainerSByteArray(ValueContainerSByteArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Byte:
                    return new ValueContainerByteArray(ValueContainerByteArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Int16:
                    return new ValueContainerInt16Array(ValueContainerInt16Array.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.UInt16:
                    return new ValueContainerUInt16Array(ValueContainerUInt16Array.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.UInt16 | EDataType.Object:
                    return new ValueContainerInt32Array(ValueContainerInt32Array.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.UInt32:
                    return new ValueContainerUInt32Array(ValueContainerUInt32Array.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Int64:
                    return new ValueContainerInt64Array(ValueContainerInt64Array.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.UInt64:
                    return new ValueContainerUInt64Array(ValueContainerUInt64Array.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Single:
                    return new ValueContainerFloatArray(ValueContainerFloatArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Double:
                    return new ValueContainerDoubleArray(ValueContainerDoubleArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Decimal:
                    return new ValueContainerDecimalArray(ValueContainerDecimalArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.DateTime:
                    return new ValueContainerDateTimeArray(ValueContainerDateTimeArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.String:
                    return new ValueContainerStringArray(ValueContainerStringArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Image:
                    return new ValueContainerImageArray(ValueContainerImageArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.File:
                    return new ValueContainerFileArray(ValueContainerFileArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Date:
                    return new ValueContainerDateTimeArray(ValueContainerDateTimeArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Time:
                    return new ValueContainerDateTimeArray(ValueContainerDateTimeArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Guid:
                    return new ValueContainerGuidArray(ValueContainerGuidArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Password:
                    return new ValueContainerStringArray(ValueContainerStringArray.ConvertValueFromBytes(null), changeable);
                case EDataType.Array | EDataType.Ip:
                    return new ValueContainerStringArray(ValueContainerStringArray.ConvertValueFromBytes(null), changeable);
                // TryChangeType calls CreateDefault without a try, so this exception reaches its
                // caller too.
                default:
                    throw new ArgumentOutOfRangeException("dataType");
            }
        }

        /// <summary>
        /// Typed factory overloads. The return type is the concrete container, so callers can use
        /// subclass members without a cast. The compiler picks the overload from the argument's
        /// static type, whereas Parse(object) chooses by runtime type.
        /// </summary>
        public static ValueContainerBool Create(bool value, bool changeable = false)
        {
            return new ValueContainerBool(value, changeable);
        }
        public static ValueContainerSByte Create(sbyte value, bool changeable = false)
        {
            return new ValueContainerSByte(value, changeable);
        }
        public static ValueContainerByte Create(byte value, bool changeable = false)
        {
            return new ValueContainerByte(value, changeable);
        }
        public static ValueContainerInt16 Create(short value, bool changeable = false)
        {
            return new ValueContainerInt16(value, changeable);
        }
        public static ValueContainerUInt16 Create(ushort value, bool changeable = false)
        {
            return new ValueContainerUInt16(value, changeable);
        }
        public static ValueContainerInt32 Create(int value, bool changeable = false)
        {
            return new ValueContainerInt32(value, changeable);
        }
        public static ValueContainerUInt32 Create(uint value, bool changeable = false)
        {
            return new ValueContainerUInt32(value, changeable);
        }
        public static ValueContainerInt64 Create(long value, bool changeable = false)
        {
            return new ValueContainerInt64(value, changeable);
        }
        public static ValueContainerUInt64 Create(ulong value, bool changeable = false)
        {
            return new ValueContainerUInt64(value, changeable);
        }
        public static ValueContainerFloat Create(float value, bool changeable = false)
        {
            return new ValueContainerFloat(value, changeable);
        }
        public static ValueContainerDouble Create(double value, bool changeable = false)
        {
            return new ValueContainerDouble(value, changeable);
        }
        public static ValueContainerDecimal Create(decimal value, bool changeable = false)
        {
            return new ValueContainerDecimal(value, changeable);
        }
        public static ValueContainerDateTime Create(DateTime value, bool changeable = false)
        {
            return new ValueContainerDateTime(value, changeable);
        }
        /// <summary>
        /// A null string binds here when the argument is typed as string. A bare null literal is
        /// ambiguous between the reference-type overloads and needs a cast.
        /// </summary>
        public static ValueContainerString Create(string value, bool changeable = false)
        {
            return new ValueContainerString(value, changeable);
        }
        public static ValueContainerImage Create(ImageDescription value, bool changeable = false)
        {
            return new ValueContainerImage(value, changeable);
        }
        public static ValueContainerFile Create(FileDescription value, bool changeable = false)
        {
            return new ValueContainerFile(value, changeable);
        }
        public static ValueContainerGuid Create(Guid value, bool changeable = false)
        {
            return new ValueContainerGuid(value, changeable);
        }
        public static ValueContainerAlarm Create(AlarmInstance value, bool changeable = false)
        {
            return new ValueContainerAlarm(value, changeable);
        }

        /// <summary>
        /// Array overloads mirror the scalar ones, one per element type, each returning its
        /// concrete array container.
        /// </summary>
        public static ValueContainerBoolArray Create(bool[] value, bool changeable = false)
        {
            return new ValueContainerBoolArray(value, changeable);
        }
        public static ValueContainerSByteArray Create(sbyte[] value, bool changeable = false)
        {
            return new ValueContainerSByteArray(value, changeable);
        }
        public static ValueContainerByteArray Create(byte[] value, bool changeable = false)
        {
            return new ValueContainerByteArray(value, changeable);
        }
        public static ValueContainerInt16Array Create(short[] value, bool changeable = false)
        {
            return new ValueContainerInt16Array(value, changeable);
        }
        public static ValueContainerUInt16Array Create(ushort[] value, bool changeable = false)
        {
            return new ValueContainerUInt16Array(value, changeable);
        }
        public static ValueContainerInt32Array Create(int[] value, bool changeable = false)
        {
            return new ValueContainerInt32Array(value, changeable);
        }
        public static ValueContainerUInt32Array Create(uint[] value, bool changeable = false)
        {
            return new ValueContainerUInt32Array(value, changeable);
        }
        public static ValueContainerInt64Array Create(long[] value, bool changeable = false)
        {
            return new ValueContainerInt64Array(value, changeable);
        }
        public static ValueContainerUInt64Array Create(ulong[] value, bool changeable = false)
        {
            return new ValueContainerUInt64Array(value, changeable);
        }
        public static ValueContainerFloatArray Create(float[] value, bool changeable = false)
        {
            return new ValueContainerFloatArray(value, changeable);
        }
        public static ValueContainerDoubleArray Create(double[] value, bool changeable = false)
        {
            return new ValueContainerDoubleArray(value, changeable);
        }
        public static ValueContainerDecimalArray Create(decimal[] value, bool changeable = false)
        {
            return new ValueContainerDecimalArray(value, changeable);
        }
        public static ValueContainerDateTimeArray Create(DateTime[] value, bool changeable = false)
        {
            return new ValueContainerDateTimeArray(value, changeable);
        }
        public static ValueContainerStringArray Create(string[] value, bool changeable = false)
        {
            return new ValueContainerStringArray(value, changeable);
        }
        public static ValueContainerImageArray Create(ImageDescription[] value, bool changeable = false)
        {
            return new ValueContainerImageArray(value, changeable);
        }
        public static ValueContainerFileArray Create(FileDescription[] value, bool changeable = false)
        {
            return new ValueContainerFileArray(value, changeable);
        }
        public static ValueContainerGuidArray Create(Guid[] value, bool changeable = false)
        {
            return new ValueContainerGuidArray(value, changeable);
        }
        /// <summary>
        /// An argument typed as object binds here even when it holds, for example, a boxed int. The
        /// result is then a ValueContainerObject, not a ValueContainerInt32; Parse(object) does
        /// detection by runtime type.
        /// </summary>
        public static ValueContainerObject Create(object value, bool changeable = false)
        {
            return new ValueContainerObject(value, changeable);
        }

        /// <summary>
        /// Создает контейнер типа T, в том числе для значения null (например Create&lt;AlarmInstance&gt;(null)):
        /// контейнер - наследник ValueContainer&lt;T&gt; из этой сборки.
        /// </summary>
        public static ValueContainer<T> Create<T>(T value, bool changeable = false)
        {
            // On each call, scans every type of the assembly that defines ValueContainer and takes
            // the first concrete class assignable to ValueContainer<T>. First throws
            // InvalidOperationException when no class qualifies. If several qualify, the order
            // returned by GetTypes decides.
            var type = typeof(ValueContainer).Assembly.GetTypes()
                .First(t => !t.IsAbstract && typeof(ValueContainer<T>).IsAssignableFrom(t));
            // The Instance, Public and NonPublic flags allow a non-public constructor to be used.
            // The chosen class needs a constructor that accepts the two arguments passed, the
            // value and the changeable flag. An exception thrown inside that constructor arrives
            // wrapped in a TargetInvocationException.
            return (ValueContainer<T>)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { value, changeable }, null);
        }

        /// <summary>
        /// Возвращает копию текущего контейнера
        /// </summary>
        /// <param name="changeable">Можно ли изменять новый контейнер</param>
        public abstract ValueContainer CreateCopy(bool changeable);

        /// <summary>
        /// Возвращает неизменяемую копию текущего контейнера
        /// </summary>
        public ValueContainer CreateCopy()
        {
            // Shortcut for a copy that can never be changed. Subclasses implement only the
            // overload that takes the flag.
            return CreateCopy(false);
        }

        /// <summary>
        /// Кодирует значение в вид для передачи по сети
        /// </summary>
        public abstract byte[] ConvertValueToBytes();

        /// <summary>
        /// Reported by each concrete class, not stored in the base.
        /// </summary>
        public abstract EDataType DataType { get; }

        /// <summary>
        /// Копирует значение из источника
        /// </summary>
        protected abstract bool OnSetValue(ValueContainer other);

        /// <summary>
        /// Копирует значение из источника
        /// </summary>
        /// <returns>true если данные изменились</returns>
        public bool CopyFrom(ValueContainer other)
        {
            // Thin public entry to the subclass hook. The base itself adds no check of Changeable,
            // so any such rule, along with conversion from other's type, lives in OnSetValue.
            return OnSetValue(other);
        }

        public static ValueContainer Empty
        {
            // Returns the same shared instance on every call; it is built once, in the static
            // field.
            get { return _empty; }
        }
        
        /// <summary>
        /// Converts source into a container of dataType by copying it into a fresh default of that
        /// type. For any dataType that CreateDefault accepts, result is assigned even when false is
        /// returned. For an unknown dataType, CreateDefault throws and this method returns nothing.
        /// </summary>
        public static bool TryChangeType(ValueContainer source, EDataType dataType, bool changeable, out ValueContainer result)
        {
            // Created writable on purpose, because the copy below writes into it. The caller's
            // changeable flag is applied only afterwards.
            result = CreateDefault(dataType, changeable: true);
            // Success depends solely on CopyFrom returning true, which its documentation describes
            // as "the data changed".
            if (result.CopyFrom(source))
            {
                // Possible only inside this class because the setter is private. On the false
                // path, result keeps Changeable set to true.
                result.Changeable = changeable;
                return true;
            }
            return false;
        }
    }
}
