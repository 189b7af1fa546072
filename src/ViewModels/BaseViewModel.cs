/*
 * Reactive view-model root whose JSON serialization includes only explicitly opted-in members.
 */
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.ViewModels
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class BaseViewModel : ReactiveObject
    {
    }
}
