/*
 * Autocomplete for the Google Places web engine through Google Maps address geocoding, plus the
 * mapping of a Google address result into the app's AddressSerializable. The query text is sent
 * after the parent point's primary text, together with the optional details language, and the
 * results go through processGeocodeResultList. Any failure becomes an error result instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GoogleApi.Entities.Common;
using GoogleApi.Entities.Common.Enums;
using GoogleApi.Entities.Maps.Geocoding.Address.Request;
using CalveVia.Client.Models.Order;
using CalveVia.Client.ViewModels.Geo;

namespace CalveVia.Client.Geo.GooglePlaces
{
    public partial class WebEngine
    {
        public async Task<EngineSuggestionListAsyncResult> GetAutocompleteSuggestionListAsync(string text, Point parentPoint, Common.ILocationPosition orderLocation, CancellationToken? token)
        {
            try
            {
                // With a parent point, its primary text comes first: if that text is "Main Street"
                // and the user typed "12", the query is "Main Street 12".
                var request = new AddressGeocodeRequest { Address = parentPoint == null ? text : parentPoint.GetPrimaryText() + " " + text };
                // If AddRequestKey refuses the request, the exception thrown here is caught below
                // and returned as an error result carrying its message.
                if (!MapViewViewModel.AddRequestKey(request))
                    throw new NotImplementedException();
                var language = GetDetailsLanguageCode();
                if (language.HasValue)
                    request.Language = language.Value;

                // A null token becomes CancellationToken.None.
                var response = await GoogleApi.GoogleMaps.AddressGeocode.QueryAsync(request, token.GetValueOrDefault());
                if (response != null && response.Status == Status.Ok)
                {
                    var result = AsyncResult.CreateSuccess<EngineSuggestionListAsyncResult>();
                    result.SuggestionList = processGeocodeResultList(response.Results, language);
                    return result;
                }
                // A null response or any status other than OK gives an error. Its text is the
                // translated format filled with the response's message, which is empty when the
                // response is null.
                return AsyncResult.CreateError<EngineSuggestionListAsyncResult>(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), response?.ErrorMessage));
            }
            catch (Exception ex)
            {
                return AsyncResult.CreateError<EngineSuggestionListAsyncResult>(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), ex.Message));
            }
        }

        private static bool ProcessGoogleApiResponse(string name, string formattedAddress, IEnumerable<AddressComponent> addressComponents, IEnumerable<int> types, bool isDetails, Location location, ref AddressSerializable address, Language? language)
        {
            // With neither components nor a formatted address there is nothing to map, so the
            // method returns false and the address is not touched.
            if (addressComponents == null && string.IsNullOrEmpty(formattedAddress))
                return false;
            insureAddress(ref address, language);
            // A component with several types sets every matching field, and a later component of
            // the same type overwrites an earlier one. A country fills both its long name and its
            // short code.
            foreach (var component in addressComponents ?? Enumerable.Empty<AddressComponent>())
                foreach (var type in component.Types)
                    switch (type)
                    {
                        case AddressComponentType.StreetNumber: address.SubThoroughfare = component.LongName; break;
                        case AddressComponentType.Route: address.Thoroughfare = component.LongName; break;
                        case AddressComponentType.Locality: address.Locality = component.LongName; break;
                        case AddressComponentType.Sublocality: address.SubLocality = component.LongName; break;
                        case AddressComponentType.AdministrativeAreaLevel1: address.AdminArea = component.LongName; break;
                        case AddressComponentType.PostalCode: address.PostalCode = component.LongName; break;
                        case AddressComponentType.Country:
                            address.CountryName = component.LongName;
                            address.CountryCode = component.ShortName;
                            break;
                    }
            // The place name is used only for details responses and only when it is not empty;
            // otherwise the formatted address becomes the feature name.
            address.FeatureName = isDetails && !string.IsNullOrEmpty(name) ? name : formattedAddress;
            // AddressLines is replaced, not added to, and is left as it was when there is no
            // formatted address.
            if (!string.IsNullOrEmpty(formattedAddress))
                address.AddressLines = new List<string> { formattedAddress };
            if (location != null)
                address.Location = new Common.Location(location.Latitude, location.Longitude);
            return true;
        }
    }
}
