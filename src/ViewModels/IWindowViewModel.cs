/*
 * Declares the view-model side of a window: toolbar title, subtitle, logo and back-button state,
 * plus observable streams for hiding the keyboard, closing with a flag and reporting error text,
 * which a bound window can subscribe to.
 */
using Android.Graphics.Drawables;
using CalveVia.Client.Common;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace CalveVia.Client.ViewModels
{
    public interface IWindowViewModel
    {
        string ToolbarTitle { get; set; }
        string ToolbarSubtitle { get; set; }
        Drawable ToolbarLogo { get; set; }
        int? ToolbarLogoResource { get; set; }
        bool DoColorizeToolbarLogo { get; set; }
        bool IsToolbarBackButtonVisible { get; set; }
        IObservable<Unit> HideKeyboard { get; }
        IObservable<bool> Close { get; }
        IObservable<string> Error { get; }
        bool UseBaseBackButtonProcessing { get; }

        bool ProcessBackButtonPress();

        void OnWindowClosed();
    }
}
