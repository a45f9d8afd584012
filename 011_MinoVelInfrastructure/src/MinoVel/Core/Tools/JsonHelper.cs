using System;
using Newtonsoft.Json;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Tools
{
    /// <summary>
    /// Every typed method here uses TypeNameHandling.All with the same two converters, so text from
    /// SerializeObject reads back with its concrete types.
    /// </summary>
    public static class JsonHelper
    {
        public static T DeserializeObject<T>(this string json)
        {
            // Null or empty input gives default(T) without parsing, so TryDeserializeObject<T>
            // returns true for it.
            if (string.IsNullOrEmpty(json))
                return default(T);

            return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.All,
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
                Converters = new JsonConverter[] { new PropValueJsonConverter(), new ValueJsonConverter() },
            });
        }        

        public static bool TryDeserializeObject(string json, Type destType, out object result)
        {
            try
            {
                // Unlike the generic overload, this has no null or empty check before parsing.
                result = JsonConvert.DeserializeObject(json, destType, new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.All,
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
                result = DeserializeObject<T>(json);
                return true;
            }
            catch (Exception)
            {
                result = default(T);
                return false;
            }
        }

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
            // The output has no $type fields, so reading it back does not restore the concrete
            // runtime types.
            return JsonConvert.SerializeObject(obj);
        }

        public static T DeserializeAnonymousType<T>(string json, T definition)
        {
            // The definition is used only for its type; its values are not read.
            return JsonConvert.DeserializeAnonymousType(json, definition);
        }

        public static string SerializeObject(object obj)
        {
            // Indented output with $type on every object, for reading back through
            // DeserializeObject.
            return JsonConvert.SerializeObject(obj, Formatting.Indented, new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.All,
                Converters = new JsonConverter[] { new PropValueJsonConverter(), new ValueJsonConverter() },
            });
        }
    }
}
