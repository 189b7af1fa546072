using System.Collections.Generic;

namespace CalveVia.Client.Geo
{
    public interface IAddress
    {
        /// <summary>
        /// Every address part is set independently; this contract ties none of them to another.
        /// </summary>
        string CountryCode { get; set; }
        string CountryName { get; set; }
        string AdminArea { get; set; }
        string SubAdminArea { get; set; }
        string Locality { get; set; }
        string SubLocality { get; set; }
        string Premises { get; set; }
        string PostalCode { get; set; }
        string Thoroughfare { get; set; }

        string SubThoroughfare { get; set; }

        /// <summary>Get feature name (The name of the feature at the geocoded location).</summary>
        string FeatureName { get; set; }

        /// <summary>
        /// Qualified with global:: so the type name cannot be confused with this property, also
        /// named Location.
        /// </summary>
        global::CalveVia.Client.Common.Location Location { get; set; }

        /// <summary>Gets the formatted address lines for the Location (if available). If no values are present, GetAddressLines returns an empty IList.</summary>
        IList<string> AddressLines { get; set; }
    }
}
