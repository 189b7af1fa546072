/*
 * Result-returning windows reuse the plain window defaults and add one subscription that forwards
 * each result from the view model to the window.
 */
using System;
using System.Reactive.Disposables;
using CalveVia.Client.ViewModels;
using CalveVia.Client.Views;

namespace CalveVia.Client.Views
{
	public static class IWindowForResultExtensions
	{
		public static void DefaultWindowForResultOnViewModelChanged<TViewModel, TResult>(this IWindowForResult<TViewModel, TResult> @this, bool doInvokeBase = true) where TViewModel : class, IWindowForResultViewModel<TResult>
		{
			// With doInvokeBase false, the plain window wiring is left out and only the result
			// subscription is added.
			if (doInvokeBase)
				@this.DefaultWindowOnViewModelChanged();
			// Each result tuple becomes SetWindowResult(success, value), kept for as long as
			// MainDisposable lives.
			@this.ViewModel.Result.Subscribe((x) => @this.SetWindowResult(x.Item1, x.Item2)).DisposeWith(@this.MainDisposable);
		}

		public static void DefaultWindowForResultOnWhenActivated<TViewModel, TResult>(this IWindowForResult<TViewModel, TResult> @this, CompositeDisposable disposables, bool doInvokeBase = true) where TViewModel : class, IWindowForResultViewModel<TResult>
		{
			if (doInvokeBase)
				@this.DefaultWindowOnWhenActivated(disposables);
		}
	}
}
