/*
 * Part of a singleton Google-based geo engine. It reverse-geocodes a position into suggested
 * points and loads place details by place id through the GoogleApi library. Both paths build a
 * request, attach the key through MapViewViewModel, pick a language with GetDetailsLanguageCode
 * and run the query. Each returned address is then handed to ProcessGoogleApiResponse, which fills
 * an AddressSerializable that is wrapped in AddressHelper. Failures come back as error results
 * with translated messages instead of exceptions, except that GetPlaceIdAsync throws when
 * cancellation is requested after its query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GoogleApi;
using GoogleApi.Entities.Common.Enums;
using GoogleApi.Entities.Common.Enums.Extensions;
using GoogleApi.Entities.Maps.Geocoding;
using GoogleApi.Entities.Maps.Geocoding.Common;
using GoogleApi.Entities.Maps.Geocoding.Location.Request;
using GoogleApi.Entities.Places.Details.Request;
using GoogleApi.Entities.Places.Details.Request.Enums;
using GoogleApi.Entities.Places.Details.Response;
using Java.Util;
using CalveVia.Client.Models.Order;
using CalveVia.Client.ViewModels.Geo;
using ua.com.calvevia.online;

namespace CalveVia.Client.Geo.GooglePlaces
{
    public partial class WebEngine : SingletonContainer<WebEngine>, IEngine
    {
        /// <summary>
        /// Returns null for a null response list. Results whose parsing returns false or leaves the
        /// address null are skipped, and the rest are appended in response order.
        /// </summary>
        private IList<Point> processGeocodeResultList(IEnumerable<Result> responseList, GoogleApi.Entities.Common.Enums.Language? language)
        {
            if (responseList == null)
                return null;

            IList<Point> result = null;

            //ищем НУЖНЫЙ адрес
            foreach (var addressResult in responseList)
            {
                AddressSerializable addressSerializable = null;
                //разбираем ответ по составляющим
                if (ProcessGoogleApiResponse("",
                    addressResult.FormattedAddress,
                    addressResult.AddressComponents,
                    addressResult.Types== null? (int[])null: addressResult.Types.Select(t => (int)t),
                    false,
                    addressResult.Geometry == null?null:addressResult.Geometry.Location,
                    ref addressSerializable,
                    language)
                    && addressSerializable != null)
                {
                    global::CalveVia.Client.Utilities.AddListItem(ref result, new Point
                    {
                        Place = Place.Create(new AddressHelper(addressSerializable))
                    }, false);
                }
            }
            return result;
        }

        public async Task<EngineSuggestionListAsyncResult> GetSuggestionListFromPositionAsync(global::CalveVia.Client.Common.ILocationPosition position, CancellationToken? token)
        {
            try
            {
                var request = new LocationGeocodeRequest();
                request.Location = new GoogleApi.Entities.Common.Location(position.Latitude, position.Longitude);
                // The NotImplementedException thrown when the key cannot be added is caught just
                // below. It becomes an "Unknown error" result carrying its message.
                if (!MapViewViewModel.AddRequestKey(request))
                    throw new NotImplementedException();

                //GetDetailsLanguageCode должно быть таким же, как и в других методах (название населенных пунктов на разных языках)
                GoogleApi.Entities.Common.Enums.Language? language = GetDetailsLanguageCode();
                if (language.HasValue)
                    request.Language = language.Value;

                // A null token becomes default(CancellationToken), which never cancels.
                var response = await GoogleApi.GoogleMaps.LocationGeocode.QueryAsync(request, token.GetValueOrDefault());
                if (response != null)
                {
                    // A non-OK status gives an error whose extra text records the status value for
                    // diagnosis.
                    if (response.Status == GoogleApi.Entities.Common.Enums.Status.Ok)
                    {
                        var r = AsyncResult.CreateSuccess<EngineSuggestionListAsyncResult>();
                        r.SuggestionList = processGeocodeResultList(response.Results, language);
                        return r;
                    }
                    else
                        return AsyncResult.CreateError<EngineSuggestionListAsyncResult>(null,
                            string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), response.ErrorMessage), $"GoogleMaps.Geocode.QueryAsync().Status={response.Status.ToString()}", false);
                }
            }
            catch (Exception ex)
            {
                // Every exception from the request, including cancellation, is returned as an
                // error result instead of propagating.
                return AsyncResult.CreateError<EngineSuggestionListAsyncResult>(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), ex.Message), null, false);
            }
            // Only reached when the query returned a null response.
            return AsyncResult.CreateError<EngineSuggestionListAsyncResult>(null, App.Current.TranslateEngine.GetString("Unknown error"), "empty response", false);
        }

        /// <summary>
        /// код языка для запросов Google API
        /// </summary>
        /// <returns></returns>
        public static Language? GetDetailsLanguageCode()
        {
            // The preferred language wins. It is compared with each Language enum code, ignoring
            // case under the current culture. Only when the preference is empty or matches no code
            // does the country decide: "UA" gives Ukrainian and "AZ" gives Azerbaijani. Any other
            // country, or none, gives null, and callers then send the request without a language.
            string countryCode = App.Current.Configuration.CountryCode;
            string langCode = App.Current.Preferences.LanguageCode;
            if (!string.IsNullOrEmpty(langCode))
                foreach (Language l in Enum.GetValues(typeof(Language)).Cast<Language>())
                    if (langCode.Equals(l.ToCode(), StringComparison.CurrentCultureIgnoreCase))
                        return l;
            if (!string.IsNullOrEmpty(countryCode))
            {
                if (countryCode == "UA")
                    return Language.Ukrainian;
                else if (countryCode == "AZ")
                    return Language.Azerbaijani;
            }
            return null;
        }

        /// <summary>
        /// Creates the address only when the ref argument is null. The locale is built from the
        /// language code, or the default locale when no language is given, and the same instance is
        /// stored and returned.
        /// </summary>
        private static AddressSerializable insureAddress(ref AddressSerializable address, Language? language)
        {
            if (address == null)
                address = new AddressSerializable(language.HasValue ? new Locale(language.Value.ToCode()) : Locale.Default);
            return address;
        }

        /// <summary>
        /// Expects placeNameUpperCase to be upper case already, since the component's long name is
        /// upper-cased before the containment test. The map is created on the first match. A second
        /// match under the same key throws, because SortedDictionary.Add rejects duplicate keys.
        /// </summary>
        private static void processRegionName(ref SortedDictionary<int, string> regionMap, string placeNameUpperCase, int key, GoogleApi.Entities.Common.AddressComponent addressComponent)
        {
            if (placeNameUpperCase.Contains(addressComponent.LongName.ToUpper()))
            {
                if (regionMap == null)
                    regionMap = new SortedDictionary<int, string>();
                regionMap.Add(key, addressComponent.LongName);
            }
        }

        public async Task<NativePlaceDetailsResult> GetPlaceIdAsync(string placeId, CancellationToken? token)
        {
            // An empty id fails at once without sending any request.
            if (string.IsNullOrEmpty(placeId))
                return AsyncResult.CreateError<NativePlaceDetailsResult>(null, string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" is empty"), "id"));

            var placesDetailsRequest = new PlacesDetailsRequest
            {
                PlaceId = placeId,
                Fields = FieldTypes.formatted_address | FieldTypes.address_component | FieldTypes.geometry | FieldTypes.name | FieldTypes.type
            };
            Language? language = GetDetailsLanguageCode();
            if (language.HasValue)
                placesDetailsRequest.Language = language.Value;
            // The return value of AddRequestKey is ignored on this path, so the query is sent even
            // when the key was not added.
            MapViewViewModel.AddRequestKey(placesDetailsRequest);

            PlacesDetailsResponse response = null;
            try
            {
                response = await GoogleApi.GooglePlaces.Details.QueryAsync(placesDetailsRequest, token.GetValueOrDefault());
            }
            catch (Exception ex)
            {
                return AsyncResult.CreateError<NativePlaceDetailsResult>(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), ex.Message));
            }

            // Runs after the query, so a cancellation requested at this point throws
            // OperationCanceledException. Exceptions raised by the query itself were already
            // turned into error results above.
            token?.ThrowIfCancellationRequested();

            if (response == null)
                return AsyncResult.CreateError<NativePlaceDetailsResult>(null, App.Current.TranslateEngine.GetString("Unknown error"), "empty response");
            else if (response.Status != GoogleApi.Entities.Common.Enums.Status.Ok)
                return AsyncResult.CreateError<NativePlaceDetailsResult>(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), response.ErrorMessage), string.Format("GooglePlaces.Details.QueryAsync().Status={0}", response.Status.ToString()));

            DetailsResult detailsResult = response.Result;
            if (detailsResult == null)
                return AsyncResult.CreateError<NativePlaceDetailsResult>(null, App.Current.TranslateEngine.GetString("Unknown error"), "empty object");

            AddressSerializable addressSerializable = null;
            // Details pass the place name and true for the flag. Both a false return and a null
            // address produce the "empty parsing object" error.
            if (!ProcessGoogleApiResponse(detailsResult.Name,
                detailsResult.FormattedAddress,
                detailsResult.AddressComponents,
                detailsResult.Types == null ? (int[])null : detailsResult.Types.Select(t => (int)t),
                true,
                detailsResult.Geometry == null ? null : detailsResult.Geometry.Location,
                ref addressSerializable,
                language)
                || addressSerializable == null)
                return AsyncResult.CreateError<NativePlaceDetailsResult>(null, App.Current.TranslateEngine.GetString("Unknown error"), "empty parsing object");

            var result = AsyncResult.CreateSuccess<NativePlaceDetailsResult>();
            result.NativePlace = new AddressHelper(addressSerializable);

            return result;
        }
    }
}
