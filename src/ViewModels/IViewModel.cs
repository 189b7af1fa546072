/*
 * Wraps a TModel and answers whether it is for a given model.
 */
namespace CalveVia.Client.ViewModels
{
    public interface IViewModel<TModel>
    {
        TModel Model { get; set; }
        
        bool IsFor(TModel model);
    }
}
