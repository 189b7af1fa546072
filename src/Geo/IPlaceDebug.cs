/*
 * Declares an internal factory that builds a Place from address parts, a name and description, a
 * property map and a location.
 */
using System.Collections.Generic;

using CalveVia.Client.Common;

namespace CalveVia.Client.Geo
{
    interface IPlaceDebug
    {
        Place Create(string country, string countryCode, string administrativeArea, string subAdministrativeArea, string locality, string subLocality, string thoroughfare, string subThoroughfare, string name, string description, IDictionary<string, object> propertiesMap, ILocationPosition location);
    }
}
