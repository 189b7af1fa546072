/*
 * Adapts an AddressSerializable to the native place interface with a try-pattern: each override
 * returns whether it could answer, which is false when no place is wrapped, and passes the answer
 * out. The street and house number come from Thoroughfare and SubThoroughfare, with the feature
 * name used when there is no street. No asynchronous location or details lookup is offered.
 */
using System.Threading;
using System.Threading.Tasks;
using CalveVia.Client.Common;
using Newtonsoft.Json.Linq;

namespace CalveVia.Client.Geo
{
    public interface IAddressHelper : INativePlace
    {
    }

    public abstract class IAddressHelper<T> : TemplatedNativePlace<T>, IAddressHelper where T : AddressSerializable
    {
        protected IAddressHelper(T place) : base(place) { }

        public override bool IsStreet(out bool result)
        {
            result = !string.IsNullOrEmpty(place?.Thoroughfare);
            return place != null;
        }

        public override bool IsBuilding(out bool result)
        {
            result = !string.IsNullOrEmpty(place?.SubThoroughfare);
            return place != null;
        }

        public override bool Location(out ILocationPosition result)
        {
            // A location is reported only when one is present and valid; otherwise the method
            // returns false with null.
            result = place?.Location != null && place.Location.IsValid ? place.Location : null;
            return result != null;
        }

        public override bool LocationTask(Place parentPlace, CancellationToken? token, out Task<AsyncResult> result)
        {
            // LocationTask and DetailsTask never offer a task: both return false with null.
            result = null;
            return false;
        }

        public override bool GetText(bool isPrimary, bool? isExplicit, Place parentPlace, out string result)
        {
            result = null;
            if (place == null)
                return false;
            // The feature name stands in when there is no street.
            var street = string.IsNullOrEmpty(place.Thoroughfare) ? place.FeatureName : place.Thoroughfare;
            // For primary text, isExplicit true gives the house number, false gives the street,
            // and null joins both; for example "Main Street" and "12" give AddressJoin("Main
            // Street", "12"). For secondary text, true gives the locality and anything else joins
            // locality, admin area and country.
            if (isPrimary)
                result = isExplicit == true ? place.SubThoroughfare : isExplicit == false ? street : Utilities.AddressJoin(street, place.SubThoroughfare);
            else
                result = isExplicit == true ? place.Locality : Utilities.AddressJoin(place.Locality, place.AdminArea, place.CountryName);
            return true;
        }

        public override bool HasDetails(out bool result)
        {
            result = false;
            return place != null;
        }

        public override bool DetailsTask(Place parentPlace, CancellationToken? token, out Task<AsyncResult> result)
        {
            result = null;
            return false;
        }

        public override bool Serialize(ref object serializeObject, bool isCreate, Place parentPlace, out bool result)
        {
            result = false;
            if (place == null)
                return false;
            // A serializeObject that is not a JObject becomes null here. FillObject takes it by
            // ref, and whatever it holds afterwards is handed back through serializeObject.
            var jObj = serializeObject as JObject;
            // The street falls back to the feature name, as it does in GetText.
            Json.Utilities.FillObject(ref jObj, "street", string.IsNullOrEmpty(place.Thoroughfare) ? place.FeatureName : place.Thoroughfare);
            Json.Utilities.FillObject(ref jObj, "house", place.SubThoroughfare);
            Json.Utilities.FillObject(ref jObj, "locality", place.Locality);
            serializeObject = jObj;
            return result = true;
        }
    }
}
