/*
 * Deserializes native places polymorphically: the "type" property of each JSON object picks a
 * class from a static name-to-type registry, which must be filled through Register before reading.
 * Writing is left to the serializer.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalveVia.Client.Geo
{
    public class NativePlaceJsonConverter : JsonConverter
    {
        private static IDictionary<string, Type> registeredTypes;

        /// <summary>
        /// Types not implementing INativePlace are silently ignored; registering a name again
        /// replaces the earlier type.
        /// </summary>
        public static void Register(string typeName, Type type)
        {
            if (!typeof(INativePlace).IsAssignableFrom(type)) return;

            if (registeredTypes == null) registeredTypes = new Dictionary<string, Type>();

            registeredTypes[typeName] = type;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(INativePlace).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    return ReadJson(JObject.Load(reader));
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

        private static INativePlace ReadJson(JObject value)
        {
            // The property name matches case-insensitively, but the type name itself is looked up
            // with the dictionary's default, case-sensitive comparison.
            if (!value.TryGetValue("type", StringComparison.OrdinalIgnoreCase, out var typeNameValue))
                throw new JsonReaderException("json must contain a \"type\" property");

            var typeName = typeNameValue.Value<string>();

            if (string.IsNullOrEmpty(typeName)) throw new JsonReaderException("empty type");

            Type type = null;

            // No registry yet, an unregistered name or a null entry all end in
            // NotSupportedException, unlike the JsonReaderException for a missing or empty name.
            if (registeredTypes == null || !registeredTypes.TryGetValue(typeName, out type) || type == null)
                throw new NotSupportedException("unknown type");

            return value.ToObject(type) as INativePlace;
        }
    }
}
