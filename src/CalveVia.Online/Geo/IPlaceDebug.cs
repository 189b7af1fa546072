/*
 * An internal contract for building a Place directly from separate address components, a property
 * map and a map position.
 */
using System.Collections.Generic;

using Xamarin.Forms.Maps;

namespace CalveVia.Online.Geo
{
    internal interface IPlaceDebug
    {
        Place Create(string country, string countryCode, string administrativeArea, string subAdministrativeArea, string locality, string subLocality, string thoroughfare, string subThoroughfare, string name, string description, IDictionary<string, object> propertiesMap, Position location);
    }
}
