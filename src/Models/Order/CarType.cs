/*
 * A car type model keyed by an optional enum, plus a JSON converter that chooses the concrete
 * CarType class from a "type" discriminator. A CarType serializes only Key, written as its enum
 * name, and "type", which comes from TypeString. The converter reads that name back and
 * deserializes into the class registered under it. The assembly attribute declares the name
 * "default" for the base class.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using ua.com.calvevia.online;

[assembly: CalveVia.Client.Models.Order.CarTypeJsonConvertable("default", typeof(CalveVia.Client.Models.Order.CarType))]

namespace CalveVia.Client.Models.Order
{
	[JsonObject(MemberSerialization.OptIn)]
	public class CarType
	{
		public enum DefaultKey
		{
			Standard,
			Minivan,
			Universal,
			Minibus,
			Pickup,
			PassengerBus,
			CargoBus,
			Econom,
			Premium,
		}

		public static CarType GetDefault(DefaultKey key)
			=> new CarType() { Key = key };

		[JsonProperty, JsonConverter(typeof(StringEnumConverter))]
		public DefaultKey? Key { get; set; }

		private bool isStandard = false;
		public bool IsStandard
		{
			get
			{
				// True for the Standard key even when the flag is false, so setting the flag to
				// false cannot clear it for that key.
				return IsStandardDefault || isStandard;
			}
			set
			{
				isStandard = value;
			}
		}
		public bool IsStandardDefault
		{
			get
			{
				return Key == DefaultKey.Standard;
			}
		}

		public static string TypeStringName = "default";
		/// <summary>
		/// Virtual, so a subclass can write a different discriminator; the base class writes
		/// "default".
		/// </summary>
		protected virtual string TypeString
		{
			get
			{
				return TypeStringName;
			}
		}

		/// <summary>
		/// Written for the converter to dispatch on. Because the setter is empty, an incoming
		/// "type" value is discarded during deserialization.
		/// </summary>
		[JsonProperty(PropertyName = "type", Required = Required.AllowNull)]
		private string TypeJson { get { return TypeString; } set { } }

		public override string ToString()
		{
			// Without a key, this falls back to the base ToString, which is the type's full name.
			if(!Key.HasValue)
				return base.ToString();
			// Each key maps to a localized resource string through the platform context.
			switch (Key)
			{
				case DefaultKey.Minivan: return PlatformUtilities.Context.Resources.GetString(Resource.String.caroption_minivan);
				case DefaultKey.Universal: return PlatformUtilities.Context.Resources.GetString(Resource.String.caroption_universal);
				case DefaultKey.Minibus: return PlatformUtilities.Context.Resources.GetString(Resource.String.caroption_minibus);
				case DefaultKey.Pickup: return PlatformUtilities.Context.Resources.GetString(Resource.String.caroption_pickup);
				case DefaultKey.PassengerBus: return PlatformUtilities.Context.Resources.GetString(Resource.String.caroption_passengerbus);
				case DefaultKey.CargoBus: return PlatformUtilities.Context.Resources.GetString(Resource.String.caroption_cargobus);
				case DefaultKey.Econom: return PlatformUtilities.Context.Resources.GetString(Resource.String.caroption_econom);
				case DefaultKey.Standard: return PlatformUtilities.Context.Resources.GetString(Resource.String.caroption_standard);
				case DefaultKey.Premium: return PlatformUtilities.Context.Resources.GetString(Resource.String.caroption_premium);
				default: return "";
			}
		}

		public override int GetHashCode()
		{
			// All types without a key hash to int.MinValue. Keyed types hash by the enum name, so
			// equal keys give equal hashes.
			if(Key == null)
				return int.MinValue;
			return Enum.GetName(Key.GetType(), Key).GetHashCode();
		}
	}

	public class CarTypeJsonConverter : JsonConverter
	{
		/// <summary>
		/// Maps each discriminator name to a CarType type; the dictionary is created on the first
		/// registration.
		/// </summary>
		private static IDictionary<string, Type> registeredTypes;
		public static void Register(string typeName, Type type)
		{
			// Types that cannot be assigned to CarType are ignored without notice, and registering
			// a name again replaces its type.
			if(!typeof(CarType).IsAssignableFrom(type))
				return;
			if(registeredTypes == null)
				registeredTypes = new Dictionary<string, Type>();
			registeredTypes[typeName] = type;
		}

		public override bool CanConvert(Type objectType)
		{
			return typeof(CarType).IsAssignableFrom(objectType);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// A JSON null gives null, an object is dispatched on its "type", and any other token
			// throws.
			switch (reader.TokenType)
			{
				case JsonToken.Null:
					return null;

				case JsonToken.StartObject:
					return ReadJson(JObject.Load(reader));

				default:
					throw new JsonReaderException("expected null or object token but received " + reader.TokenType);
			}
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			serializer.Serialize(writer, value);
		}

		private static CarType ReadJson(JObject value)
		{
			// The discriminator key matches in any letter case, so "Type" also works.
			if(!value.TryGetValue("type", StringComparison.OrdinalIgnoreCase, out var typeToken))
				throw new JsonReaderException("json must contain a \"type\" property");

			var typeName = typeToken.Value<string>();
			if(string.IsNullOrEmpty(typeName))
				throw new JsonReaderException("empty type");

			Type type = null;
			// An unregistered name, or an empty registry, throws NotSupportedException rather than
			// a reader exception.
			if(registeredTypes == null || !registeredTypes.TryGetValue(typeName, out type) || type == null)
				throw new NotSupportedException("unknown type");

			// The whole object, discriminator included, is deserialized into the registered type.
			return value.ToObject(type) as CarType;
		}
	}

	public class CarTypeJsonConvertableAttribute : JsonConvertableAttribute
	{
		public CarTypeJsonConvertableAttribute(string typeNameString, Type implementor) : base(typeNameString, implementor) { }
	}
}
