/*
 * Result handling for activities that return a value. The view-model and activation hooks chain
 * the plain view defaults (only when doInvokeBase is true) with the window-for-result defaults
 * (always). SetWindowResult turns a success flag and a result into the activity's result code and
 * an optional JSON extra.
 */
using Android.App;
using Android.Content;
using CalveVia.Client.Json;
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.Views
{
    public static class IViewForResultExtensions
    {
        public static void DefaultViewForResultOnViewModelChanged<TViewModel, TResult>(this IViewForResult<TViewModel, TResult> @this, bool doInvokeBase = true)
            where TViewModel : class, global::CalveVia.Client.ViewModels.IViewForResultViewModel<TResult>
        {
            if (doInvokeBase)
            {
                IViewExtensions.DefaultViewOnViewModelChanged(@this, doInvokeBase);
            }

            // Always runs, with false, so only the branch above controls whether the base chain
            // runs.
            IWindowForResultExtensions.DefaultWindowForResultOnViewModelChanged(@this, false);
        }

        public static void DefaultViewForResultOnWhenActivated<TViewModel, TResult>(this IViewForResult<TViewModel, TResult> @this, System.Reactive.Disposables.CompositeDisposable disposables, bool doInvokeBase = true)
            where TViewModel : class, global::CalveVia.Client.ViewModels.IViewForResultViewModel<TResult>
        {
            if (doInvokeBase)
            {
                IViewExtensions.DefaultViewOnWhenActivated(@this, disposables, doInvokeBase);
            }

            IWindowForResultExtensions.DefaultWindowForResultOnWhenActivated(@this, disposables, false);
        }

        /// <summary>
        /// Only the first call per isResultSet flag has an effect. Later calls return without
        /// touching the activity result.
        /// </summary>
        public static void DefaultViewForResultSetWindowResult<TViewModel, TResult>(this IViewForResult<TViewModel, TResult> @this, bool isSuccess, TResult result, ref bool isResultSet)
            where TViewModel : class, global::CalveVia.Client.ViewModels.IViewForResultViewModel<TResult>
        {
            if (isResultSet)
            {
                return;
            }

            var activity = @this as Activity;

            // Failure sets Canceled with no data. Success sets Ok, with the result serialized to
            // JSON under the "result" extra. If the result is null there is no intent, so the
            // receiver gets Ok with null data.
            if (!isSuccess)
            {
                activity.SetResult(Result.Canceled);
            }
            else
            {
                Intent intent = null;

                if (result != null)
                {
                    intent = new Intent();
                    // NullValueHandling.Include is Newtonsoft's setting for writing null-valued
                    // members rather than leaving them out.
                    intent.PutExtra("result", Json.Utilities.SerializeObject(result, NullValueHandling.Include));
                }

                activity.SetResult(Result.Ok, intent);
            }

            isResultSet = true;
        }
    }
}
