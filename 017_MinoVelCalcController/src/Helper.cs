/*
 * Loads function block assemblies from bytes through a per-key cache and finds the block types in
 * them. It also supplies the default input filter and static helpers for bit flags, string
 * parsing, Excel export and JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MinoVel.Core.Tools;
using MinoVel.Excel;
using MinoVel.Infrastructure;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;
using MinoVel.Infrastructure.Value;

namespace MinoVel.CalcController
{
    public class FunctionHelper : MarshalByRefObject
    {
        static public void ClearLoaded()
        {
            lock(LoadedAssembly)
                LoadedAssembly.Clear();
        }

        /// <summary>
        /// All FunctionHelper instances share this cache, so a key returns the first assembly
        /// loaded under it and later bytes for that key are ignored. Access locks on the dictionary
        /// itself.
        /// </summary>
        static private readonly Dictionary<string, Assembly> LoadedAssembly = new Dictionary<string, Assembly>();

        private Assembly _funcAssembly;

        public void LoadLibrary(byte[] bytes, string key)
        {
            lock (LoadedAssembly)
            {
                if (!LoadedAssembly.TryGetValue(key, out _funcAssembly))
                {
                    _funcAssembly = Assembly.Load(bytes);
                    LoadedAssembly.Add(key, _funcAssembly);
                }
            }
        }

        /// <summary>
        /// LoadLibrary must run first; abstract public types that implement IFbFunction are
        /// included.
        /// </summary>
        public IEnumerable<Type> GetFunction()
        {
            return _funcAssembly.GetTypes().Where(t => t.IsPublic && typeof(IFbFunction).IsAssignableFrom(t)).ToArray();
        }
    }

    public class DefaultFilter : IFilter<PropertyValue>
    {
        public void DoUpdateLastValues(IEnumerable<FbLeg> values)
        {
        }

        public PropertyValue FilterValues(IEnumerable<PropertyValue> values)
        {
            // Returns the last value; SetValues calls this only with two or more values.
            return values == null ? null : values.Last();
        }
    }

    public static class Tools
    {
        public static bool HasFlag(Int32 source, int position)
        {
            // With position 3 the mask is 8, so source 10 (binary 1010) gives true.
            var value = (int)Math.Pow(2, position);
            return (source & value) == value;
        }

        public static Int32 SetFlag(Int32 value, bool flag, int index)
        {
            // With value 5 and index 1 the mask is 2: setting gives 7, and clearing from 7 gives
            // 5.
            var bitArray = 1 << index;

            if (!flag)
            {
                // Сброс бита: маска через побитовое NOT,
                // а затем оператор AND.
                return value & ~bitArray;
            }

            return value | bitArray;
        }

        public static T CreateValue<T>(string value)
        {
            T result;
            TypeHelper.TryParseFromString(value, out result);
            return result;
        }

        public static string GetTypeName(EDataType type)
        {
            return TypeHelper.GetType(type).Name;
        }

        public static void ShowMessage(String message, params object[] pars)
        {
        }

        public static ExportRange ExportExcelSheet(byte[] bytes, int sheet = 1)
        {
            ExportRange range;
            // Returns null when the sheet cannot be exported.
            return ExportTools.TryExportExcelSheet(bytes, sheet, out range) ? range : null;
        }

        public static string SerializeToJson(object obj)
        {
            return JsonHelper.SerializeObjectDefault(obj);
        }

        /// <summary>
        /// The definition argument only gives the target shape, as with anonymous types.
        /// </summary>
        public static T DeserializeFromJson<T>(string json, T definition)
        {
            return JsonHelper.DeserializeAnonymousType(json, definition);
        }
        public static T DeserializeFromJson<T>(string json)
        {
            return JsonHelper.DeserializeOrDefault<T>(json);
        }

        public static DynamicData DeserializeFromJsonToDynamic(string json)
        {
            return DeserializeFromJson<DynamicData>(json);//по умолчанию
        }
    }
}
