/*
 * Lets an adapter expose an observer object and one of its view-model-typed properties, given both
 * as an expression usable for ReactiveUI binding and as a plain delegate for reading it.
 */
using System;
using System.Linq.Expressions;
using ReactiveUI;

namespace CalveVia.Client.Views
{
    public interface ISelectableRecyclerViewAdapter<TSelectableObserver, TViewModel>
        where TSelectableObserver : class
        where TViewModel : class, IReactiveObject
    {
        TSelectableObserver SelectableObserver { get; }

        Expression<Func<TSelectableObserver, TViewModel>> SelectableObserverPropertyExpression { get; }

        Func<TSelectableObserver, TViewModel> SelectableObserverPropertyFunction { get; }
    }
}
