/*
 * Hosts a card-adding payment form inside a WebView and returns the resulting card to the calling
 * activity. On creation it shows a waiting view and requests a payment transaction. It loads the
 * returned HTML form into the WebView, where a JavaScript bridge and an injected script report
 * when the form closes or its iframe is removed. Navigation to the return URL also ends the form,
 * with a success or failure flag. After a close, a repeating five-second timer polls the
 * transaction status until an approved card token arrives or the transaction fails. The flags
 * isFormClosed and isFormClosedSuccessfully, together with cardResult, are shared by the close
 * handlers and the poller and decide when setCardResult finishes the activity.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Timers;

using Android.App;
using Android.OS;
using Android.Webkit;
using Android.Views;

using CalveVia.Online;
using CalveVia.Online.OrderApi.CalveVia;
using CalveVia.Online.Payment.AssetPayments;

using Java.Interop;
using Android.Net;
using Android.Content;
using DialogFragment = Android.Support.V4.App.DialogFragment;
using ua.com.calvevia.app;
using ua.com.calvevia.online;

namespace ua.com.calvevia.online.ui.Payment.AssetPayments
{
	[Activity(
        Theme = "@style/CalveViaTheme.Default",
        ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait
    )]
	public class AddCardActivity : BaseActivity
	{
        /// <summary>
        /// Request code for starting this activity for a result; it is not referenced inside this
        /// class.
        /// </summary>
        public const int REQUEST_CODE = 200;
        /// <summary>
        /// Intent extra key under which setCardResult stores the card as serialized JSON.
        /// </summary>
        public const string EXTRA_CARD = "cardInfo";
        private WebView webView;
        private View layoutModal;
        private View buttonCancel;
        /// <summary>
        /// Polling timer, created lazily by the Timer property so that its Elapsed handler is
        /// attached exactly once.
        /// </summary>
        private Timer mTimer;
        /// <summary>
        /// Status URL with the transactionId query parameter appended; createTransaction builds it
        /// and OnTimerElapsed polls it.
        /// </summary>
        private string transactionRequestURL;
        /// <summary>
        /// Set when the return URL reports success before any card has been polled, so a later
        /// approved poll finishes with Ok.
        /// </summary>
        private bool isFormClosedSuccessfully = false;
        /// <summary>
        /// Set on the first bridge-reported close; lets an approved poll finish at once and keeps
        /// repeated close events from restarting the timer.
        /// </summary>
        private bool isFormClosed = false;
        /// <summary>
        /// Card from an approved or authorized poll, held until the form is known to be closed.
        /// </summary>
        private OrderPaymentMethodCard cardResult = null;
        /// <summary>
        /// Records whether the timer was running at OnPause, so OnResume only re-enables polling
        /// that was active.
        /// </summary>
        private bool wasTimerStarted = false;

        /// <summary>
        /// Forwards page and navigation events to the activity. Both ShouldOverrideUrlLoading
        /// overloads return true, so the WebView never navigates on its own. Each requested URL is
        /// only passed to OnPageStarted, which acts on the return URL alone.
        /// </summary>
        private class _WebViewClient : WebViewClient
        {
            private AddCardActivity activity;
            public _WebViewClient(AddCardActivity activity)
            {
                this.activity = activity;
            }
            public override void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon)
            {
                base.OnPageStarted(view, url, favicon);
                this.activity.OnPageStarted(url);
            }
            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);
                this.activity.OnPageFinished(url);
            }
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                base.ShouldOverrideUrlLoading(view, url);
                this.activity.OnPageStarted(url);
                return true;
            }
            /// <summary>
            /// Overload taking a request object; a null request or URL passes null, which
            /// OnPageStarted ignores.
            /// </summary>
            [Android.Annotation.TargetApi(Value = (int)Android.OS.BuildVersionCodes.N)]
            public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
            {
                base.ShouldOverrideUrlLoading(view, request);
                this.activity.OnPageStarted(request?.Url?.ToString());
                return true;
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            OnCreateInflate(Resource.Layout.layout_add_card);

            ToolbarLogo = Utilities.ColorizeToolbarLogo(this, Resource.Drawable.ic_top_logo_privat24);
			ToolbarTitle = Resources.GetString(Resource.String.text_order_payment_card);
			ToolbarSubtitle = "";
            ToolbarBackButtonVisible = true;

            // The client is set before any content loads so page events reach this activity.
            // JavaScript is needed for the payment form and for the injected close-detection
            // script.
            if ((webView = FindViewById<WebView>(Resource.Id.web_view)) != null)
            {
                webView.SetWebViewClient(new _WebViewClient(this));
                webView.Settings.JavaScriptEnabled = true;
            }

            if ((layoutModal = FindViewById(Resource.Id.layout_modal)) != null)
            {
                if ((buttonCancel = layoutModal.FindViewById(Resource.Id.button_cancel)) != null)
                {
                    buttonCancel.Click += OnButtonCancelClicked;
                }
            }

            // The waiting view stays visible until the form HTML arrives.
            Utilities.SetViewVisible(webView, false);
            Utilities.SetViewVisible(layoutModal, true);

            // Fire-and-forget async call; each of its failure paths finishes the activity through
            // setCardResult.
            createTransaction();
        }

        /// <summary>
        /// Bridge object exposed to page scripts under the name CalveVia. Its methods are not
        /// called on the UI thread, so each marshals onto it before calling OnFormClosed with no
        /// argument, which is the close path not tied to the return URL.
        /// </summary>
        class _JavaScriptInterface : Java.Lang.Object
        {
            private AddCardActivity _activity;

            public _JavaScriptInterface(AddCardActivity activity)
            {
                _activity = activity;
            }

            /// <summary>
            /// Constructor the Java runtime uses to wrap an existing handle; it leaves _activity
            /// unset.
            /// </summary>
            public _JavaScriptInterface(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
            {
            }

            /// <summary>
            /// Called by the injected script when the form posts a message whose action is
            /// close_form.
            /// </summary>
            [Export("formClosed")]
            [Android.Webkit.JavascriptInterface]
            public void FormClosed()
            {
                _activity.RunOnUiThread(() =>
                {
                    _activity.OnFormClosed();
                });
            }

            /// <summary>
            /// Called by the injected script when it sees the page's first iframe removed.
            /// </summary>
            [Export("formRemoved")]
            [Android.Webkit.JavascriptInterface]
            public void FormRemoved()
            {
                _activity.RunOnUiThread(() =>
                {
                    _activity.OnFormClosed();
                });
            }
        }

        /// <summary>
        /// Creates a sale transaction in iframe mode with token creation and status callbacks
        /// enabled, then loads the returned HTML form. Each check below covers an error, a missing
        /// state or state code, an empty form or a missing transaction id. Any of these shows an
        /// error and finishes with Canceled, so the form is shown only when every check passes.
        /// </summary>
        private async void createTransaction()
        {
            PaymentImplementation paymentInstance = CalveVia.Online.App.Current.OrderApi.Payment as PaymentImplementation;
            
            var request = new PaymentRequest
            {
                AssetPaymentsKey = paymentInstance.Key,
                ProcessingId = paymentInstance.ProcessingId,
                TransactionType = TransactionType.Sale,
                OperationMode = OperationMode.Iframe,
                Amount = paymentInstance.TestTransactionAmount,
                CustomMerchantInfo = paymentInstance.TestTransactionCustomInfo,
                Currency = paymentInstance.DefaultCurrency,
                Phone = CalveVia.Online.App.Parameters.PhoneNumber,
                MerchantInternalUserId = (CalveVia.Online.App.Current.OrderApi as CalveVia.Online.OrderApi.CalveVia.OrderApiImplementation)?.ClientId?.ToString(),
                FirstName = CalveVia.Online.App.Parameters.Username,
                Email = PaymentImplementation.generateEmail(),
                CountryIso = CalveVia.Online.App.Parameters.CountryCode.ToLower(),
                CreateToken = true,
                SendCallback = true,
                StatusUrl = paymentInstance.TransactionCallbackURL,
                ReturnUrl = PaymentImplementation.DefaultReturnURL,
            };

            // Item1 holds an error object and Item2 the parsed response; an error is handled
            // first.
            var response = await paymentInstance.httpRequest<PaymentResponse>("https://api.assetpayments.us/api/payment/create", request);

            if (response.Item1 != null)
            {
                // Only external errors are shown to the user, but any error still cancels.
                if (response.Item1.IsExternalError)
                {
                    Utilities.ShowError(this, response.Item1);
                }
                setCardResult(Result.Canceled);

                return;
            }

            if (String.IsNullOrEmpty(response.Item2?.TransactionState) ||
                response.Item2.TransactionStateCode == null
               )
            {
                // A response message, when present, is formatted into the common error string;
                // otherwise null is passed to ShowError.
                Utilities.ShowError(this, String.IsNullOrEmpty(response.Item2?.ResponseMessage) ? null : String.Format(Utilities.Context.GetString(Resource.String.error_common_with_message), response.Item2?.ResponseMessage));
                setCardResult(Result.Canceled);

                return;
            }

            String iframe = response.Item2?.HtmlIframeForm;

            if (String.IsNullOrEmpty(iframe))
            {
                Utilities.ShowError(this, String.IsNullOrEmpty(response.Item2?.ResponseMessage) ? null : String.Format(Utilities.Context.GetString(Resource.String.error_common_with_message), response.Item2?.ResponseMessage));
                setCardResult(Result.Canceled);

                return;
            }


            var transactionId = response.Item2?.TransactionId;

            if (transactionId == null)
            {
                Utilities.ShowError(this, String.IsNullOrEmpty(response.Item2?.ResponseMessage) ? null : String.Format(Utilities.Context.GetString(Resource.String.error_common_with_message), response.Item2?.ResponseMessage));
                setCardResult(Result.Canceled);

                return;
            }

            // If parsing yields null, transactionRequestURL stays unset. For transaction id 42,
            // the builder appends ?transactionId=42, or &transactionId=42 if the URL already has a
            // query.
            var uri = Android.Net.Uri.Parse(paymentInstance.TransactionRequestURL);

            if (uri != null)
            {
                transactionRequestURL = uri.BuildUpon().AppendQueryParameter("transactionId", transactionId.ToString()).Build().ToString();
            }

            // The view and WebView changes below are made on the UI thread.
            RunOnUiThread(() =>
            {
                if (String.IsNullOrEmpty(iframe))
                {
                    setCardResult(Result.Canceled);
                    return;
                }

                Utilities.SetViewVisible(webView, true);
                Utilities.SetViewVisible(layoutModal, false);

                // The bridge is registered before loading so the injected script can call
                // CalveVia.formClosed and CalveVia.formRemoved.
                webView.AddJavascriptInterface(new _JavaScriptInterface(this), "CalveVia");

                // A fragment that contains neither tag, such as a lone form element, becomes
                // <html><body>…</body></html>; the tag check ignores case.
                if (!iframe.Contains("<html>", StringComparison.OrdinalIgnoreCase) &&
                    !iframe.Contains("<body>", StringComparison.OrdinalIgnoreCase)
                   )
                {
                    iframe = "<html><body>" + iframe + "</body></html>";
                }

                // The HTML string is loaded directly, with a null base URL and an empty history
                // URL.
                webView.LoadDataWithBaseURL(null, iframe, "text/html", "utf-8", "");
            });
        }

        /// <summary>
        /// Acts only on URLs that start with the default return URL; the prefix check runs on the
        /// lowercased URL.
        /// </summary>
        private void OnPageStarted(string url)
        {
            if (!String.IsNullOrEmpty(url) && url.ToLower().StartsWith(PaymentImplementation.DefaultReturnURL))
            {
                try
                {
                    var uri = Android.Net.Uri.Parse(url.ToLower());

                    if (uri != null)
                    {
                        // A result of success, in any case, calls OnFormClosed(true). Any other
                        // value or a missing parameter calls OnFormClosed(false), which cancels. A
                        // parse exception falls through to the cancel below.
                        var result = uri.GetQueryParameter("result");

                        OnFormClosed(!String.IsNullOrEmpty(result) && result.Equals("success", StringComparison.OrdinalIgnoreCase));
                        return;
                    }
                }
                catch (Exception)
                {
                }

                setCardResult(Result.Canceled);
            }
        }

        /// <summary>
        /// Runs after every page load and hooks two close signals. A window message whose JSON data
        /// has action close_form calls CalveVia.formClosed. Removal of the first iframe calls
        /// CalveVia.formRemoved; it is detected by a DOMNodeRemoved listener or by a
        /// MutationObserver on the iframe's parent. Every step sits in try/catch, so a missing
        /// helper or a different page structure leaves the page as it is.
        /// </summary>
        private void OnPageFinished(string url)
        {
            // js interface to receive an event from iframe form that the form was closed
            // https://quickform.assetpayments.com/docs/index#customer_card_verification_page_closed

            String script = 
                 "javascript:(function() {" +
                   "if (typeof QuickForm !== 'undefined') {" +
                     "if ((QuickForm.addEventHelper != null) && ({}.toString.call(QuickForm.addEventHelper) === '[object Function]')) {" +
                       "const callback = function(event) {" +
                       "try {" +
                         "if ((event != null) && (typeof event !== 'undefined') && (typeof event.data !== 'undefined')) {" +
                           "var data = JSON.parse(event.data);" +
                           "if ((data != null) && (typeof data !== 'undefined') && (typeof data.action !== 'undefined')) {" +
                             "if (data.action == 'close_form') {" +
                               "CalveVia.formClosed();" +
                             "}" +
                           "}" +
                         "}" +
                       "} catch (e) {}};" +
                       "try {QuickForm.addEventHelper(window, 'message', callback);" +
                       "} catch (e) {}" +
                     "}" +
                   "}" +

                   "try {" +
                     "var iframeList = document.getElementsByTagName('iframe');" +
                     "if (iframeList.length > 0) {" +
                       "const iframe = iframeList[0];" +
                       "if ((iframe != null) && (typeof iframe !== 'undefined')) {" +
                         "try {" +
                           "if (typeof iframe.addEventListener !== 'undefined') {" +
                             "iframe.addEventListener('DOMNodeRemoved', function(event) {" +
                               "CalveVia.formRemoved();" +
                             "}, false);" +
                           "}" +
                         "} catch (e) {}" +
                         "try {" +
                           "const parent = iframe.parentNode;" +
                           "if ((parent != null) && (typeof parent !== 'undefined') && ('MutationObserver' in window)) {" +
                             "const obs = new MutationObserver(function(mutations) {" +
                               "for (const mutation of mutations) {" +
                                 "for (const el of mutation.removedNodes) {" +
                                   "if (el === iframe) {" +
                                     "obs.disconnect();" +
                                     "CalveVia.formRemoved();" +
                                   "}" +
                                 "}" +
                               "}" +
                             "});" +
                             "obs.observe(parent," +
                               "{ attributes: false, childList: true, subtree: false }" +
                             ");" +
                           "}" +
                         "} catch (e) {}" +
                       "}" +
                     "}" +
                   "} catch (e) {}" +
                 "})()";

            // EvaluateJavascript requires API 19; older versions run the script as a javascript:
            // URL instead.
            if ((int)Build.VERSION.SdkInt >= 19)
            {
                webView.EvaluateJavascript(script, null);
            }
            else
            {
                webView.LoadUrl(script);
            }
        }

        /// <summary>
        /// Cancel on the waiting view abandons the card and finishes the activity.
        /// </summary>
        private void OnButtonCancelClicked(object sender, EventArgs e)
        {
            setCardResult(Result.Canceled);
        }

        /// <summary>
        /// Back press sets Canceled before the base class handles navigation.
        /// </summary>
        protected override bool OnBackPressedLocal()
        {
            SetResult(Result.Canceled);
            return base.OnBackPressedLocal();
        }

        /// <summary>
        /// Lazily builds a repeating timer and attaches OnTimerElapsed once. The timer starts
        /// stopped, so callers set Interval and then call Start.
        /// </summary>
        private System.Timers.Timer Timer
        {
            get
            {
                if (mTimer == null)
                {
                    mTimer = new System.Timers.Timer { AutoReset = true };
                    mTimer.Elapsed += OnTimerElapsed;
                    mTimer.Stop();
                }

                return mTimer;
            }
        }

        /// <summary>
        /// Stops the timer so it raises no further ticks after the activity is destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            if (mTimer != null)
            {
                mTimer.Stop();
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Polls the transaction status, both on timer ticks and once directly from OnFormClosed;
        /// the result is handled on the UI thread. An error, a missing status or status code,
        /// Pending and Processing all return early and leave the timer running for the next tick.
        /// </summary>
        private async void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            PaymentImplementation paymentInstance = CalveVia.Online.App.Current.OrderApi.Payment as PaymentImplementation;

            var response = await paymentInstance.httpRequest<SendTransactionStatusRequest>(transactionRequestURL, HttpMethod.Get, null);

            RunOnUiThread(() =>
            {
                if (response.Item1 != null)
                {
                    return;
                }

                if (response.Item2?.Payment == null ||
                    String.IsNullOrEmpty(response.Item2.Payment.Status) ||
                    response.Item2.Payment.StatusCode == null
                   )
                {
                    return;
                }

                switch (response.Item2.Payment.StatusCode.Value)
                {
                    // An approved or authorized state with a payment token stores the card. It
                    // finishes with Ok only if the form has already closed; otherwise a later
                    // close finishes the activity. Without a token, polling continues.
                    case TransactionState.Approved:
                    case TransactionState.Authorized:
                        if (response.Item2.Card != null && !String.IsNullOrEmpty(response.Item2.Card.PaymentToken))
                        {
                            cardResult = new OrderPaymentMethodCard(response.Item2.Card);
                            if (isFormClosedSuccessfully || isFormClosed)
                            {
                                setCardResult(Result.Ok, cardResult);
                            }
                        }
                        else
                        {
                            return;
                        }
                        break;

                    case TransactionState.Pending:
                    case TransactionState.Processing:
                        return;

                    // Any other state cancels and finishes the activity.
                    default:
                        setCardResult(Result.Canceled);
                        break;
                }

                // Reached after a stored card or a cancel. Polling stops; if the card came before
                // the close, the close handlers finish with it.
                if (mTimer != null)
                {
                    mTimer.Stop();
                }
            });
        }

        /// <summary>
        /// Ok serializes the card into EXTRA_CARD, and any other result is set without data. Every
        /// call finishes the activity.
        /// </summary>
        private void setCardResult(Result result, OrderPaymentMethodCard card = null)
        {
            if (result == Result.Ok)
            {
                var returnIntent = new Intent();
                returnIntent.PutExtra(EXTRA_CARD, CalveVia.Online.Json.Utilities.SerializeObject(card));
                SetResult(Result.Ok, returnIntent);
            }
            else
            {
                SetResult(result);
            }

            Finish();
        }

        /// <summary>
        /// Has two entry paths: a flag from the return URL, or null from the JavaScript bridge.
        /// </summary>
        private void OnFormClosed(bool? result = null)
        {
            RunOnUiThread(() =>
            {
                // Return-URL path: success with a polled card finishes with Ok, success without a
                // card records isFormClosedSuccessfully, and failure cancels.
                if (result != null)
                {
                    if ((bool)result)
                    {
                        if (cardResult != null)
                        {
                            setCardResult(Result.Ok, cardResult);
                            return;
                        }

                        isFormClosedSuccessfully = true;
                    }
                    else
                    {
                        setCardResult(Result.Canceled);
                        return;
                    }

                    // On the first success, the form is hidden, the waiting view is shown and
                    // polling starts every 5 seconds (5000 ms). One poll runs immediately so the
                    // user does not wait a full interval.
                    if (Utilities.IsViewVisible(webView))
                    {
                        Utilities.SetViewVisible(webView, false);
                        Utilities.SetViewVisible(layoutModal, true);

                        Timer.Stop();
                        Timer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
                        Timer.Start();

                        OnTimerElapsed(null, null);
                    }
                    return;
                }

                // Bridge path: finishes at once if both a return-URL success and a card have
                // already been seen.
                if (isFormClosedSuccessfully && cardResult != null)
                {
                    setCardResult(Result.Ok, cardResult);
                    return;
                }

                // The first bridge close sets isFormClosed so the next approved poll finishes. It
                // starts polling only if the return-URL path has not already done so. Later
                // events, such as formRemoved after formClosed, do nothing.
                if (!isFormClosed)
                {
                    isFormClosed = true;

                    if (!isFormClosedSuccessfully)
                    {
                        Timer.Stop();
                        Timer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
                        Timer.Start();
                    }
                }
            });
        }

        /// <summary>
        /// Re-enables the timer only if it was running when the activity paused.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (mTimer != null && !mTimer.Enabled && wasTimerStarted)
            {
                mTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Suspends polling while paused and remembers whether it was running.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            wasTimerStarted = mTimer != null && mTimer.Enabled;

            if (wasTimerStarted)
            {
                mTimer.Enabled = false;
            }
        }
    }
}
