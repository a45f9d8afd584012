using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Beldeno.Tools;
using MinoVel.Core.Tools;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure.Tools
{
    /// <summary>
    /// Соответствие типов данных EDataType типам .NET, разбор и запись значений строкой
    /// </summary>
    public static class TypeHelper
    {
        /// <summary>
        /// Тип .NET для типа данных; флаг Array даёт массив элементов
        /// </summary>
        public static Type GetType(EDataType dataType)
        {
            if (dataType != EDataType.Array && dataType.HasFlag(EDataType.Array))
                return GetType(dataType & ~EDataType.Array).MakeArrayType();

            switch (dataType)
            {
                case EDataType.Boolean: return typeof(bool);
                case EDataType.SByte: return typeof(sbyte);
                case EDataType.Byte: return typeof(byte);
                case EDataType.Int16: return typeof(short);
                case EDataType.UInt16: return typeof(ushort);
                case EDataType.Int32: return typeof(int);
                case EDataType.UInt32: return typeof(uint);
                case EDataType.Int64: return typeof(long);
                case EDataType.UInt64: return typeof(ulong);
                case EDataType.Single: return typeof(float);
                case EDataType.Double: return typeof(double);
                case EDataType.Decimal: return typeof(decimal);
                case EDataType.DateTime:
                case EDataType.Date:
                case EDataType.Time: return typeof(DateTime);
                case EDataType.String:
                case EDataType.Password:
                case EDataType.Ip: return typeof(string);
                case EDataType.Image: return typeof(ImageDescription);
                case EDataType.File: return typeof(FileDescription);
                case EDataType.Guid: return typeof(Guid);
                case EDataType.Alarm: return typeof(AlarmInstance);
                default: return typeof(object);
            }
        }

        /// <summary>
        /// Тип данных для типа .NET; неизвестный тип - Object
        /// </summary>
        public static EDataType GetTypeDescription(Type type)
        {
            if (type.IsArray)
                return GetTypeDescription(type.GetElementType()) | EDataType.Array;

            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(ImageDescription)) return EDataType.Image;
            if (type == typeof(FileDescription)) return EDataType.File;
            if (type == typeof(AlarmInstance)) return EDataType.Alarm;
            if (type == typeof(Guid)) return EDataType.Guid;
            if (type.IsEnum) return EDataType.Object;

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return EDataType.Boolean;
                case TypeCode.SByte: return EDataType.SByte;
                case TypeCode.Byte: return EDataType.Byte;
                case TypeCode.Int16: return EDataType.Int16;
                case TypeCode.UInt16: return EDataType.UInt16;
                case TypeCode.Int32: return EDataType.Int32;
                case TypeCode.UInt32: return EDataType.UInt32;
                case TypeCode.Int64: return EDataType.Int64;
                case TypeCode.UInt64: return EDataType.UInt64;
                case TypeCode.Single: return EDataType.Single;
                case TypeCode.Double: return EDataType.Double;
                case TypeCode.Decimal: return EDataType.Decimal;
                case TypeCode.DateTime: return EDataType.DateTime;
                case TypeCode.String: return EDataType.String;
                default: return EDataType.Object;
            }
        }

        /// <summary>
        /// Тип данных по имени члена EDataType или по одному из его псевдонимов (AliasType)
        /// </summary>
        public static EDataType GetTypeDescriptionFromString(string typeName)
        {
            EDataType result;
            var name = (typeName ?? string.Empty).Trim();
            if (name.Length > 0 && !char.IsDigit(name[0]) && Enum.TryParse(name, true, out result))
                return result;

            foreach (var field in typeof(EDataType).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var alias = field.GetCustomAttribute<AliasTypeAttribute>();
                if (alias != null && alias.Value.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)))
                    return (EDataType)field.GetValue(null);
            }

            throw new ArgumentException("Неизвестный тип данных: " + typeName);
        }

        /// <summary>
        /// Имя типа в виде "полное имя, сборка", которое понимают Type.GetType и Json.NET
        /// </summary>
        public static string GetTypeFullName(Type type)
        {
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }

        /// <summary>
        /// Числовой ли тип данных (для усреднения и суммирования)
        /// </summary>
        public static bool IsNumType(this EDataType dataType)
        {
            return dataType >= EDataType.SByte && dataType <= EDataType.Decimal;
        }

        /// <summary>
        /// Является ли значение числом
        /// </summary>
        public static bool IsNumber(this object value)
        {
            return value is sbyte || value is byte || value is short || value is ushort || value is int ||
                   value is uint || value is long || value is ulong || value is float || value is double ||
                   value is decimal;
        }

        public static bool TryParseEnum<T>(string value, out T result) where T : struct
        {
            return Enum.TryParse(value, true, out result);
        }

        /// <summary>
        /// Разбор строки, записанной ValToString, в значение типа T
        /// </summary>
        public static bool TryParseFromString<T>(string value, out T result)
        {
            result = default(T);
            if (value == null) return false;

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object parsed;
            try
            {
                if (type == typeof(string))
                    parsed = value;
                else if (type == typeof(bool))
                {
                    bool b;
                    if (!value.TryParseBool(out b)) return false;
                    parsed = b;
                }
                else if (type.IsEnum)
                    parsed = Enum.Parse(type, value, true);
                else if (type == typeof(Guid))
                    parsed = Guid.Parse(value);
                else if (type == typeof(DateTime))
                    parsed = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                else if (type == typeof(TimeSpan))
                    parsed = TimeSpan.Parse(value, CultureInfo.InvariantCulture);
                else if (type.IsPrimitive || type == typeof(decimal))
                    parsed = Convert.ChangeType(value.Replace(',', '.'), type, CultureInfo.InvariantCulture);
                else if (!JsonHelper.TryDeserializeObject(value, type, out parsed))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            result = (T)parsed;
            return true;
        }

        /// <summary>
        /// Приведение значения к типу T: как есть, разбором строки или через IConvertible без учёта
        /// культуры
        /// </summary>
        public static bool TryConvert<T>(this object value, out T result)
        {
            if (value is T same)
            {
                result = same;
                return true;
            }
            if (value is string s)
                return TryParseFromString(s, out result);

            result = default(T);
            if (!(value is IConvertible))
                return false;
            try
            {
                result = (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Запись значения строкой: числа и даты без учёта культуры, прочие объекты - JSON
        /// </summary>
        public static string ValToString(this object value)
        {
            if (value == null) return null;
            if (value is string) return (string)value;
            if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is Enum || value is Guid || value is TimeSpan) return value.ToString();
            if (value is IConvertible) return Convert.ToString(value, CultureInfo.InvariantCulture);
            return JsonHelper.SerializeObject(value);
        }
    }
}
