using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Forms.Json
{
    /// <summary>
    /// Reads a JSON null or empty string into the value type T as default(T), where Json.NET
    /// would fail. Any other value is converted to T as usual.
    /// </summary>
    public class NotNullableConverter<T> : JsonConverter where T : struct
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null || Equals(reader.Value, string.Empty))
                return default(T);

            return Convert.ChangeType(reader.Value, typeof(T), CultureInfo.InvariantCulture);
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
