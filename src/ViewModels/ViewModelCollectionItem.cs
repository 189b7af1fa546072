/*
 * Base for items held in ViewModelCollection: it carries the model item it wraps and raises a
 * change notification when that item is replaced.
 */
using ReactiveUI;

namespace CalveVia.Client.ViewModels
{
    /// <summary>
    /// Represents the view model for items of ViewModelCollection collections.
    /// </summary>
    public abstract class ViewModelCollectionItem<TModel> : BaseViewModel, IViewModel<TModel>
    {
        TModel _model;
        public virtual TModel Model { 
            get => _model; 
            set => this.RaiseAndSetIfChanged(ref _model, value); 
        }

        /// <summary>
        /// Compares by reference identity, not Equals.
        /// </summary>
        public virtual bool IsFor(TModel model) => ReferenceEquals(model, _model);

        public ViewModelCollectionItem(TModel model)
        {
            _model = model;
        }
    }
}
