/*
 * Holder that links row selection to the adapter's selection observer. At construction it binds
 * clicks so the current ViewModel is written into the observer's property. On each ViewModel
 * change it marks the view Activated when the observer's selection equals this row's ViewModel.
 */
using System;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.Support.V7.Widget;
using Android.Views;
using ReactiveUI;

namespace CalveVia.Client.Views
{
	public abstract class BaseSelectableRecyclerViewViewHolder<TAdapter, TSelectableObserver, TViewModel> : BaseRecyclerViewViewHolder<TAdapter, TViewModel> where TAdapter : ReactiveUI.AndroidSupport.ReactiveRecyclerViewAdapter<TViewModel>, ISelectableRecyclerViewAdapter<TSelectableObserver, TViewModel> where TSelectableObserver : class where TViewModel : class, ReactiveUI.IReactiveObject
	{
		public BaseSelectableRecyclerViewViewHolder(TAdapter adapter, View view): base(adapter, view)
		{
			TSelectableObserver selectableObserver = (adapter as ISelectableRecyclerViewAdapter<TSelectableObserver, TViewModel>)?.SelectableObserver;
			if (selectableObserver != null)
			{
				var selectableObserverPropertyExpression = (adapter as ISelectableRecyclerViewAdapter<TSelectableObserver, TViewModel>)?.SelectableObserverPropertyExpression;
				if (selectableObserverPropertyExpression != null)
				{
					// Selected emits on each click; it is mapped to the current ViewModel and
					// bound for the holder's lifetime through MainDisposable.
					this.Selected.Select(x => this.ViewModel).BindTo(selectableObserver, selectableObserverPropertyExpression).DisposeWith(this.MainDisposable);
				}
			}
		}

		protected override void onViewModelChanged()
		{
			base.onViewModelChanged();

			TSelectableObserver selectableObserver = (this.Adapter as ISelectableRecyclerViewAdapter<TSelectableObserver, TViewModel>)?.SelectableObserver;
			if (selectableObserver != null)
			{
				var selectableObserverPropertyFunction = (this.Adapter as ISelectableRecyclerViewAdapter<TSelectableObserver, TViewModel>)?.SelectableObserverPropertyFunction;
				if (selectableObserverPropertyFunction != null)
				{
					// Example: the observer holds item A; a holder bound to A gets Activated true,
					// and after rebinding to B it gets false. A null selection also gives false.
					var selectedViewModel = this.ViewModel != null ? selectableObserverPropertyFunction(selectableObserver) : null;
					this.View.Activated = (selectedViewModel == null) ? false : selectedViewModel.Equals(this.ViewModel);
				}
			}
		}
	}
}
