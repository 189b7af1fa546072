/*
 * Holds the shared toolbar state and window signals for window view models. Toolbar title,
 * subtitle, logo and back-button flags are ReactiveUI properties that raise change notifications
 * only when the value differs. Keyboard hiding, closing and error display are pushed through
 * private subjects and exposed as read-only observables; a view subscribes to HideKeyboard, Close
 * and Error and reacts when SendHideKeyboard, SendClose or ShowError emit. Plain subjects keep no
 * history, so anything sent before a subscription exists is lost. ShowError(AsyncResult) turns a
 * failed result into a message and hands it to the string overload.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Support.Graphics.Drawable;
using CalveVia.Client.ViewModels;
using CalveVia.Client.Views;
using Newtonsoft.Json;
using ReactiveUI;
using ua.com.calvevia.online;

namespace CalveVia.Client.ViewModels
{
    public abstract class BaseWindowViewModel : BaseViewModel, IWindowViewModel
    {
        /// <summary>
        /// The subjects stay private so only this class and subclasses can emit. Consumers get
        /// AsObservable wrappers, which cannot be cast back to push values.
        /// </summary>
        private readonly Subject<Unit> _hideKeyboard = new Subject<Unit>();

        private readonly Subject<bool> _close = new Subject<bool>();

        private readonly Subject<string> _showError = new Subject<string>();

        private string toolbarTitle;

        private string toolbarSubtitle;

        /// <summary>
        /// Defaults to true, so SetToolbarLogoFromResource tints the logo unless this is turned off
        /// before the logo is built.
        /// </summary>
        private bool doColorizeToolbarLogo = true;

        private Drawable toolbarLogo;

        /// <summary>
        /// This class only raises change notifications for the resource id; the drawable in
        /// ToolbarLogo is built by SetToolbarLogoFromResource.
        /// </summary>
        private int? toolbarLogoResource;

        /// <summary>
        /// Protected, so subclasses can assign the field directly, which skips the change
        /// notification the property setter raises.
        /// </summary>
        protected bool isToolbarBackButtonVisible;

        public string ToolbarTitle
        {
            get
            {
                return toolbarTitle;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref toolbarTitle, value);
            }
        }

        public string ToolbarSubtitle
        {
            get
            {
                return toolbarSubtitle;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref toolbarSubtitle, value);
            }
        }

        public bool DoColorizeToolbarLogo
        {
            get
            {
                return doColorizeToolbarLogo;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref doColorizeToolbarLogo, value);
            }
        }

        public Drawable ToolbarLogo
        {
            get
            {
                return toolbarLogo;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref toolbarLogo, value);
            }
        }

        public int? ToolbarLogoResource
        {
            get
            {
                return toolbarLogoResource;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref toolbarLogoResource, value);
            }
        }

        public bool IsToolbarBackButtonVisible
        {
            get
            {
                return isToolbarBackButtonVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isToolbarBackButtonVisible, value);
            }
        }

        public virtual bool UseBaseBackButtonProcessing => false;

        public IObservable<Unit> HideKeyboard
        {
            get
            {
                return _hideKeyboard.AsObservable();
            }
        }

        public IObservable<bool> Close
        {
            get
            {
                return _close.AsObservable();
            }
        }

        public IObservable<string> Error
        {
            get
            {
                return _showError.AsObservable();
            }
        }

        /// <summary>
        /// The base returns false; subclasses override it to report a different outcome.
        /// </summary>
        public virtual bool ProcessBackButtonPress()
        {
            return false;
        }

        public void SendHideKeyboard()
        {
            _hideKeyboard.OnNext(Unit.Default);
        }

        /// <summary>
        /// doExit is emitted unchanged as the Close value and defaults to false.
        /// </summary>
        public void SendClose(bool doExit = false)
        {
            _close.OnNext(doExit);
        }

        /// <summary>
        /// A successful result emits nothing. A null result emits null as the error text.
        /// </summary>
        public void ShowError(AsyncResult result)
        {
            if ((result != null) && result.IsOk)
            {
                return;
            }

            // A non-empty Message always wins. Otherwise network errors use the status message
            // when there is one, for example NetworkStatusMessage "timeout" gives the translated
            // "Network error: {0}" filled with "timeout". Any other failure gets the translated
            // "Unknown error".
            ShowError(result == null
                ? null
                : (string.IsNullOrEmpty(result.Message)
                    ? (result.IsNetworkError
                        ? (string.IsNullOrEmpty(result.NetworkStatusMessage)
                            ? App.Current.TranslateEngine.GetString("Network error")
                            : string.Format(App.Current.TranslateEngine.GetString("Network error: {0}"), result.NetworkStatusMessage))
                        : App.Current.TranslateEngine.GetString("Unknown error"))
                    : result.Message));
        }

        /// <summary>
        /// The text is emitted as given, null included; subscribers decide what to display.
        /// </summary>
        public void ShowError(string text)
        {
            _showError.OnNext(text);
        }

        public virtual void OnWindowClosed()
        {
        }

        /// <summary>
        /// Static so it can set the logo on any IWindowViewModel, not only subclasses of this type.
        /// </summary>
        public static void SetToolbarLogoFromResource(IWindowViewModel viewModel, int? resource)
        {
            // A null resource clears the logo instead of leaving the previous one.
            if (resource == null)
            {
                viewModel.ToolbarLogo = null;
                return;
            }

            var context = PlatformUtilities.Context;
            // Without an Android context no drawable can be inflated, so the logo is cleared.
            if (context == null)
            {
                viewModel.ToolbarLogo = null;
                return;
            }

            // No theme is passed, so the vector is inflated without theme attributes.
            var logo = VectorDrawableCompat.Create(context.Resources, resource.Value, null);
            // DoColorizeToolbarLogo is read only at this moment; changing it later does not
            // recolor a logo that was already set.
            viewModel.ToolbarLogo = viewModel.DoColorizeToolbarLogo
                ? ua.com.calvevia.online.ui.Utilities.ColorizeToolbarLogo(context, logo)
                : logo;
        }
    }
}
