/*
 * Default hooks for dialogs, run when the view model changes and when the dialog is activated.
 * Each one passes straight to the matching window-level default in IWindowExtensions when
 * doInvokeBase is true and does nothing otherwise. A dialog adds nothing of its own on top of the
 * window layer.
 */
using System.Reactive.Disposables;
using Android.App;
using CalveVia.Client.ViewModels;

namespace CalveVia.Client.Views
{
    public static class IDialogExtensions
    {
        public static void DefaultDialogOnViewModelChanged<TViewModel>(this IDialog<TViewModel> @this, bool doInvokeBase = true)
            where TViewModel : class, IDialogViewModel
        {
            if (doInvokeBase)
            {
                IWindowExtensions.DefaultWindowOnViewModelChanged(@this);
            }
        }

        public static void DefaultDialogOnWhenActivated<TViewModel>(this IDialog<TViewModel> @this, CompositeDisposable disposables, bool doInvokeBase = true)
            where TViewModel : class, IDialogViewModel
        {
            if (doInvokeBase)
            {
                IWindowExtensions.DefaultWindowOnWhenActivated(@this, disposables);
            }
        }
    }
}
