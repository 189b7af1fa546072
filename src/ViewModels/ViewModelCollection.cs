/*
 * Mirrors a model collection into an ObservableCollection of item view models and, unless
 * read-only, writes edits of this list back into the model. Model changes arrive through
 * CollectionChanged when the model raises it; edits of this list pass through OnCollectionChanged.
 * _IgnoreChanges is set while one side is being updated, so the echo from the other side is
 * dropped and not applied twice.
 */
using CalveVia.Client.Common;
using CalveVia.Client.Models.Payment;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace CalveVia.Client.ViewModels
{
    /// <summary>
    /// Creates a ViewModelCollection&lt;<typeparamref name="TModelItem"/>, <typeparamref name="TViewModelItem"/>&gt; based on model collection <typeparamref name="TModelItem"/>.
    /// <remarks>
    /// The first parameter <typeparamref name="TModelItem"/> is the type of the model items, and the second <typeparamref name="TViewModelItem"/> the type of the view model items.
    /// </remarks>
    /// </summary>
    public partial class ViewModelCollection<TModelItem, TViewModelItem> : ObservableCollection<TViewModelItem> where TViewModelItem : class, IViewModel<TModelItem>
    {
        #region Members

        protected bool _IgnoreChanges; //To prevents loop or repeated changes generated between ViewModel and Model
        bool _IsReadOnly;
        ICollection<TModelItem> _model = null;

        #endregion Members

		#region Methods

		void setModel(ICollection<TModelItem> model, bool? isReadOnly)
		{
			_model = model;
			// The collection is read-only when asked, when there is no model, or when the model
			// says so; view-model edits are then never written back.
			_IsReadOnly = (isReadOnly == true) || ReferenceEquals(model, null) || model.IsReadOnly;

            if (_model is INotifyCollectionChanged modelCollection)
            {
                modelCollection.CollectionChanged += onModelChanged;
            }

            // Fills the list from scratch: the Reset clears it, then one Add of all model items at
            // index 0 creates a view model for each, in order.
            this.onModelChanged(_model, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

			if (_model != null)
				this.onModelChanged(_model,
					new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, _model.ToList(), 0)); //All
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			// Listeners are notified before the model is touched.
			base.OnCollectionChanged(e);

			if (_IsReadOnly)
                return;

            if (_model is null) 
                return;
            
			if (_IgnoreChanges)
				return; //prevents repeated changes

			_IgnoreChanges = true;
			// Inserts, removals and resets of this list are replayed on the model while the flag
			// is set, so the model's own event is ignored.
			e.Apply(
				(o, i, b) => onViewModelCollectionChangedInsert((TViewModelItem)o, i, b),
				(o, i) => onViewModelCollectionChangedRemoveAt((TViewModelItem)o, i),
				() => onViewModelCollectionChangedReset());


			_IgnoreChanges = false;
		}

        protected virtual void onViewModelCollectionChangedInsert(TViewModelItem o, int i, bool b)
        {
            if (_model is Collection<TModelItem> collection)
            {
                collection.Insert(i, o.Model);
            }
            else if (_model is IList<TModelItem> list)
            {
                list.Insert(i, o.Model);
            }
            else
            {
                // Other collections have no positions, so the item goes wherever the collection
                // places it.
                _model.Add(o.Model);
            }
        }

        protected virtual void onViewModelCollectionChangedRemoveAt(TViewModelItem o, int i)
        {
            if (_model is Collection<TModelItem> collection)
            {
                collection.RemoveAt(i);
            }
            else if (_model is IList<TModelItem> list)
            {
                list.RemoveAt(i);
            }
            else
            {
                // With no index available, this removes the item found at position i when the
                // model is enumerated.
                _model.Remove(_model.ElementAt(i));
            }
        }

        protected virtual void onViewModelCollectionChangedReset()
        {
            // Rebuilds the model from the current items, skipping items without a model.
            _model.Clear();
            foreach (var item in this)
                if (item.Model != null)
                    _model.Add(item.Model);
        }


        #endregion Methods

        #region Constructors

        /// <summary>
        /// Lets a subclass construct first and supply the model later through Initialize.
        /// </summary>
        protected ViewModelCollection() : base()
        {
        }

        public ViewModelCollection(ICollection<TModelItem> model, bool? isReadOnly = null) : this()
        {
            Initialize(model, isReadOnly);
        }

        protected void Initialize(ICollection<TModelItem> model, bool? isReadOnly = null)
        {
            setModel(model, isReadOnly);
        }

        #endregion Constructors

        #region Events needed to add/remove in ViewModelCollectionItem when the Model changes

        protected void onModelChanged(object sender, NotifyCollectionChangedEventArgs e)
            => onModelChanged(sender, e, true);
            
        /// <summary>
        /// Passing doCheckIgnoreChanges as false applies a model change even while mirroring is in
        /// progress.
        /// </summary>
        protected void onModelChanged(object sender, NotifyCollectionChangedEventArgs e, bool doCheckIgnoreChanges)
        {
            if (doCheckIgnoreChanges && _IgnoreChanges)
                return;

            bool oldIgnoreChanges = _IgnoreChanges;
            _IgnoreChanges = true;

            e.Apply(
                (o, i, b) => onModelCollectionChangedInsert((TModelItem)o, i, b),
                (o, i) => onModelCollectionChangedRemoveAt((TModelItem)o, i),
                () => onModelCollectionChangedReset());

            // The flag is cleared only if it was clear on entry, so a nested call never ends an
            // outer guard early.
            if (oldIgnoreChanges == false)
                _IgnoreChanges = false;
        }

        protected virtual void onModelCollectionChangedInsert(TModelItem o, int i, bool b)
        {
            // base.Insert still raises OnCollectionChanged, where the set flag stops the change
            // from being written back.
            base.Insert(i, CreateViewModel(o, i));
        }

        protected virtual void onModelCollectionChangedRemoveAt(TModelItem o, int i)
        {
            base.RemoveAt(i);
        }

        protected virtual void onModelCollectionChangedReset()
        {
            base.Clear();
        }

        #endregion Events needed to add/remove in ViewModelCollectionItem when the Model changes

        #region IViewModelCollection Members

        /// <summary>
        /// Item types deriving from ViewModelCollectionItem&lt;TModelItem&gt; are built through a
        /// public constructor that takes the model. Any other type yields null, so subclasses
        /// override this to build their items.
        /// </summary>
        public virtual TViewModelItem CreateViewModel(TModelItem model, int index)
        {
            var t = typeof(TViewModelItem);
            if (typeof(ViewModelCollectionItem<TModelItem>).IsAssignableFrom(t))
            {
                return (TViewModelItem)Activator.CreateInstance(t, model);
            }

            return default(TViewModelItem);
        }
        #endregion IViewModelCollection Members
    }
}
