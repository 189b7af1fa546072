/*
 * Supplies the app's configuration, mostly by reading Android resources through the given context
 * on each access. The order API client, the default map location and the popular-places request
 * are created on first use and kept in fields. Callers share the popular-places task until it
 * fails or the cache is cleared.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using CalveVia.Client.Common;
using CalveVia.Client.OrderApi;

namespace CalveVia.Client
{
    public class AppConfiguration : IConfiguration
    {
        private readonly Context context;
        private IOrderApi orderApi;
        private ILocationPosition defaultLocation;
        private Task<ClientPlaceListResult> popularPlacesTask;

        public AppConfiguration(Context context)
        {
            this.context = context;
        }

        public string DefaultLanguage => context.Resources.GetString(Resource.String.language_default);

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public IOrderApi OrderApi => orderApi ?? (orderApi = new OrderApi.CalveVia.OrderApiImplementation());

        public string Geo_Google_ApiKey => context.Resources.GetString(Resource.String.mapGpKey);

        public string Geo_Google_MapsWebApiKey => context.Resources.GetString(Resource.String.mapGpWebKey);

        public string CountryCode => context.Resources.GetString(Resource.String.taxiCountryCode);

        public string Currency => context.Resources.GetString(Resource.String.taxiCurrency);

        public ILocationPosition Map_DefaultLocation
        {
            get
            {
                if (defaultLocation == null)
                {
                    // Parsed with the invariant culture, so a value such as "12.5" reads the same
                    // under any device locale. A value that cannot be parsed leaves 0.
                    double.TryParse(context.Resources.GetString(Resource.String.taxiDefaultLat), NumberStyles.Any, CultureInfo.InvariantCulture, out var latitude);
                    double.TryParse(context.Resources.GetString(Resource.String.taxiDefaultLng), NumberStyles.Any, CultureInfo.InvariantCulture, out var longitude);
                    // Computed only once. If the pair from resources fails IsLocationValid, a
                    // fixed coordinate is used instead.
                    defaultLocation = Geo.Utilities.IsLocationValid(latitude, longitude) ? new Location(latitude, longitude) : new Location(50.449439, 30.525373);
                }
                return defaultLocation;
            }
        }

        public int TaxiServiceId => context.Resources.GetInteger(Resource.Integer.calveviaServiceId);

        public int Cost_DecimalPlaces
        {
            get
            {
                var value = context.Resources.GetInteger(Resource.Integer.costDecimalPlaces);
                // A negative resource value is clamped to 0.
                return value < 0 ? 0 : value;
            }
        }

        /// <summary>
        /// An increment that cannot be parsed, or is negative, falls back to 1.0; 0 is accepted.
        /// </summary>
        public double Cost_Increment => Utilities.TryParseDouble(context.Resources.GetString(Resource.String.taxiIncrement), out var value) && value >= 0.0d ? value : 1.0d;

        public Task<ClientPlaceListResult> Client_GetPopularPlaces(CancellationToken? token)
        {
            // The cached task is reused while it is running or after an OK result. It is replaced
            // only when it faulted or finished with a null or non-OK result. Later callers get the
            // shared task whatever token they pass, and the limit is always 10.
            if (popularPlacesTask == null || (popularPlacesTask.IsCompleted && (popularPlacesTask.IsFaulted || popularPlacesTask.Result == null || !popularPlacesTask.Result.IsOk)))
                popularPlacesTask = OrderApi.GetPopularPlaceList(10, token);
            return popularPlacesTask;
        }

        /// <summary>
        /// Drops the cache, so the next Client_GetPopularPlaces call asks the server again.
        /// </summary>
        public void Client_ClearPopularPlacesTask()
        {
            popularPlacesTask = null;
        }

        public IEnumerable<Models.Contact> ContactList { get; set; }
    }
}
