/*
 * Default hooks for full-screen views, run when the view model changes and when the view is
 * activated. Each only passes to the window-level default in IWindowExtensions when doInvokeBase
 * is true, so views and dialogs share the same base chain. Neither hook adds behaviour of its own.
 */
using System.Reactive.Disposables;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using CalveVia.Client.ViewModels;
using ReactiveUI;

namespace CalveVia.Client.Views
{
    public static class IViewExtensions
    {
        public static void DefaultViewOnViewModelChanged<TViewModel>(this IView<TViewModel> @this, bool doInvokeBase = true)
            where TViewModel : class, IViewViewModel
        {
            if (doInvokeBase)
            {
                IWindowExtensions.DefaultWindowOnViewModelChanged(@this);
            }
        }

        public static void DefaultViewOnWhenActivated<TViewModel>(this IView<TViewModel> @this, CompositeDisposable disposables, bool doInvokeBase = true)
            where TViewModel : class, IViewViewModel
        {
            if (doInvokeBase)
            {
                IWindowExtensions.DefaultWindowOnWhenActivated(@this, disposables);
            }
        }
    }
}
