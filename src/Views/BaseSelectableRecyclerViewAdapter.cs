/*
 * Adapter variant that carries a selection target: an observer object plus an expression naming
 * its property that holds the selected item. Holders read the selection through the compiled
 * delegate. The expression form is kept for binding back into the observer.
 */
using System;
using System.Linq.Expressions;
using Android.Views;
using Android.Support.V7.Widget;
using DynamicData;
using ReactiveUI;
using ReactiveUI.AndroidSupport;
using ua.com.calvevia.online;

namespace CalveVia.Client.Views
{
	public abstract class BaseSelectableRecyclerViewAdapter<TSelectableObserver, TViewModel, TViewHolder> : BaseRecyclerViewAdapter<TViewModel, TViewHolder>, ISelectableRecyclerViewAdapter<TSelectableObserver, TViewModel> where TSelectableObserver : class where TViewModel : class, IReactiveObject where TViewHolder : ReactiveRecyclerViewViewHolder<TViewModel>
	{
		public TSelectableObserver SelectableObserver { get; private set; }

		public Expression<Func<TSelectableObserver, TViewModel>> SelectableObserverPropertyExpression { get; private set; }

		public Func<TSelectableObserver, TViewModel> SelectableObserverPropertyFunction { get; private set; }


		public BaseSelectableRecyclerViewAdapter(IObservable<IChangeSet<TViewModel>> backingList, TSelectableObserver selectableObserver, Expression<Func<TSelectableObserver, TViewModel>> selectableObserverPropertyExpression) : base(backingList)
		{
			this.SelectableObserver = selectableObserver;
			this.SelectableObserverPropertyExpression = selectableObserverPropertyExpression;
			// Compiled once here instead of per holder. A null expression leaves the delegate
			// null, and holders then skip both reading and writing the selection.
			if (this.SelectableObserverPropertyExpression != null)
				this.SelectableObserverPropertyFunction = this.SelectableObserverPropertyExpression.Compile();
		}
	}
}
