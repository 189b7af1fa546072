/*
 * Base contract every window shares: a CompositeDisposable for its subscriptions, the toolbar with
 * its title, subtitle, logo, text colour and back button, plus closing, error display and keyboard
 * hiding; IWindow<TViewModel> adds ReactiveUI IViewFor binding to an IWindowViewModel.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using CalveVia.Client.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using CalveVia.Client.Common;

namespace CalveVia.Client.Views
{
    public interface IWindow
    {
        CompositeDisposable MainDisposable { get; }
        Toolbar Toolbar { get; }
        Context WindowContext { get; }
        string ToolbarTitle { get; set; }
        string ToolbarSubtitle { get; set; }
        Drawable ToolbarLogo { get; set; }
        int? ToolbarLogoResource { get; set; }
        Color ToolbarTextColor { get; set; }
        bool IsToolbarBackButtonVisible { get; set; }

        void CloseWindow(bool isFact = false, bool doExit = false);
        void ShowError(string text);
        void HideKeyboard();
    }

    public interface IWindow<TViewModel> : IWindow, IViewFor<TViewModel> where TViewModel : class, IWindowViewModel
    {
    }
}
