/*
 * Declares read-only app settings: default language, order API, two Google key strings, country,
 * currency, default map location and taxi service id. It also covers cost rounding as decimal
 * places plus increment. Popular places come from an asynchronous call paired with a clear method,
 * and the contact list is settable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using CalveVia.Client.Common;
using CalveVia.Client.OrderApi;

namespace CalveVia.Client
{
    public interface IConfiguration
    {
        string DefaultLanguage { get; }

        IOrderApi OrderApi { get; }

        string Geo_Google_ApiKey { get; }

        string Geo_Google_MapsWebApiKey { get; }

        string CountryCode { get; }

        string Currency { get; }

        ILocationPosition Map_DefaultLocation { get; }

        int TaxiServiceId { get; }

        int Cost_DecimalPlaces { get; }

        double Cost_Increment { get; }

        Task<ClientPlaceListResult> Client_GetPopularPlaces(CancellationToken? token);

        void Client_ClearPopularPlacesTask();

        IEnumerable<Models.Contact> ContactList { get; set; }
    }
}
