using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Forms.Json
{
    /// <summary>
    /// Reads DateTime and DateTime? from strings in any of Formats, tried in order with the
    /// invariant culture. The result is in UTC; a time written without a zone is taken as UTC. A
    /// null or empty string gives null, or default(DateTime) when the target is not nullable.
    /// </summary>
    public class CustomUniversalDateTimeConverter : JsonConverter
    {
        public List<string> Formats { get; set; }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Date)
                return reader.Value;

            if (reader.TokenType == JsonToken.Null || Equals(reader.Value, string.Empty))
                return objectType == typeof(DateTime) ? (object)default(DateTime) : null;

            return DateTime.ParseExact((string)reader.Value, Formats.ToArray(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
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
