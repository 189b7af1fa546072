/*
 * Extends the platform Address so its values can be written and read with Json.NET. Each field is
 * exposed as an opt-in JSON property that passes through to base storage. The two Set overloads
 * copy every field from a platform Address or an IAddress, or clear them all on null. The Location
 * setter keeps the base latitude and longitude in step, and the cached address-line list is
 * rebuilt from base storage after each line write.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Locations;
using Java.Util;
using CalveVia.Client.Common;
using Newtonsoft.Json;
using Location = CalveVia.Client.Common.Location;
using Math = System.Math;

namespace CalveVia.Client.Geo
{
    /// <summary>
    /// Only members marked JsonProperty are read or written, so inherited Address members stay out
    /// of the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AddressSerializable : Address, IAddress
    {
        private Location location;
        private IList<string> addressLines;

        public AddressSerializable() : this((Locale)null) { }
        [JsonConstructor]
        public AddressSerializable(Locale locale) : base(locale ?? Locale.Default) { }
        public AddressSerializable(AddressSerializable source) : this((Address) source) { }
        /// <summary>
        /// Keeps the source's locale; the IAddress overload has none to copy and uses the default.
        /// </summary>
        public AddressSerializable(Address source) : this(source?.Locale ?? Locale.Default) { if (source != null) { Set(source); } }
        public AddressSerializable(IAddress source) : this() { if (source != null) { Set(source); } }

        /// <summary>
        /// Assigning through the properties rather than the base keeps the Location and
        /// AddressLines caches current; on null, the setters also clear the coordinates and every
        /// line.
        /// </summary>
        public void Set(Address source)
        {
            if (source == null)
            {
                CountryCode = null;
                CountryName = null;
                AdminArea = null;
                SubAdminArea = null;
                Locality = null;
                SubLocality = null;
                Premises = null;
                PostalCode = null;
                Thoroughfare = null;
                SubThoroughfare = null;
                FeatureName = null;
                Location = null;
                AddressLines = null;
                return;
            }
            CountryCode = source.CountryCode;
            CountryName = source.CountryName;
            AdminArea = source.AdminArea;
            SubAdminArea = source.SubAdminArea;
            Locality = source.Locality;
            SubLocality = source.SubLocality;
            Premises = source.Premises;
            PostalCode = source.PostalCode;
            Thoroughfare = source.Thoroughfare;
            SubThoroughfare = source.SubThoroughfare;
            FeatureName = source.FeatureName;
            // A Location is built only when the source has both coordinates; otherwise it is null
            // and the setter clears both.
            Location = GetLocation(source);
            // Goes through the AddressLines setter, which also removes any surplus lines this
            // object held.
            AddressLines = GetAddressLines(source);
        }

        public void Set(IAddress source)
        {
            if (source == null)
            {
                CountryCode = null;
                CountryName = null;
                AdminArea = null;
                SubAdminArea = null;
                Locality = null;
                SubLocality = null;
                Premises = null;
                PostalCode = null;
                Thoroughfare = null;
                SubThoroughfare = null;
                FeatureName = null;
                Location = null;
                AddressLines = null;
                return;
            }
            CountryCode = source.CountryCode;
            CountryName = source.CountryName;
            AdminArea = source.AdminArea;
            SubAdminArea = source.SubAdminArea;
            Locality = source.Locality;
            SubLocality = source.SubLocality;
            Premises = source.Premises;
            PostalCode = source.PostalCode;
            Thoroughfare = source.Thoroughfare;
            SubThoroughfare = source.SubThoroughfare;
            FeatureName = source.FeatureName;
            Location = source.Location;
            AddressLines = GetAddressLines(source);
        }

        #region Properties

        /// <summary>
        /// These overrides only forward to the base, so that JsonProperty can be attached to each
        /// inherited field.
        /// </summary>
        [JsonProperty]
        public override string CountryCode { get => base.CountryCode; set => base.CountryCode = value; }
        [JsonProperty]
        public override string CountryName { get => base.CountryName; set => base.CountryName = value; }
        [JsonProperty]
        public override string AdminArea { get => base.AdminArea; set => base.AdminArea = value; }
        [JsonProperty]
        public override string SubAdminArea { get => base.SubAdminArea; set => base.SubAdminArea = value; }
        [JsonProperty]
        public override string Locality { get => base.Locality; set => base.Locality = value; }
        [JsonProperty]
        public override string SubLocality { get => base.SubLocality; set => base.SubLocality = value; }
        [JsonProperty]
        public override string Premises { get => base.Premises; set => base.Premises = value; }
        [JsonProperty]
        public override string PostalCode { get => base.PostalCode; set => base.PostalCode = value; }
        [JsonProperty]
        public override string Thoroughfare { get => base.Thoroughfare; set => base.Thoroughfare = value; }
        [JsonProperty]
        public override string SubThoroughfare { get => base.SubThoroughfare; set => base.SubThoroughfare = value; }
        [JsonProperty]
        public override string FeatureName { get => base.FeatureName; set => base.FeatureName = value; }
        [JsonProperty]
        public Location Location
        {
            get => location;
            // A location that reports itself valid sets both inherited coordinates, while null or
            // an invalid one clears both, so the base keeps no stale values.
            set
            {
                location = value;
                if (location != null && location.IsValid)
                {
                    Latitude = location.Latitude;
                    Longitude = location.Longitude;
                }
                else
                {
                    ClearLatitude();
                    ClearLongitude();
                }
            }
        }

        /// <summary>
        /// An address with only one of the two coordinates gives null.
        /// </summary>
        public static Location GetLocation(Address source)
            => (source?.HasLatitude ?? false) && (source?.HasLongitude ?? false)
                ? new Location(source.Latitude, source.Longitude)
                : null;
        public static Location GetLocation(IAddress source)
            => source?.Location != null
                ? new Location(source.Location.Latitude, source.Location.Longitude)
                : null;

        /// <summary>
        /// Hides the inherited Locale so it can be written as JSON; the setter does nothing because
        /// the locale is fixed when the object is constructed.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(LocaleJsonConverter))]
        protected new Locale Locale { get => base.Locale; set { } }
        [JsonProperty]
        public IList<string> AddressLines
        {
            get => addressLines;
            // Writes every index from the larger of the current and new highest index down to 0,
            // using null where the new list has no entry. Example: three stored lines (highest
            // index 2) and a one-line value give valueLinesCount 0 and max 2, so indices 2 and 1
            // get null and index 0 gets value[0]. A null value gives -1 and clears every line.
            set
            {
                var addressLinesCount = MaxAddressLineIndex;
                var valueLinesCount = (value?.Count()).GetValueOrDefault(0) - 1;
                var max = Math.Max(addressLinesCount, valueLinesCount);
                for (int i = max; i >= 0; i--)
                {
                    // Calls the base directly so the cache refresh runs once after the loop
                    // instead of once per index.
                    base.SetAddressLine(i, i > valueLinesCount ? null : value[i]);
                }
                updateAddressLines();
            }
        }
        /// <summary>
        /// The cast selects the Address overload, which reads the lines back from base storage
        /// instead of returning this cached list.
        /// </summary>
        private void updateAddressLines() => addressLines = GetAddressLines((Address)this);

        public override void SetAddressLine(int index, string line)
        {
            base.SetAddressLine(index, line);
            // Keeps AddressLines in step with a line written directly by index.
            updateAddressLines();
        }

        public static IList<string> GetAddressLines(Address source)
        {
            if (source == null) { return null; }
            IList<string> addressLines = null;
            // The platform reports -1 when there are no lines, so the loop never runs and null is
            // returned rather than an empty list.
            var maxIndex = source.MaxAddressLineIndex;
            for (int i = 0; i <= maxIndex; i++)
            {
                Client.Utilities.AddListItem(ref addressLines, source.GetAddressLine(i), false);
            }
            return addressLines;
        }

        public static IList<string> GetAddressLines(IAddress source)
        {
            if (source == null) { return null; }
            return source.AddressLines;
        }

        #endregion

        #region LocaleJsonConverter

        /// <summary>
        /// Converts a Locale to its language code and back, so a locale's country and variant are
        /// not written.
        /// </summary>
        class LocaleJsonConverter : JsonConverter
        {
            public override bool CanConvert(System.Type objectType) { return typeof(Locale).IsAssignableFrom(objectType); }

            public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
            {
                switch (reader.TokenType)
                {
                    case JsonToken.Null:
                        return null;
                    case JsonToken.String:
                        {
                            var value = (string)reader.Value;
                            // An empty string is read as no locale, the same as a JSON null.
                            if (!string.IsNullOrEmpty(value))
                            { return new Locale(value); }
                            return null;
                        }
                    default:
                        // Any other token, such as a number or an object, fails the read.
                        throw new JsonReaderException("expected null or object token but received " + reader.TokenType);
                }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var newValue = value as Locale;
                serializer.Serialize(writer, newValue?.Language);
            }
        }
        
        #endregion
    }
    
}
