/*
 * Declares an asynchronous suggestion engine with two calls. One returns suggestions for a
 * position. The other autocompletes text, given a parent point and an order location. Both take an
 * optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

using CalveVia.Client.Common;
using CalveVia.Client.Models.Order;
using CalveVia.Client.Geo;
using Android.Locations;
using Android.OS;
using Android.Provider;

namespace CalveVia.Client.Geo
{
    public interface IEngine
    {
        Task<EngineSuggestionListAsyncResult> GetSuggestionListFromPositionAsync(ILocationPosition position, CancellationToken? token);

        Task<EngineSuggestionListAsyncResult> GetAutocompleteSuggestionListAsync(string text, Point parentPoint, ILocationPosition orderLocation, CancellationToken? token);
    }
}
