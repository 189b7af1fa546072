/*
 * Payment method model and its JSON handling. Method compares and hashes by Mode alone and turns
 * Mode into a localized Android string. MethodCard pins Mode to Card, adds a number and a provider
 * type string, and compares cards by number, ignoring case. MethodJsonConverter reads an object by
 * checking its mode, then picks a concrete class from a static registry keyed by the type string.
 * When type is missing or empty, it falls back to a plain Method. The assembly attribute pairs
 * OrderPaymentModeCard with its type string, and Find returns null for any name not yet passed to
 * Register.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

[assembly: CalveVia.Client.Models.Payment.MethodJsonConvertable(CalveVia.Client.Payment.AssetPayments.OrderPaymentModeCard.TypeStringName, typeof(CalveVia.Client.Payment.AssetPayments.OrderPaymentModeCard))]

namespace CalveVia.Client.Models.Payment {
    [JsonObject(MemberSerialization.OptIn)]
    public class Method {
        [JsonProperty]
        public bool IsDefault { get; set; } = false;

        /// <summary>
        /// Deserialization fails when mode is absent; the enum is written as its name rather than
        /// its number.
        /// </summary>
        [JsonProperty(Required = Required.Always), JsonConverter(typeof(StringEnumConverter))]
        public virtual MethodEnum Mode { get; set; }

        /// <summary>
        /// The base class parses nothing and reports false.
        /// </summary>
        public virtual bool Parse(JToken jToken) => false;

        /// <summary>
        /// Writes the mode name under "mode"; ref lets FillObject create or replace the object. The
        /// base version always returns true.
        /// </summary>
        public virtual bool Serialize(ref JObject serializeObject) {
            Json.Utilities.FillObject(ref serializeObject, "mode", Enum.GetName(typeof(MethodEnum), Mode));

            return true;
        }

        /// <summary>
        /// Two methods are equal when their Mode values match; IsDefault is ignored.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is Method otherPaymentMethod) {
                return Mode == otherPaymentMethod.Mode;
            }

            return base.Equals(obj);
        }

        public override string ToString() => ToString(true);

        /// <summary>
        /// With true, Card and Bonus map to their own strings and every other mode maps to the cash
        /// string. It returns null while no Android context is available. With false, it calls the
        /// parameterless ToString, which a subclass may override.
        /// </summary>
        public string ToString(bool useOnlyStandard) {
            if (useOnlyStandard) {
                var context = ua.com.calvevia.online.PlatformUtilities.Context;

                if (context == null)
                    return null;

                switch(Mode) {
                    case MethodEnum.Card:
                        return context.GetString(Resource.String.OrderPaymentMethod_Card);

                    case MethodEnum.Bonus:
                        return context.GetString(Resource.String.OrderPaymentMethod_Bonus);

                    default:
                        return context.GetString(Resource.String.OrderPaymentMethod_Cash);
                }
            }

            return ToString();
        }

        /// <summary>
        /// Hashing by Mode keeps the hash in line with Equals.
        /// </summary>
        public override int GetHashCode() => (int)Mode;
    }

    [JsonObject(MemberSerialization.OptIn)]
    public abstract class MethodCard : Method {
        /// <summary>
        /// Provider name supplied by each subclass; it is written both as "type" and as "provider".
        /// </summary>
        protected abstract string TypeString { get; }

        /// <summary>
        /// The constructor forces Card so that a new instance never reports another mode.
        /// </summary>
        public MethodCard() => base.Mode = MethodEnum.Card;

        public override MethodEnum Mode {
            get => base.Mode;
            // The setter discards its value, so deserializing mode "Cash" into a card still leaves
            // Card.
            set => base.Mode = MethodEnum.Card;
        }

        [JsonProperty]
        public virtual string Number { get; set; } = null;

        /// <summary>
        /// Private property that puts TypeString into JSON as a required "type"; its empty setter
        /// makes incoming values have no effect.
        /// </summary>
        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        private string TypeJson { get => TypeString; set {} }

        /// <summary>
        /// Returns false when the base step fails or leaves no object. Otherwise it adds the
        /// provider, and adds the number only when it is non-empty.
        /// </summary>
        public override bool Serialize(ref JObject serializeObject) {
            if (!base.Serialize(ref serializeObject) || serializeObject == null) {
                return false;
            }

            Json.Utilities.FillObject(ref serializeObject, "provider", TypeString);

            var number = Number;

            if (!string.IsNullOrEmpty(number)) {
                Json.Utilities.FillObject(ref serializeObject, "number", number);
            }

            return true;
        }
        /// <summary>
        /// Cards compare by number, ignoring case, so "ab12" equals "AB12". Two cards whose numbers
        /// are both null or empty are also equal.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is MethodCard otherPaymentMethod) {
                var number = Number;

                if (!string.IsNullOrEmpty(number)) {
                    return number.Equals(otherPaymentMethod.Number, StringComparison.InvariantCultureIgnoreCase);
                }

                return string.IsNullOrEmpty(otherPaymentMethod.Number);
            }

            return base.Equals(obj);
        }

        /// <summary>
        /// Shows the card number when there is one, otherwise the localized mode name.
        /// </summary>
        public override string ToString() {
            var number = Number;

            if (!string.IsNullOrEmpty(number)) {
                return number;
            }

            return base.ToString();
        }

        /// <summary>
        /// Uses the same case-insensitive comparer as Equals; every card without a number shares
        /// the hash int.MinValue.
        /// </summary>
        public override int GetHashCode() {
            if (!string.IsNullOrEmpty(Number)) {
                return StringComparer.InvariantCultureIgnoreCase.GetHashCode(Number);
            }

            return int.MinValue;
        }
    }

    public class MethodJsonConverter : JsonConverter {
        /// <summary>
        /// Maps a type string to a Method subclass; the dictionary is created on the first Register
        /// call.
        /// </summary>
        private static IDictionary<string, Type> registeredTypes;

        /// <summary>
        /// Silently ignores types that do not derive from Method. Registering a name again replaces
        /// the earlier type.
        /// </summary>
        public static void Register(string typeName, Type type) {
            if (!typeof(Method).IsAssignableFrom(type))
                return;

            if (registeredTypes == null) {
                registeredTypes = new Dictionary<string, Type>();
            }

            registeredTypes[typeName] = type;
        }

        /// <summary>
        /// Returns null for an empty name, before any registration, or for an unregistered name.
        /// </summary>
        public static Type Find(string typeName) {
            if (string.IsNullOrEmpty(typeName))
                return null;

            if (registeredTypes == null)
                return null;

            if (!registeredTypes.TryGetValue(typeName, out var type))
                return null;

            return type;
        }
        public override bool CanConvert(Type objectType) => typeof(Method).IsAssignableFrom(objectType);

        /// <summary>
        /// An object token is parsed, a null token gives null, and any other token throws.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            switch(reader.TokenType) {
                case JsonToken.StartObject:
                    return ReadJson(JObject.Load(reader));

                case JsonToken.Null:
                    return null;
            }

            throw new JsonReaderException("expected null or object token but received " + reader.TokenType);
        }
        
        /// <summary>
        /// Builds a plain Method from the object, or returns null for a null object.
        /// </summary>
        private static Method parseDefault(JObject value, MethodEnum mode) {
            if (value == null)
                return null;

            return value.ToObject<Method>();
        }
        /// <summary>
        /// Keys are matched case-insensitively and the mode value is parsed ignoring case. For
        /// example, {"mode":"card"} without a type gives a plain Method with Mode Card.
        /// {"mode":"Card","type":"X"} with X unregistered throws NotSupportedException, and a
        /// missing or unparsable mode throws JsonReaderException.
        /// </summary>
        private static Method ReadJson(JObject value) {
            if (!value.TryGetValue("mode", StringComparison.OrdinalIgnoreCase, out var modeJToken)) {
                throw new JsonReaderException("json must contain a \"mode\" property");
            }

            if (!Enum.TryParse<MethodEnum>(modeJToken.Value<string>(), true, out var mode)) {
                throw new JsonReaderException("incorrect \"mode\" property");
            }

            if (!value.TryGetValue("type", StringComparison.OrdinalIgnoreCase, out var typeJToken)) {
                return parseDefault(value, mode);
            }

            var typeString = typeJToken.Value<string>();

            if (string.IsNullOrEmpty(typeString)) {
                return parseDefault(value, mode);
            }

            var type = Find(typeString);

            if (type == null) {
                throw new NotSupportedException("unknown type");
            }

            return value.ToObject(type) as Method;
        }

        /// <summary>
        /// Writing is handed back to the serializer unchanged.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => serializer.Serialize(writer, value);

    }

    /// <summary>
    /// Assembly-level attribute that passes a type string and its implementing class on to
    /// JsonConvertableAttribute.
    /// </summary>
    public class MethodJsonConvertableAttribute : JsonConvertableAttribute {
        public MethodJsonConvertableAttribute(string typeNameString, Type implementor) : base(typeNameString, implementor) { }
    }
}
