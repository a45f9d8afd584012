/*
 * Converts ValueContainer objects to and from JSON for Newtonsoft.Json, as an object that holds a
 * type name, the data type and the value in string form. Writing emits that shape; reading loads
 * the object, takes DataType and Value, and rebuilds the container through ValueContainer.Parse.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MinoVel.Infrastructure.Value;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.Infrastructure.Common
{
	/// <summary>
	/// Сериализация/Десериализация класса ValueContainer c помощью Newtonsoft.Json.JsonSerializer  
	/// </summary>
	public class ValueJsonConverter : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			// Any value that is not a ValueContainer, null included, is written as JSON null.
			var vc = value as ValueContainer;
			if (vc == null)
			{
				writer.WriteNull();
			}
			else
			{
				writer.WriteStartObject();
				writer.WritePropertyName("$type");
				writer.WriteValue(TypeHelper.GetTypeFullName(typeof(ValueContainer)));
				writer.WritePropertyName("DataType");
				writer.WriteValue(vc.DataType);
				writer.WritePropertyName("Value");
				// The value goes out only as its string form, so DataType is what lets the reader
				// parse it back.
				writer.WriteValue(vc.GetString());
				writer.WriteEndObject();
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			// A null or absent token reads back as null without loading anything.
			if (reader.TokenType == JsonToken.Null || reader.TokenType == JsonToken.None)
			{
				return null;
			}

			try
			{
				var jo = JObject.Load(reader);
				// When any type other than ValueContainer itself is requested (a subclass, which
				// CanConvert accepts), the object is consumed and a default instance of that type
				// is returned, and the JSON content is ignored.
				if (objectType != typeof(ValueContainer))
				{
					return Activator.CreateInstance(objectType);
				}

				// A missing DataType falls back to 0 and a missing Value to null before parsing;
				// the integer is cast straight to EDataType.
				var dataType = 0;
				JToken token;
				if (jo.TryGetValue("DataType", out token))
				{
					dataType = token.Value<int>();
				}
				string value = null;
				if (jo.TryGetValue("Value", out token))
				{
					value = token.Value<string>();
				}
				return ValueContainer.Parse(value, (EDataType) dataType, false);
			}
			catch
			{
				// Any failure while loading or parsing, such as a token that is not an object,
				// yields null instead of an exception.
				return null;
			}

		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override bool CanConvert(Type objectType)
		{
			if (objectType == null)
			{
				throw new ArgumentNullException("objectType");
			}

			// Accepts ValueContainer and any type derived from it.
			return objectType == typeof(ValueContainer) || objectType.IsSubclassOf(typeof(ValueContainer));
		}
	}
}
