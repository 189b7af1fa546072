/*
 * A window view model that publishes results as (flag, TResult) pairs.
 */
using System;
using System.Reactive;

namespace CalveVia.Client.ViewModels
{
    public interface IWindowForResultViewModel<TResult>: IWindowViewModel
    {
        IObservable<(bool, TResult)> Result { get; }
    }
}
