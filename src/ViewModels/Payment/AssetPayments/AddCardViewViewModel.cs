/*
 * Adds a payment card through a hosted payment form and a status poll. The first activation shows
 * the modal layout and creates a sale transaction that asks for a token. On success it builds a
 * status URL carrying the transaction id and emits the returned iframe HTML through IframeURL for
 * the view to load. The view reports navigation through OnPageStarted, OnPageFinished and
 * OnFormClosed, and the injected script signals form close or removal. A one-shot timer then polls
 * the status, keeps the card once it is approved or authorized, and emits it through _result only
 * after the form is known to be closed. Deactivation pauses the poll and reactivation resumes it.
 */
using System;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Web;
using Android.Webkit;
using CalveVia.Client.Models.Order;
using CalveVia.Client.OrderApi.CalveVia;
using CalveVia.Client.Payment.AssetPayments;
using CalveVia.Client.Views;
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.ViewModels.Payment.AssetPayments
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AddCardViewViewModel : BaseViewForResultViewModel<OrderPaymentModeCard>, ISupportsActivation
    {
        /// <summary>
        /// Milliseconds between status polls; OnFormClosed also subtracts it from the current time
        /// to make the first poll fire at once.
        /// </summary>
        public const int TIMER_REQUEST_INTERVAL = 5000;

        /// <summary>
        /// Exposed through ISupportsActivation; the constructor's WhenActivated block runs on each
        /// activation, and its disposable runs on deactivation.
        /// </summary>
        public new ViewModelActivator Activator { get; protected set; } = new ViewModelActivator();

        public ReactiveCommand<Unit, Unit> LayoutModalButtonCancelClickedCommand { get; }

        private bool isWebViewVisible;
        public bool IsWebViewVisible
        {
            get => isWebViewVisible;
            set => this.RaiseAndSetIfChanged(ref isWebViewVisible, value);
        }

        private bool isLayoutModalVisible;
        public bool IsLayoutModalVisible
        {
            get => isLayoutModalVisible;
            set => this.RaiseAndSetIfChanged(ref isLayoutModalVisible, value);
        }

        private Guid requestGuid = Guid.Empty;

        /// <summary>
        /// Plain subjects keep no last value, so the view must subscribe before createTransaction
        /// or OnPageFinished emits, or the value is lost.
        /// </summary>
        private readonly Subject<string> _iframeURL = new Subject<string>();
        public IObservable<string> IframeURL => _iframeURL.AsObservable();

        private readonly Subject<string> _javaScriptInject = new Subject<string>();
        public IObservable<string> JavaScriptInject => _javaScriptInject.AsObservable();

        /// <summary>
        /// Stays null until createTransaction succeeds; polling is only started after the iframe
        /// has been shown, so it is set by then.
        /// </summary>
        private string transactionRequestURL;

        public AddCardViewViewModel()
        {
            this.WhenActivated(
                d =>
                {
                    onActivated();
                    d(Disposable.Create(
                        () =>
                        {
                            onDeactivated();
                        }));
                });
            ToolbarLogoResource = Resource.Drawable.icon_payment_add;
            ToolbarTitle = App.Current.TranslateEngine.GetString("Card addition", "Payment method.Card");
            // Without a hardware back button, the toolbar back button is bound to the inverse of
            // IsLayoutModalVisible, so it is hidden while the modal layout shows.
            if (App.Current.HasBackButton)
                IsToolbarBackButtonVisible = true;
            else
                this.WhenAnyValue(x => x.IsLayoutModalVisible, x => !x).BindTo(this, x => x.IsToolbarBackButtonVisible);
            LayoutModalButtonCancelClickedCommand =
                ReactiveCommand.Create(
                    () =>
                    {
                        onLayoutModalButtonCancelClicked();
                    });
        }

        void onActivated()
        {
            // The transaction is created only once, so a second activation does not open a second
            // payment form.
            if (!wasStarted)
            {
                onStarted();
                wasStarted = true;
            }
            // Resumes a poll that was running when onDeactivated paused it.
            if (wasTimerStarted)
                startTimer();
        }

        void onDeactivated()
        {
            // Records whether a poll was pending and stops it while the view is inactive.
            wasTimerStarted = timerSubscriber != null;
            if (wasTimerStarted)
                cancelTimer();
        }

        public override bool UseBaseBackButtonProcessing => true;

        public override bool ProcessBackButtonPress()
        {
            // When the base does not handle the press, a failure result is emitted and false is
            // returned, so the press is not treated as consumed.
            if (base.ProcessBackButtonPress())
                return true;
            _result.OnNext((false, null));
            return false;
        }

        /// <summary>
        /// Set when the return URL reports success before any card token has arrived; a later poll
        /// or null close then completes with the card.
        /// </summary>
        bool isFormClosedSuccessfully = false;
        /// <summary>
        /// Set on the first close report with no outcome; from then on, an approved poll with a
        /// token completes at once.
        /// </summary>
        bool isFormClosed = false;

        bool wasStarted = false;
        bool wasTimerStarted = false;
        /// <summary>
        /// Stops pending or processing polls from re-arming once the window is gone.
        /// </summary>
        bool isWindowClosed = false;

        void onStarted()
        {
            IsWebViewVisible = false;
            IsLayoutModalVisible = true;

            createTransaction();
        }

        IDisposable timerSubscriber = null;

        void cancelTimer()
        {
            timerSubscriber?.Dispose();
            timerSubscriber = null;
        }

        /// <summary>
        /// The delay is reduced by the time already elapsed since dateTime. For example, a dateTime
        /// 2 s ago waits 3 s. At 5 s or more it fires immediately on the main-thread scheduler. A
        /// future dateTime gives a negative interval and keeps the full 5 s.
        /// </summary>
        void startTimer(DateTime? dateTime = null)
        {
            cancelTimer();
            var dateTimeNow = DateTime.UtcNow;
            TimeSpan? duration = TimeSpan.FromMilliseconds(TIMER_REQUEST_INTERVAL);
            if (dateTime != null)
            {
                var timeInterval = dateTimeNow - dateTime.Value;
                if (timeInterval >= duration.Value)
                    duration = null;
                else if (timeInterval.TotalMilliseconds > 0)
                    duration -= timeInterval;
            }
            timerSubscriber = 
                (
                    duration != null ?
                    Observable.Timer(duration.Value) :
                    Observable.Return(0L, RxApp.MainThreadScheduler)
                )
                .Subscribe(
                    _ =>
                    {
                        // Clearing the subscriber makes each poll one-shot, so onDeactivated sees
                        // no running timer between polls.
                        cancelTimer();
                        onTimerElapsed(DateTime.UtcNow);
                    });
        }

        /// <summary>
        /// GETs the transaction status and handles the reply on the UI thread, because it changes
        /// properties and emits results.
        /// </summary>
        async void onTimerElapsed(DateTime dateTimeNow)
        {
            var paymentInstance = App.Current.Configuration.OrderApi.Payment as PaymentImplementation;
            var (error, response) = await paymentInstance.httpRequest<SendTransactionStatusRequest>(transactionRequestURL, HttpMethod.Get, null, null);
            Views.Utilities.RunOnUiThread(
                () =>
                {
                    if (error != null)
                    {
                        // Only external errors are shown, but every error ends the flow with a
                        // failure result.
                        if (error.IsExternalError)
                        {
                            ShowError(error);
                        }
                        _result.OnNext((false, null));
                        SendClose(false);
                        return;
                    }
                    // An incomplete reply returns without re-arming, so polling stops until
                    // another startTimer call.
                    if (response == null || response.Payment == null ||
                        string.IsNullOrEmpty(response.Payment.Status) || response.Payment.StatusCode == null)
                    {
                        return;
                    }
                    switch (response.Payment.StatusCode.Value)
                    {
                        case TransactionState.Pending:
                        case TransactionState.Processing:
                            // Still in progress, so it polls again after a full interval unless
                            // the window was closed.
                            if (!isWindowClosed)
                                startTimer();
                            break;
                        case TransactionState.Approved:
                        case TransactionState.Authorized:
                            // An approved state without a token emits nothing and does not re-arm.
                            // With a token, the card is kept, and it is sent now only if the form
                            // has already closed; otherwise OnFormClosed sends it.
                            if (response.Card != null && !string.IsNullOrEmpty(response.Card.PaymentToken))
                            {
                                cardResult = new OrderPaymentModeCard(response.Card);
                                if (isFormClosedSuccessfully || isFormClosed)
                                {
                                    _result.OnNext((true, cardResult));
                                    SendClose(false);
                                }
                            }
                            break;
                        // Every other transaction state counts as failure.
                        default:
                            _result.OnNext((false, null));
                            SendClose(false);
                            break;
                    }
                });
        }

        OrderPaymentModeCard cardResult = null;

        void onLayoutModalButtonCancelClicked()
        {
            _result.OnNext((false, null));
            SendClose(false);
        }

        /// <summary>
        /// Posts a sale request in iframe mode with token creation and callback enabled, using the
        /// test amount and custom info, to the URL held in an Android string resource.
        /// </summary>
        async void createTransaction()
        {
            var paymentInstance = App.Current.Configuration.OrderApi.Payment as PaymentImplementation;

            var URL = ua.com.calvevia.online.PlatformUtilities.Context.GetString(Resource.String.assetPaymentsUrl);
            var request = new PaymentRequest
            {
                AssetPaymentsKey = paymentInstance.Key,
                ProcessingId = paymentInstance.ProcessingId,
                TransactionType = TransactionType.Sale,
                OperationMode = OperationMode.Iframe,
                Amount = paymentInstance.TestTransactionAmount,
                CustomMerchantInfo = paymentInstance.TestTransactionCustomInfo,
                Currency = paymentInstance.DefaultCurrency,
                Phone = App.Current.Preferences.PhoneNumber
            };
            var orderAPIInstance = App.Current.Configuration.OrderApi as OrderApiImplementation;
            // The merchant user id is set only when the order API is an OrderApiImplementation
            // with a ClientId value.
            if (orderAPIInstance?.ClientId != null)
            {
                request.MerchantInternalUserId = orderAPIInstance.ClientId.Value.ToString();
            }
            request.FirstName = App.Current.Preferences.UserName;
            request.Email = PaymentImplementation.generateEmail();
            request.CountryIso = App.Current.Configuration.CountryCode.ToLower();
            request.CreateToken = true;
            request.SendCallback = true;
            request.StatusUrl = paymentInstance.TransactionCallbackURL;
            request.ReturnUrl = PaymentImplementation.DefaultReturnURL;
            var (error, response) = await paymentInstance.httpRequest<PaymentResponse>(URL, request, null);
            if (error != null)
            {
                if (error.IsExternalError)
                {
                    ShowError(error);
                }
                _result.OnNext((false, null));
                SendClose(false);
                return;
            }

            // This check and the two after it share one pattern: show the response message as an
            // unknown error if there is one, otherwise a null error, then fail and close.
            if (string.IsNullOrEmpty(response?.TransactionState) || response?.TransactionStateCode == null)
            {
                ShowError(string.IsNullOrEmpty(response?.ResponseMessage) ?
                    null :
                    string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}", null), response?.ResponseMessage));
                _result.OnNext((false, null));
                SendClose(false);
                return;
            }
            
            string iframe = response?.HtmlIframeForm;
            if (string.IsNullOrEmpty(iframe))
            {
                ShowError(string.IsNullOrEmpty(response?.ResponseMessage) ?
                    null :
                    string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}", null), response?.ResponseMessage));
                _result.OnNext((false, null));
                SendClose(false);
                return;
            }

            var transactionId = response?.TransactionId;
            if (transactionId == null)
            {
                ShowError(string.IsNullOrEmpty(response?.ResponseMessage) ?
                    null :
                    string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}", null), response?.ResponseMessage));
                _result.OnNext((false, null));
                SendClose(false);
                return;
            }

            // Keeps any query keys already in the status URL and adds or replaces transactionId
            // with the new id.
            var uri = new UriBuilder(paymentInstance.TransactionRequestURL);
            var query = HttpUtility.ParseQueryString(uri.Query);
            query["transactionId"] = transactionId.ToString();
            uri.Query = query.ToString();
            transactionRequestURL = uri.ToString();

            // Swaps the modal layout for the web view and hands the iframe HTML to the view.
            Views.Utilities.RunOnUiThread(
                () =>
                {
                    if (string.IsNullOrEmpty(iframe))
                    {
                        _result.OnNext((false, null));
                        SendClose(false);
                    }
                    else
                    {
                        IsWebViewVisible = true;
                        IsLayoutModalVisible = false;
                        _iframeURL.OnNext(iframe);
                    }

                });
        }

        public void OnPageStarted(string url)
        {
            // The URL is lowercased, but DefaultReturnURL is compared as it stands. Any other URL
            // is ignored.
            if (!string.IsNullOrEmpty(url) && url.ToLower().StartsWith(PaymentImplementation.DefaultReturnURL))
            {
                try
                {
                    var uri = new Uri(url.ToLower());
                    var query = HttpUtility.ParseQueryString(uri.Query);
                    var result = query["result"];
                    // For example, a result parameter of SUCCESS becomes success after
                    // lowercasing, giving OnFormClosed(true); a missing or different value gives
                    // false.
                    OnFormClosed(!string.IsNullOrEmpty(result) && result.Equals("success", StringComparison.InvariantCultureIgnoreCase));
                    return;
                }
                catch (Exception)
                {
                }
                // Reached only when parsing the return URL throws, which ends the flow as a
                // failure.
                _result.OnNext((false, null));
                SendClose(false);
            }
        }

        public void OnPageFinished(string url)
        {
            #region JS injection into HTML
            // Hooks into the loaded page. If QuickForm.addEventHelper is a function, it listens
            // for window messages whose JSON action is close_form and calls the bridge's
            // formClosed. It also watches the first iframe for removal, through DOMNodeRemoved and
            // a MutationObserver on its parent, and calls formRemoved. Each step has its own
            // try/catch, so one missing piece does not stop the others.
            const string inject =
@"javascript:(
    function() {
        if (typeof QuickForm !== 'undefined') {
            if ((QuickForm.addEventHelper != null) && ({}.toString.call(QuickForm.addEventHelper) === '[object Function]')) {
                const callback =
                    function(event) {
                        //alert(""form.event="" + event);
                        try {
                            if ((event != null) && (typeof event !== 'undefined') && (typeof event.data !== 'undefined')) {
                                var data = JSON.parse(event.data);
                                if ((data != null) && (typeof data !== 'undefined') && (typeof data.action !== 'undefined')) {
                                    //alert(""form.event.action="" + data.action);
                                    if (data.action == 'close_form') {
                                        CalveVia.formClosed();
                                    }
                                }
                            }
                        } catch (e) {
                        }
                    };
                    try {
                        QuickForm.addEventHelper(
                            window,
                            'message',
                            callback);
                    } catch (e) {
                    }
                }
            }
            try {
                var iframeList = document.getElementsByTagName('iframe');
                if (iframeList.length > 0) {
                    const iframe = iframeList[0];
                    if ((iframe != null) && (typeof iframe !== 'undefined')) {
                        try {
                            if (typeof iframe.addEventListener !== 'undefined') {
                                iframe.addEventListener(
                                    'DOMNodeRemoved',
                                    function(event) {
                                        //alert(""DOMNodeRemoved.formRemoved"");
                                        CalveVia.formRemoved();
                                    },
                                    false);
                            }
                        } catch (e) {
                        }
                        try {
                            const parent = iframe.parentNode;
                            if ((parent != null) && (typeof parent !== 'undefined') && ('MutationObserver' in window)) {
                                const obs = 
                                    new MutationObserver(
                                        function(mutations) {
                                            for (const mutation of mutations) {
                                                for (const el of mutation.removedNodes) {
                                                    if (el === iframe) {
                                                        obs.disconnect();
                                                        //alert(""MutationObserver.formRemoved"");
                                                        CalveVia.formRemoved();
                                                    }
                                                }
                                            }
                                        }
                                    );
                                obs.observe(
                                    parent,
                                    { attributes: false, childList: true, subtree: false });
                            }
                        } catch (e) {
                        }
                    }
                }
            } catch (e) {
            }
        }
    )()";
            #endregion
            _javaScriptInject.OnNext(inject);
        }

        /// <summary>
        /// A true outcome completes at once if a card is already kept; otherwise it records success
        /// and falls through to the block below. A false outcome fails at once. A null outcome
        /// completes if success was recorded and a card is kept. Otherwise the first null sets
        /// isFormClosed and starts polling unless success was recorded, and later nulls are
        /// ignored.
        /// </summary>
        public void OnFormClosed(bool? result = null)
        {
            Views.Utilities.RunOnUiThread(
                () =>
                {
                    if (result != null)
                    {
                        if (result == true)
                        {
                            if (cardResult != null)
                            {
                                _result.OnNext((true, cardResult));
                                SendClose(false);
                                return;
                            }
                            isFormClosedSuccessfully = true;
                        }
                        else
                        {
                            _result.OnNext((false, null));
                            SendClose(false);
                            return;
                        }
                    }
                    else
                    {
                        if (isFormClosedSuccessfully && cardResult != null)
                        {
                            _result.OnNext((true, cardResult));
                            SendClose(false);
                            return;
                        }
                        if (!isFormClosed)
                        {
                            isFormClosed = true;
                            if (!isFormClosedSuccessfully)
                                startTimer();
                        }
                        return;
                    }
                    // Reached only from a true outcome with no card yet.
                    if (IsWebViewVisible)
                    {
                        IsWebViewVisible = false;
                        IsLayoutModalVisible = true;
                        // A start time one interval in the past makes startTimer fire the first
                        // poll immediately.
                        startTimer(DateTime.UtcNow.Subtract(TimeSpan.FromMilliseconds(TIMER_REQUEST_INTERVAL)));
                    }
                });
        }

        public override void OnWindowClosed()
        {
            base.OnWindowClosed();
            // A poll already in flight may still complete, but pending or processing states will
            // not re-arm.
            isWindowClosed = true;
            cancelTimer();
        }
    }
}
