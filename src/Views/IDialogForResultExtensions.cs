/*
 * Result-returning dialogs get their hooks by chaining two layers. The plain dialog defaults run
 * only when doInvokeBase is true. The window-for-result defaults run on every call, whatever
 * doInvokeBase is.
 */
using ReactiveUI;

namespace CalveVia.Client.Views
{
    public static class IDialogForResultExtensions
    {
        public static void DefaultDialogForResultOnViewModelChanged<TViewModel, TResult>(this IDialogForResult<TViewModel, TResult> @this, bool doInvokeBase = true)
            where TViewModel : class, global::CalveVia.Client.ViewModels.IDialogForResultViewModel<TResult>
        {
            if (doInvokeBase)
            {
                // Inside this branch doInvokeBase is always true, so the dialog layer always
                // continues down to the window layer.
                IDialogExtensions.DefaultDialogOnViewModelChanged(@this, doInvokeBase);
            }

            // Runs even when doInvokeBase is false and always receives false itself. Whether the
            // base chain runs is decided only by the dialog call above.
            IWindowForResultExtensions.DefaultWindowForResultOnViewModelChanged(@this, false);
        }

        public static void DefaultDialogForResultOnWhenActivated<TViewModel, TResult>(this IDialogForResult<TViewModel, TResult> @this, System.Reactive.Disposables.CompositeDisposable disposables, bool doInvokeBase = true)
            where TViewModel : class, global::CalveVia.Client.ViewModels.IDialogForResultViewModel<TResult>
        {
            if (doInvokeBase)
            {
                IDialogExtensions.DefaultDialogOnWhenActivated(@this, disposables, doInvokeBase);
            }

            IWindowForResultExtensions.DefaultWindowForResultOnWhenActivated(@this, disposables, false);
        }
    }
}
