/*
 * An empty marker interface that only extends ReactiveUI's IReactiveObject.
 */
using ReactiveUI;

namespace CalveVia.Client.Common
{
    public interface IItemViewModel : IReactiveObject
    {
    }
}
