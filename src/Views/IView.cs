/*
 * Adds what full views need on top of the window contract: toolbar text colour, permission
 * requests and exiting; the generic forms tie a view to its view-model type.
 */
using System;
using System.Threading.Tasks;
using Android.Views;
using CalveVia.Client.Common;

namespace CalveVia.Client.Views
{
    public interface IView : IWindow
    {
        Color ToolbarTextColorOrDefault { get; }

        void CheckToolbarDefaultTextColor(Color color);

        /// <summary>
        /// Returns two flags whose meaning is left to the implementer; the arguments choose whether
        /// to request, which request code to use and whether to show a dialog built from the given
        /// layout and message.
        /// </summary>
        Task<Tuple<bool, bool>> RequestPermissionsAsync(
            string[] permissions,
            bool doRequest,
            int requestCode,
            bool doShowDialog,
            View layoutDialog,
            string messageDialog);

        void Exit();
    }

    public interface IView<TViewModel> : IView, IWindow<TViewModel> where TViewModel : class, CalveVia.Client.ViewModels.IViewViewModel
    {
    }

    public interface IViewForResult<TViewModel, TResult> : IView<TViewModel>, IWindowForResult<TViewModel, TResult> where TViewModel : class, CalveVia.Client.ViewModels.IViewForResultViewModel<TResult>
    {
    }
}
