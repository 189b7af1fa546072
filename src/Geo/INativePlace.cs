/*
 * Declares place operations in a try-style shape: each returns a bool and passes its value through
 * an out or ref parameter. The members cover validity, street or building kind, location, text,
 * details and serialization. Location and details also come as tasks that take the parent Place
 * and an optional cancellation token.
 */
using CalveVia.Client.Common;

namespace CalveVia.Client.Geo
{
    public interface INativePlace
    {
        bool IsValid(out bool result);

        bool IsStreet(out bool result);

        bool IsBuilding(out bool result);

        bool Location(out ILocationPosition result);
        
        bool LocationTask(Place parentPlace, System.Threading.CancellationToken? token, out System.Threading.Tasks.Task<AsyncResult> result);

        bool GetText(bool isPrimary, bool? isExplicit, Place parentPlace, out string result);

        bool HasDetails(out bool result);

        bool DetailsTask(Place parentPlace, System.Threading.CancellationToken? token, out System.Threading.Tasks.Task<AsyncResult> result);
        
        bool Serialize(ref object serializeObject, bool isCreate, Place parentPlace, out bool result);
    }
}
