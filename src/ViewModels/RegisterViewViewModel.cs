/*
 * Drives the phone-number screen used for registering and, in RecoverLoginData mode, for
 * recovering login data. Mode feeds reactive pipelines that set the toolbar title and the
 * visibility of the login button, drawer and back button. Send validates settings and the number,
 * shows a waiting modal, starts a 4-second timer that reveals a cancel button, and calls the order
 * API for the mode. The reply is applied on the UI thread only if its request id is still current.
 * On success the OTP screen opens.
 */
using CalveVia.Client.Models.Payment;
using CalveVia.Client.Views;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Reactive;
using System.Reactive.Linq;

namespace CalveVia.Client.ViewModels
{
    /// <summary>
    /// Opt-in serialization keeps only the JsonProperty members, PhoneNumber and Mode; the
    /// commands, the visibility flags and the pending request are not saved.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RegisterViewViewModel : BaseDraweredViewViewModel
    {
        /// <summary>
        /// Null Mode means plain registration; any value other than RecoverLoginData also takes the
        /// registration path in the switches below.
        /// </summary>
        public enum NonDefaultMode
        { 
            RecoverLoginData, 
            FinishRegister
        }

        [JsonProperty]
        public string PhoneNumber {
            get => _phoneNumber;
            set => this.RaiseAndSetIfChanged(ref _phoneNumber, value); }
        string _phoneNumber;

        [JsonProperty]
        public NonDefaultMode? Mode
        {
            get => mode;
            set => this.RaiseAndSetIfChanged(ref mode, value);
        }
        NonDefaultMode? mode;

        public bool IsLayoutCompanyVisible => 
            false;

        public string CompanyName => 
            null;

        public ReactiveCommand<Unit, Unit> LayoutCompanyClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonSendClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonLoginClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> LayoutModalButtonResendClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> LayoutModalButtonCancelClickedCommand { get; }

        /// <summary>
        /// Follows Mode: false in RecoverLoginData, true otherwise; it starts false until the first
        /// Mode value arrives.
        /// </summary>
        readonly ObservableAsPropertyHelper<bool> _isButtonLoginVisible;
        public bool IsButtonLoginVisible => _isButtonLoginVisible.Value;

        public bool IsLayoutModalVisible
        {
            get => _isLayoutModalVisible;
            set => this.RaiseAndSetIfChanged(ref _isLayoutModalVisible, value);
        }
        bool _isLayoutModalVisible;


        public bool IsLayoutModalButtonCancelVisible
        {
            get => _isLayoutModalButtonCancelVisible;
            set => this.RaiseAndSetIfChanged(ref _isLayoutModalButtonCancelVisible, value);
        }
        bool _isLayoutModalButtonCancelVisible;

        public bool IsLayoutModalButtonResendVisible
        {
            get => _isLayoutModalButtonResendVisible;
            set => this.RaiseAndSetIfChanged(ref _isLayoutModalButtonResendVisible, value);
        }
        bool _isLayoutModalButtonResendVisible;

        /// <summary>
        /// Id of the send whose reply is still awaited; Guid.Empty means none, so any reply that
        /// arrives is dropped.
        /// </summary>
        Guid requestGuid = Guid.Empty;

        const int TIMER_REQUEST_INTERVAL = 4000; //In milliseconds
        /// <summary>
        /// Subscription of the one-shot timer; null when no timer is pending.
        /// </summary>
        IDisposable timerSubscriber;

        public RegisterViewViewModel() : base()
        {
            LayoutCompanyClickedCommand = ReactiveCommand.Create(onLayoutCompanyClicked);
            ButtonSendClickedCommand = ReactiveCommand.Create(onButtonSendClicked);
            ButtonLoginClickedCommand = ReactiveCommand.Create(onButtonLoginClicked);

            LayoutModalButtonResendClickedCommand = ReactiveCommand.Create(onLayoutModalButtonResendClicked);
            LayoutModalButtonCancelClickedCommand = ReactiveCommand.Create(onLayoutModalButtonCancelClicked);

            {
                var obs = this.WhenAnyValue(x => x.Mode);

                _isButtonLoginVisible = obs
                .Select(x => !isRecoverLoginData(x))
                .ToProperty(this, x => x.IsButtonLoginVisible, initialValue: false);

                // Each Mode value, including the current one that WhenAnyValue emits at once,
                // resets the toolbar to that mode's default title and blanks the subtitle.
                _ = obs.Subscribe(x => { //When switching modes, tooblar page selected is reset to default value!!!
                    setToolbarValues(true);
                });

                // The drawer shows only outside RecoverLoginData and while no modal is up; for
                // example, registration with the modal open gives true && false = false.
                _ = obs.CombineLatest(this.WhenAnyValue(x => x.IsLayoutModalVisible), (mode, isLayoutModalVisible) => 
                    doShowActionBarMenu() && !isLayoutModalVisible)
                    .BindTo(this, x => x.IsToolbarDrawerVisible);

                // The back button is visible when the modal is hidden; while the modal is up it is
                // visible only if the app has a back button and cancel is offered. For example,
                // modal up, back button present and cancel still hidden gives false.
                _ = this.WhenAnyValue(x => x.IsLayoutModalVisible, x => x.IsLayoutModalButtonCancelVisible, 
                    (isLayoutModalVisible, isLayoutModalButtonCancelVisible) => 
                        !isLayoutModalVisible || 
                        App.Current.HasBackButton && isLayoutModalButtonCancelVisible)
                    .BindTo(this, x => x.IsToolbarBackButtonVisible);
            }
        }

        protected override void onDrawerViewModelChanged()
        {
            base.onDrawerViewModelChanged();

            var drawer = DrawerViewModel;
            if (drawer == null)
            {
                return;
            }

            // Hides the order, history, payment method and account buttons on the attached drawer;
            // with no drawer there is nothing to adjust.
            drawer.IsButtonNewOrderVisible = false;
            drawer.IsButtonCurrentOrdersVisible = false;
            drawer.IsButtonOrderHistoryVisible = false;
            drawer.IsButtonPaymentMethodVisible = false;
            drawer.IsButtonChangeAccountVisible = false;
        }

        /// <summary>
        /// Base handling comes first. An open modal then swallows the press and cancels only if the
        /// cancel button is shown, so a press before the timer fires does nothing. Recovery mode
        /// then closes the window. Returning false lets the default back action run.
        /// </summary>
        public override bool ProcessBackButtonPress() //returns true => event is handled and back button is ignored
        {
            if (base.ProcessBackButtonPress())
            {
                return true;
            }

            if (_isLayoutModalVisible) //There is an animated control in the way
            {
                if (_isLayoutModalButtonCancelVisible) //Process the action that cancels the animated control
                {
                    onLayoutModalButtonCancelClicked();
                }

                return true;
            }

            if (!doShowActionBarMenu())
            {
                SendClose(); //ask the main window to close
                return true;
            }

            return false;
        }


        public override void OnWindowClosed()
        {
            base.OnWindowClosed();

            // Stops a pending timer so it cannot reveal the cancel button after the window closes.
            cancelTimer();
        }


        static bool isRecoverLoginData(NonDefaultMode? mode) => mode == NonDefaultMode.RecoverLoginData;
        bool doShowActionBarMenu() => !isRecoverLoginData(mode);

        /// <summary>
        /// With isDefault true, the title is chosen by Mode and the subtitle is blanked; with
        /// false, the given title and subtitle are used as is.
        /// </summary>
        void setToolbarValues(bool isDefault, string title = null, string subtitle = null)
        {
            if (isDefault == true)
            {
                switch (mode)
                {
                    case NonDefaultMode.RecoverLoginData:
                        ToolbarTitle = App.Current.TranslateEngine.GetString("Password recovery", "Register");
                        break;

                    default:
                        ToolbarTitle = App.Current.TranslateEngine.GetString("Register");
                        break;
                }
            }
            else
            {
                ToolbarTitle = title;
            }
            ToolbarSubtitle = isDefault ? "" : subtitle;
        }



        void onLayoutCompanyClicked()
        {
        }

        void onButtonLoginClicked()
        {
            SendHideKeyboard();

            // Opens the login screen prefilled with the stored phone number and password.
            this.ShowView<LoginView, LoginViewViewModel>(
                new LoginViewViewModel()
                {
                    PhoneNumber = App.Current.Preferences.PhoneNumber,
                    Password = App.Current.Preferences.Password
                }, 
                true);
        }

        void onLayoutModalButtonResendClicked()
        {
            SendHideKeyboard();
        }

        void onLayoutModalButtonCancelClicked()
        {
            // Clearing the id makes the pending send's reply be ignored when it arrives.
            requestGuid = Guid.Empty;
            cancelTimer();

            // Hiding the modal first keeps the toolbar back button visible throughout. With the
            // modal up, a back button present and cancel shown, it is true; clearing cancel first
            // would drop it to false for a moment.
            IsLayoutModalVisible = false; // do this before next lines
            setToolbarValues(true);
            IsLayoutModalButtonCancelVisible = false; // do this Last
        }

        void cancelTimer()
        {
            // Can be called repeatedly; once the field is null the call does nothing.
            timerSubscriber?.Dispose();
            timerSubscriber = null;
        }

        void timerElapsed()
        {
            // Fires once, TIMER_REQUEST_INTERVAL after a send. It only offers the manual cancel
            // and leaves the request running.
            cancelTimer();

            // Show icon for manual cancel
            IsLayoutModalButtonCancelVisible = true;
        }

        /// <summary>
        /// async void means no caller awaits it, so sends can overlap; the request id decides which
        /// reply is applied.
        /// </summary>
        async void onButtonSendClicked()
        {
            SendHideKeyboard();

            // Settings are checked first; a null or failed result is shown and nothing else
            // happens.
            var resultTest = await LoginViewViewModel.CheckSettings();
            if (resultTest is null || !resultTest.IsOk)
            {
                ShowError(resultTest);
                return;
            }


            // Whitespace-only input counts as empty; the trimmed number is the one sent and passed
            // to the OTP screen.
            var phoneNumber = _phoneNumber?.Trim();
            if (String.IsNullOrEmpty(phoneNumber))
            {
                ShowError(String.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" is empty"), App.Current.TranslateEngine.GetString("Phone number", "Login")));
                return;
            }

            // A timer left from an earlier send is dropped before the new one starts.
            cancelTimer();

            IsLayoutModalVisible = true;

            setToolbarValues(false, App.Current.TranslateEngine.GetString("Waiting server response"), "");
            IsLayoutModalButtonResendVisible = false;
            IsLayoutModalButtonCancelVisible = false;

            AsyncResult result = null;
            CancellationToken? token = null;
            {
                var g = Guid.NewGuid();

                try
                {
                    var cancellationTokenSource = new CancellationTokenSource();
                    token = cancellationTokenSource.Token;
                    // Storing this send's id makes the reply of any earlier pending send stale.
                    requestGuid = g;

                    timerSubscriber = Observable.Timer(TimeSpan.FromMilliseconds(TIMER_REQUEST_INTERVAL), RxApp.MainThreadScheduler).Subscribe(x => timerElapsed());

                    switch (mode)
                    {
                        case NonDefaultMode.RecoverLoginData:
                            {
                                Client.OrderApi.ClientRecoverLoginDataParameters parameters = null;
                                // If the parameters cannot be prepared, an error result is
                                // produced and the API is not called.
                                if (!App.Current.Configuration.OrderApi.InsureClientRecoverLoginDataParameters(ref parameters)) //it's not successfull
                                {
                                    result = AsyncResult.CreateError(null, App.Current.TranslateEngine.GetString("Unknown error"));
                                    break;
                                }

                                parameters.PhoneNumber = phoneNumber;

                                result = await App.Current.Configuration.OrderApi.ClientRecoverLoginData(parameters, token);
                            }
                            break;

                        default:
                            {
                                Client.OrderApi.ClientRegisterParameters parameters = null;
                                if (!App.Current.Configuration.OrderApi.InsureClientRegisterParameters(ref parameters)) //it's not successfull
                                {
                                    result = AsyncResult.CreateError(null, App.Current.TranslateEngine.GetString("Unknown error"));
                                    break;
                                }

                                parameters.PhoneNumber = phoneNumber;

                                result = await App.Current.Configuration.OrderApi.ClientRegister(parameters, token);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    // An exception from preparing or sending becomes an error result with its
                    // message, so the UI step below still runs and closes the modal.
                    result = AsyncResult.CreateError<Client.OrderApi.ClientRegisterResult>(null,  String.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), e.Message));
                }

                Views.Utilities.RunOnUiThread(() =>
                {
                    //Ignore if this is not the last request that we do
                    if (!g.Equals(requestGuid))
                    {
                        return;
                    }
                    requestGuid = Guid.Empty;

                    // stop timer (in case still ticking)
                    cancelTimer();

                    // The error is shown unless the token reports cancellation. Result is cleared
                    // so that, once the modal is closed, the step below stops before navigating.
                    if (result is null || !result.IsOk)
                    {
                        if (!token.HasValue || !token.Value.IsCancellationRequested) //it's not cancelled
                        {
                            ShowError(result);
                        }

                        result = null;
                    }

                    // Closes the modal and resets the toolbar for both outcomes.
                    onLayoutModalButtonCancelClicked();

                    // NOW we can get out of here if we had an error sending the OTP.................
                    if (result is null)
                    {
                        return;
                    }

                    SendHideKeyboard();

                    // Opens the OTP screen with the same trimmed number and Mode, not as the top
                    // view.
                    this.ShowView<RegisterOTPView, RegisterOTPViewViewModel>(
                        new RegisterOTPViewViewModel() { PhoneNumber = phoneNumber, Mode = mode }, 
                        showAsTopView: false);

                    return;
                });
            }
        }
    }
}
