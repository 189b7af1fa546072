/*
 * Reads any Place-typed JSON value from an object or null token, rejecting other tokens, and
 * leaves writing to the serializer.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalveVia.Online.Geo
{
    public class PlaceJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(Place).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    // Builds the concrete ua.com.calvevia.online.Geo.Place whatever objectType was
                    // requested, through ToObject rather than the serializer passed in.
                    return JObject.Load(reader).ToObject<ua.com.calvevia.online.Geo.Place>();
                case JsonToken.Null:
                    return null;
                default:
                    throw new JsonReaderException("expected null or object token but received " + reader.TokenType);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
