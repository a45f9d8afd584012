/*
 * Converts objects to and from JSON, writing and reading "$type" names so polymorphic values can
 * round-trip. Every deserializing method uses the shared TypeBinder, which rejects any named type
 * outside an allow-list before it is created. The Try and OrDefault variants wrap those methods
 * and turn any exception, including a binder rejection, into false or default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Tools
{
    public static class JsonHelper
    {
        /// <summary>
        /// One binder instance is shared by all deserializing calls; it holds no state, so the
        /// sharing has no effect between calls.
        /// </summary>
        private static readonly KnownTypesBinder TypeBinder = new KnownTypesBinder();

        private sealed class KnownTypesBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // The base binder resolves the name to a Type first, and the allow-list is then
                // checked on that Type.
                var type = base.BindToType(assemblyName, typeName);
                if (!IsKnownType(type))
                    throw new JsonSerializationException("Type not allowed: " + typeName);
                return type;
            }
        }

        /// <summary>
        /// Allows types whose namespace starts with the ordinal prefix "MinoVel", a fixed set of
        /// framework value types, object and string, and four open generic definitions. Those
        /// definitions are only reached through the closed-generic branch.
        /// </summary>
        private static bool IsKnownType(Type type)
        {
            // Arrays are judged by their element type, so Guid[] passes because Guid does.
            if (type.IsArray)
                return IsKnownType(type.GetElementType());
            // Closed generics pass only if the definition and every argument pass. List<Guid>
            // passes, but Dictionary<string, X> fails when X is outside the list.
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return IsKnownType(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsKnownType);
            // Types with no namespace get an empty string here, so they pass only through the
            // explicit type checks.
            var ns = type.Namespace ?? string.Empty;
            return ns.StartsWith("MinoVel", StringComparison.Ordinal)
                || type.IsPrimitive || type == typeof(object) || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid)
                || type == typeof(Nullable<>) || type == typeof(List<>) || type == typeof(Dictionary<,>) || type == typeof(HashSet<>);
        }
        public static T DeserializeObject<T>(this string json)
        {
            // Null or empty input returns default(T) without calling the serializer.
            if (string.IsNullOrEmpty(json))
                return default(T);

            return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.All,
                SerializationBinder = TypeBinder,
                Converters = new JsonConverter[] { new PropValueJsonConverter(), new ValueJsonConverter() },
            });
        }      

        public static object DeserializeObject(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            return JsonConvert.DeserializeObject(json, new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.All,
                SerializationBinder = TypeBinder,
                Converters = new JsonConverter[] { new PropValueJsonConverter(), new ValueJsonConverter() },
            });
        }        

        /// <summary>
        /// Unlike the other readers, this one passes null or empty input straight to the
        /// serializer. Any failure leaves result null and returns false.
        /// </summary>
        public static bool TryDeserializeObject(string json, Type destType, out object result)
        {
            try
            {
                result = JsonConvert.DeserializeObject(json, destType, new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.All,
                    SerializationBinder = TypeBinder,
                    Converters = new JsonConverter[] { new PropValueJsonConverter(), new ValueJsonConverter() },
                });
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        public static bool TryDeserializeObject<T>(string json, out T result)
        {
            try
            {
                // Empty input still returns true here, because DeserializeObject<T> returns
                // default for it.
                result = DeserializeObject<T>(json);
                return true;
            }
            catch (Exception)
            {
                result = default(T);
                return false;
            }
        }

        /// <summary>
        /// Missing input and any deserialization failure both come back as default(T), so a caller
        /// cannot tell them apart.
        /// </summary>
        public static T DeserializeOrDefault<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
                return default(T);

            try
            {
                return DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// JSON без сведений о типах, с настройками по умолчанию
        /// </summary>
        public static string SerializeObjectDefault(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Uses plain serializer settings, with no type names, binder or custom converters.
        /// </summary>
        public static T DeserializeAnonymousType<T>(string json, T definition)
        {
            return JsonConvert.DeserializeAnonymousType(json, definition);
        }

        /// <summary>
        /// The output is indented and embeds "$type" names, which the readers above check against
        /// the allow-list when they read it back.
        /// </summary>
        public static string SerializeObject(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented, new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.All,
                Converters = new JsonConverter[] { new PropValueJsonConverter(), new ValueJsonConverter() },
            });
        }
    }
}
