/*
 * Adds a string Id, serialized to JSON by opt-in, to a locale-aware base address, and supplies a
 * helper that writes that Id into the JSON built by the base serializer when a place is created.
 * All constructors end at the locale constructor, which uses Locale.Default when no locale is
 * given. Constructors that take a source copy its fields through Set, and the copy constructor
 * also carries over the Id.
 */
using Java.Util;
using Android.OS;
using Android.Locations;
using Xamarin.Forms.Maps;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CalveVia.Online;

namespace CalveVia.Online.Geo.CalveVia
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Address: ua.com.calvevia.online.Geo.AddressSerializable
    {
        public Address()
            : this((Locale)null)
        {
        }

        [JsonConstructor]
        public Address(Locale locale)
            : base(locale == null ? Locale.Default : locale)
        {
        }

        /// <summary>
        /// The cast selects the constructor that takes an Android address, which copies the base
        /// fields; the Id is copied here, and a null source gives a default-locale address with a
        /// null Id.
        /// </summary>
        public Address(Address source)
            : this((Android.Locations.Address)source)
        {
            Id = source?.Id;
        }

        public Address(Android.Locations.Address source)
            : this(source == null ? Locale.Default : source.Locale)
        {
            if (source != null)
                Set(source);
        }

        public void Set(Address source)
        {
            base.Set(source);

            Id = source?.Id;
        }

        [JsonProperty]
        public string Id { get; set; }
    }

    public class AddressHelper : ua.com.calvevia.online.Geo.AddressHelper<Address>
    {
        public const string TypeStringName = "CalveVia.Address";

        public AddressHelper()
            : this(null)
        {
        }

        public AddressHelper(Address place) 
            : base(place)
        {
        }

        public AddressHelper(Android.Locations.Address place)
            : this(place == null ? null : new Address(place))
        {
        }

        protected override string TypeString { get { return TypeStringName; } set { } }

        public override bool Serialize(ref object serializeObject, bool isCreate, Place parentPlace, out bool result)
        {
            bool res = base.Serialize(ref serializeObject, isCreate, parentPlace, out result);

            // The id is added only when creating and only when Id is non-empty; otherwise the base
            // result is returned unchanged.
            if (place != null && !string.IsNullOrEmpty(place.Id) && isCreate)
            {
                JObject jObject = serializeObject as JObject;
                bool isFirst = jObject == null;

                if (!isFirst || serializeObject == null)
                {
                    // jObject is passed by ref, and when serializeObject was not a JObject, the
                    // value left in jObject is stored back into serializeObject below.
                    global::CalveVia.Online.Json.Utilities.FillObject(ref jObject, "id", place.Id);

                    result = res = true;
                }

                if (isFirst)
                    serializeObject = jObject;
            }

            return res;
        }
    }
}
