/*
 * Declares the platform contracts for a place and for a suggestion engine. Every INativePlace
 * member returns a bool and hands its value back through an out or ref parameter, and the
 * task-returning members take the parent place and an optional cancellation token. IEngine gives
 * two cancellable suggestion lookups, one from a map position and one from typed text relative to
 * a parent order point.
 */
using System.Threading;
using System.Threading.Tasks;

using Android.OS;
using Android.Locations;
using Android.Runtime;

using Java.Lang;
using Java.Util;

using Newtonsoft.Json;

using Xamarin.Forms.Maps;
using GmsLocation = Android.Gms.Location;
using Android.Content;

namespace CalveVia.Online.Geo
{
    public interface INativePlace
    {
        bool IsValid(out bool result);

        bool IsStreet(out bool result);

        bool IsBuilding(out bool result);

        bool Location(out Position? result);

        bool LocationTask(Place parentPlace, CancellationToken? token, out Task<AsyncResult> result);

        bool GetText(bool isPrimary, bool? isExplicit, Place parentPlace, out string result);

        bool HasDetails(out bool result);

        bool DetailsTask(Place parentPlace, CancellationToken? token, out Task<AsyncResult> result);

        /// <summary>
        /// AddressHelper.Serialize overrides this signature; the object is passed by ref so an
        /// implementation can replace it, for example with a newly filled JObject.
        /// </summary>
        bool Serialize(ref object serializeObject, bool isCreate, Place parentPlace, out bool result);
    }

    public interface IEngine
    {
        Task<EngineSuggestionListAsyncResult> GetSuggestionListFromPositionAsync(Position position, CancellationToken? token);

        Task<EngineSuggestionListAsyncResult> GetAutocompleteSuggestionListAsync(string text, OrderPoint parentPoint, CancellationToken? token);
    }
}
