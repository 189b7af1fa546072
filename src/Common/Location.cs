/*
 * Wraps an optional Android location so coordinates can be read, set, serialized through Json.NET
 * and compared. While no Android location is held, the getters return the geo default coordinates
 * and IsValid is false. Implicit conversions to and from map LatLng and Android Location let
 * callers pass any of the three forms. Equality and hashing depend on validity first and on the
 * coordinates only when valid.
 */
using Android.Locations;
using Newtonsoft.Json;
using CalveVia.Client.Geo;

namespace CalveVia.Client.Common
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Location : ILocationPosition
    {
        /// <summary>
        /// May stay null. It is created by the first valid coordinate setter, or assigned the exact
        /// instance passed to the Android-location constructor.
        /// </summary>
        private  Android.Locations.Location _location;
        [JsonProperty]
        public double Latitude
        {
            get => _location == null ? CalveVia.Client.Geo.Utilities.LATITUDE_DEFAULT : _location.Latitude;
            set
            {
                // The first set creates the backing location only if the value passes validation,
                // and an invalid first value is dropped silently. Once the location exists, later
                // values are stored without any check.
                if (_location == null)
                {
                    if (!CalveVia.Client.Geo.Utilities.IsLocationLatitudeValid(value))
                        return;

                    _location = new Android.Locations.Location(Android.Locations.LocationManager.GpsProvider);
                    // The other coordinate starts at its default so the new location always holds
                    // both values.
                    _location.Longitude = CalveVia.Client.Geo.Utilities.LONGITUDE_DEFAULT;
                }
                _location.Latitude = value;
            }
        }

        [JsonProperty]
        public double Longitude
        {
            get => _location == null ? CalveVia.Client.Geo.Utilities.LONGITUDE_DEFAULT : _location.Longitude;
            set
            {
                if (_location == null)
                {
                    if (!CalveVia.Client.Geo.Utilities.IsLocationLongitudeValid(value))
                        return;

                    _location = new Android.Locations.Location(Android.Locations.LocationManager.GpsProvider);
                    _location.Latitude = CalveVia.Client.Geo.Utilities.LATITUDE_DEFAULT;
                }
                _location.Longitude = value;
            }
        }

        public bool IsValid => _location == null ? false : CalveVia.Client.Geo.Utilities.IsLocationValid(Latitude, Longitude);

        public Location()
        {
        }

        public Location(ILocationPosition source)
            : this()
        {
            if (source != null)
            {
                // Longitude is set before Latitude. If the source longitude is invalid and nothing
                // is backed yet, it is dropped, and the Latitude setter then creates the location
                // with the default longitude.
                Longitude = source.Longitude;
                Latitude = source.Latitude;
            }
        }

        public Location(Location source)
            : this((ILocationPosition)source)
        {
        }


        public Location(double latitude, double longitude)
            : this()
        {
            // Both values are validated together, so an invalid pair leaves this object empty and
            // invalid.
            if (CalveVia.Client.Geo.Utilities.IsLocationValid(latitude, longitude))
            {
                Latitude = latitude;
                Longitude = longitude;
            }
        }

        public Location(Android.Locations.Location source)
            : this()
        {
            _location = source;
        }

        public Location(Android.Gms.Maps.Model.LatLng source)
            : this()
        {
            if (source != null)
            {
                Latitude = source.Latitude;
                Longitude = source.Longitude;
            }
        }

        public static implicit operator Android.Gms.Maps.Model.LatLng(Location source)
        {
            return source == null ? null : new Android.Gms.Maps.Model.LatLng(source.Latitude, source.Longitude);
        }

        public static implicit operator Location(Android.Gms.Maps.Model.LatLng source)
        {
            return source == null ? null : new Location(source);
        }

        public static implicit operator Android.Locations.Location(Location source)
        {
            // Returns the wrapped instance itself, so later changes through it also show here. An
            // empty Location converts to null.
            return source == null ? null : source._location;
        }

        public static implicit operator Location(Android.Locations.Location source)
        {
            return source == null ? null : new Location(source);
        }

        public override int GetHashCode()
        {
            // Every invalid location hashes to 0, which matches Equals treating all invalid
            // locations as equal.
            return IsValid ? $"{Latitude}/{Longitude}".GetHashCode() : 0;
        }

        public override bool Equals(object obj)
        {
            if (obj is ILocationPosition location)
                return equals(location.Latitude, location.Longitude, location.IsValid);
            else if (obj is Android.Locations.Location androidLocation)
                return equals(androidLocation.Latitude, androidLocation.Longitude);
            // Any other object, including null, is equal only when this location is invalid.
            return !IsValid;
        }

        private bool equals(double latitude, double longitude)
        {
            return equals(latitude, longitude, CalveVia.Client.Geo.Utilities.IsLocationValid(latitude, longitude));
        }

        private bool equals(double latitude, double longitude, bool isValid)
        {
            bool isValidThis = IsValid;
            // Two invalid positions are equal whatever their coordinates. Two valid positions need
            // exact double equality on both coordinates.
            return isValidThis == isValid && (!isValidThis || Longitude == longitude && Latitude == latitude);
        }

        public float? BearingTo(Location other)
        {
            if ( !IsValid || other == null || !other.IsValid)
                return null;

            if (_location == null || other._location == null)
                return null;

            // Android's BearingTo gives the initial bearing in degrees east of true north. Null is
            // returned instead when either side is invalid.
            return _location.BearingTo(other._location);
        }
    }
}
