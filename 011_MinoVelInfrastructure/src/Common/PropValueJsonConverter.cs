/*
 * Converts PropertyValue to and from a flat JSON object through Newtonsoft.Json. WriteJson writes
 * a "$type" name, the creation and update times, quality and data type as integers, the property
 * and user ids, and the value as a string taken from its container. ReadJson reads those fields
 * back, rebuilds the container with ValueContainer.Parse using the stored data type, and hands
 * everything to PropertyValue.Create. CanConvert limits the converter to PropertyValue itself, and
 * DynamicData.GetCollection registers it next to ValueJsonConverter when it turns a JArray into a
 * list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using MinoVel.Infrastructure.Value;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Common
{
    /// <summary>
    /// Класс конвертации в/из JSON значений свойств.
    /// </summary>
    public class PropValueJsonConverter : JsonConverter
    {
        /// <summary>
        /// Any value that is not a PropertyValue, including null, is written as a JSON null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            PropertyValue propValue = value as PropertyValue;

            if (propValue == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            // ReadJson never reads "$type" back; it relies on the requested objectType instead.
            writer.WriteValue(TypeHelper.GetTypeFullName(propValue.GetType()));

            writer.WritePropertyName("CreationTime");
            writer.WriteValue(propValue.CreationTime);

            writer.WritePropertyName("UpdateTime");
            writer.WriteValue(propValue.UpdateTime);

            writer.WritePropertyName("Quality");
            writer.WriteValue((int)propValue.Quality);

            writer.WritePropertyName("PropertyId");
            writer.WriteValue(propValue.PropertyId);

            // UserId is left out when it is null, so on reading the missing key leaves userId
            // null.
            if (propValue.UserId != null)
            {
                writer.WritePropertyName("UserId");
                writer.WriteValue(propValue.UserId);
            }

            writer.WritePropertyName("DataType");
            writer.WriteValue((int)propValue.DataType);

            writer.WritePropertyName("Value");
            // This string can only be interpreted with the DataType written above, which ReadJson
            // passes to ValueContainer.Parse.
            writer.WriteValue(propValue.ValueContainer.GetString());

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // A null or empty token gives null before any object is loaded.
            if (reader.TokenType == JsonToken.Null || reader.TokenType == JsonToken.None)
            {
                return null;
            }

            try
            {
                // The whole object is loaded before the type check, so the reader moves past it
                // even when the target type is not PropertyValue.
                var jo = JObject.Load(reader);

                if (objectType != typeof(PropertyValue))
                {
                    // Any other target type gets a new instance from its parameterless
                    // constructor, and the JSON content is ignored.
                    return Activator.CreateInstance(objectType);
                }

                JToken jt;
                var dataType = 0;

                // With no DataType key, 0 is cast to EDataType.
                if (jo.TryGetValue("DataType", out jt))
                {
                    dataType = jt.Value<int>();
                }

                string valueString = null;
                
                if (jo.TryGetValue("Value", out jt))
                {
                    valueString = jt.Value<string>();
                }

                //Парсим контейнер
                var valueContainer = ValueContainer.Parse(valueString, (EDataType)dataType, false);

                // A missing time stays DateTime.MinValue; Create substitutes UtcNow only for null,
                // not for this value.
                DateTime creationTime = DateTime.MinValue;
                if (jo.TryGetValue("CreationTime", out jt))
                {
                    creationTime = jt.Value<DateTime>();
                }

                DateTime updateTime = DateTime.MinValue;
                if (jo.TryGetValue("UpdateTime", out jt))
                {
                    updateTime = jt.Value<DateTime>();
                }

                // A missing Quality reads as BAD, not Create's default of GOOD.
                Quality quality = Quality.BAD;
                if (jo.TryGetValue("Quality", out jt))
                {
                    quality = (Quality) jt.Value<int>();
                }

                Guid propertyId = Guid.Empty;
                if (jo.TryGetValue("PropertyId", out jt))
                {
                    // Guid.Parse throws on a malformed id, and the catch below turns that into a
                    // null result.
                    propertyId = Guid.Parse(jt.Value<string>());
                }

                Guid? userId = null;
                if (jo.TryGetValue("UserId", out jt))
                {
                    userId = Guid.Parse(jt.Value<string>());
                }

                return PropertyValue.Create(propertyId, valueContainer, creationTime, quality, updateTime, userId);
            }
            catch
            {
                // Every failure, including a malformed id, a failing Parse or a container the
                // PropertyValue constructor rejects, yields null rather than an exception.
                return null;
            }
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Only the exact type matches, so derived or other types are not handled by this
        /// converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(PropertyValue);
        }
    }
}
