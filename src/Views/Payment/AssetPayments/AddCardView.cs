/*
 * Hosts an activity that shows a card entry form, supplied by the view model as HTML, in a WebView
 * and hands back a card payment result. The view model pushes markup through IframeURL and scripts
 * through JavaScriptInject, and the activity loads and runs them. Page navigation and form closing
 * flow back to the view model through a WebViewClient and through an object exposed to page
 * scripts as CalveVia. Result handling is delegated to shared view-for-result helpers, and
 * destroying the activity reports a failed result.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using ReactiveUI;

namespace CalveVia.Client.Views.Payment.AssetPayments
{
    [Activity(
        Label = "@string/calvevia.payment_method_card.add_card",
        Theme = "@style/CalveViaTheme.Default",
        ScreenOrientation = ScreenOrientation.Portrait,
        WindowSoftInputMode = SoftInput.AdjustResize
    )]
    public class AddCardView : BaseView<ViewModels.Payment.AssetPayments.AddCardViewViewModel>, IViewForResult<ViewModels.Payment.AssetPayments.AddCardViewViewModel, CalveVia.Client.Payment.AssetPayments.OrderPaymentModeCard>
    {
        public const int REQUEST_CODE = 200;

        protected override int? InflateResourceId => Resource.Layout.add_card_view;

        WebView webView;
        View layoutModal;
        View buttonCancel;

        bool isJavascriptInterfaceAdded;

        protected override void OnAfterInflate()
        {
            base.OnAfterInflate();

            webView = FindViewById<WebView>(Resource.Id.web_view_add_card);
            if (webView != null)
            {
                webView.SetWebViewClient(new _WebViewClient(this));
                // JavaScript must be on for both the injected scripts and the page's calls into
                // the exposed interface to run.
                webView.Settings.JavaScriptEnabled = true;
            }

            layoutModal = FindViewById(Resource.Id.base_modal_layout_modal);
            if (layoutModal != null)
            {
                buttonCancel = layoutModal.FindViewById(Resource.Id.layout_modal_button_cancel);
            }
        }

        protected override void OnWhenActivated(System.Reactive.Disposables.CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);

            this.DefaultViewForResultOnWhenActivated<ViewModels.Payment.AssetPayments.AddCardViewViewModel, CalveVia.Client.Payment.AssetPayments.OrderPaymentModeCard>(disposables, false);

            this.OneWayBind(ViewModel, x => x.IsWebViewVisible, x => x.webView.Visibility, BooleanToViewStatesTypeConverter.UseInvisible)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutModalVisible, x => x.layoutModal.Visibility, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, x => x.LayoutModalButtonCancelClickedCommand, x => x.buttonCancel)
                .DisposeWith(disposables);

            ViewModel.IframeURL
                .Subscribe(x =>
                {
                    onIframeURL(x);
                })
                .DisposeWith(disposables);

            ViewModel.JavaScriptInject
                .Subscribe(x =>
                {
                    onJavaScriptInject(x);
                })
                .DisposeWith(disposables);
        }

        protected override void onViewModelChanged()
        {
            base.onViewModelChanged();

            this.DefaultViewForResultOnViewModelChanged<ViewModels.Payment.AssetPayments.AddCardViewViewModel, CalveVia.Client.Payment.AssetPayments.OrderPaymentModeCard>(false);
        }

        void onIframeURL(string iframe)
        {
            // The interface is registered once, before the first markup is loaded, and the flag
            // keeps later markup from adding the same object again.
            if (!isJavascriptInterfaceAdded)
            {
                webView.AddJavascriptInterface(new _JavaScriptInterface(this), "CalveVia");

                isJavascriptInterfaceAdded = true;
            }

            // Only fragments are wrapped. For example "<form>…</form>" becomes
            // "<html><body><form>…</form></body></html>", while markup that contains either tag in
            // any letter case is loaded unchanged.
            if (!iframe.Contains("<html>", StringComparison.OrdinalIgnoreCase)
                && !iframe.Contains("<body>", StringComparison.OrdinalIgnoreCase))
            {
                iframe = $"<html><body>{iframe}</body></html>";
            }

            // With a null base URL the page loads as about:blank, so relative links inside the
            // markup have no origin to resolve against.
            webView.LoadDataWithBaseURL(null, iframe, "text/html", "utf-8", "");
        }

        void onJavaScriptInject(string script)
        {
            // EvaluateJavascript exists only from KitKat on. Older devices get the script through
            // LoadUrl, which runs it only when it is written as a javascript: URL.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Kitkat)
            {
                webView.EvaluateJavascript(script, null);
            }
            else
            {
                webView.LoadUrl(script);
            }
        }

        bool isResultSet;

        public void SetWindowResult(bool isSuccess, CalveVia.Client.Payment.AssetPayments.OrderPaymentModeCard result = default)
        {
            // isResultSet is passed by reference so the shared helper can read and update it
            // across calls to this method.
            this.DefaultViewForResultSetWindowResult(isSuccess, result, ref isResultSet);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Reports failure when the activity is destroyed. Whether this overrides a result set
            // earlier is left to the helper, which receives isResultSet.
            SetWindowResult(false);
        }

        class _WebViewClient : WebViewClient
        {
            readonly AddCardView _owner;

            public _WebViewClient(AddCardView owner)
            {
                _owner = owner;
            }

            public override void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon)
            {
                base.OnPageStarted(view, url, favicon);

                // Page start and finish events go to the view model, and the null-conditional
                // chain drops them once the owner or its view model is gone.
                _owner
                ?.ViewModel
                ?.OnPageStarted(url);
            }

            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);

                _owner
                ?.ViewModel
                ?.OnPageFinished(url);
            }

            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                base.ShouldOverrideUrlLoading(view, url);

            _owner
                ?.ViewModel
                ?.OnPageStarted(url);

                // Returning true stops the WebView from navigating on its own. The target URL is
                // only reported to the view model as a page start, so any navigation is left to
                // the view model.
                return true;
            }

            [Android.Annotation.TargetApi(Value = (int)Android.OS.BuildVersionCodes.N)]
            public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
            {
                base.ShouldOverrideUrlLoading(view, request);

                // On Android N and later this overload receives the request object instead. It
                // reports the URL the same way and also blocks the WebView's own navigation.
                _owner
                ?.ViewModel
                ?.OnPageStarted(request?.Url?.ToString());

                return true;
            }
        }

        class _JavaScriptInterface : Java.Lang.Object
        {
            AddCardView _owner;

            public _JavaScriptInterface(AddCardView owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// The Java runtime uses this constructor when it wraps an existing Java object, and
            /// _owner stays null in that case.
            /// </summary>
            public _JavaScriptInterface(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
            {
            }

            [Java.Interop.Export("formClosed")]
            [JavascriptInterface]
            public void FormClosed()
            {
                // Methods exposed to JavaScript are called on a WebView background thread, so the
                // call is moved to the UI thread before it touches the view model.
                _owner.RunOnUiThread(() =>
                {
                    _owner
                    ?.ViewModel
                    ?.OnFormClosed();
                });
            }

            [Java.Interop.Export("formRemoved")]
            [JavascriptInterface]
            public void FormRemoved()
            {
                _owner.RunOnUiThread(() =>
                {
                    _owner
                    ?.ViewModel
                    ?.OnFormClosed();
                });
            }
        }
    }
}
