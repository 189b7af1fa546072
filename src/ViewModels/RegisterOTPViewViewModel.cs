/*
 * A view model for a screen that collects a phone number, a confirmation code, a password typed
 * twice and a name, and then registers the client, recovers login data or finishes registration,
 * depending on Mode. The send command validates the fields, asks OrderApi to supply a parameter
 * object and fills it in. It then shows a modal waiting layout and starts a timer that reveals a
 * cancel button. Finally it awaits the server call. The result is handled on the UI thread only if
 * requestGuid still matches that request. On success the client data is saved, settings are
 * loaded, the order is adjusted and the main view is opened.
 */
using CalveVia.Client.Views;
using System;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using CalveVia.Client.OrderApi;
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.ViewModels
{
    /// <summary>
    /// With opt-in serialization only PhoneNumber and Mode are written to JSON; the code, passwords
    /// and name are not persisted.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RegisterOTPViewViewModel : BaseViewViewModel
    {
        /// <summary>
        /// Delay in milliseconds before the modal cancel button appears during a request, so a user
        /// can abandon a request after 4 seconds.
        /// </summary>
        const int TIMER_REQUEST_INTERVAL = 4000;
        /// <summary>
        /// Identifies the request whose result may still be applied; Guid.Empty means none.
        /// Cancelling resets it, so a late reply no longer matches and is dropped.
        /// </summary>
        private Guid requestGuid = Guid.Empty;
        string _phoneNumber;
        RegisterViewViewModel.NonDefaultMode? mode = null;
        string _otp;
        string _password;
        string _repeatPassword;
        string _name;
        bool isButtonResendVisible = false;
        /// <summary>
        /// Backed by the Mode observable set up in the constructor; false only in FinishRegister
        /// mode.
        /// </summary>
        readonly ObservableAsPropertyHelper<bool> _isLayoutOTPVisible;
        bool isLayoutModalVisible = false;
        bool isLayoutModalButtonCancelVisible = false;
        /// <summary>
        /// Subscription to the cancel-button timer; null when no timer is pending.
        /// </summary>
        IDisposable timerSubscriber;
        
        [JsonProperty]
        public string PhoneNumber {
            get => _phoneNumber;
            set => this.RaiseAndSetIfChanged(ref _phoneNumber, value);
        }

        [JsonProperty]
        public RegisterViewViewModel.NonDefaultMode? Mode {
            get => mode;
            set => this.RaiseAndSetIfChanged(ref mode, value);
        }

        public string OTP {
            get => _otp;
            set => this.RaiseAndSetIfChanged(ref _otp, value);
        }

        public string Password {
            get => _password;
            set => this.RaiseAndSetIfChanged(ref _password, value);
        }

        public string RepeatPassword {
            get => _repeatPassword;
            set => this.RaiseAndSetIfChanged(ref _repeatPassword, value);
        }

        public string Name {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public bool IsLayoutNameVisible => true;

        /// <summary>
        /// The getter always returns null and the setter discards its value; the matching layout
        /// flags below report these fields as hidden, leaving only Name visible.
        /// </summary>
        public string FirstName { get => null; set { } }
        public bool IsLayoutFirstNameVisible => false;

        public string MiddleName { get => null; set { } }
        public bool IsLayoutMiddleNameVisible => false;

        public string LastName { get => null; set { } }
        public bool IsLayoutLastNameVisible => false;

        /// <summary>
        /// Translated label followed by the password length hint supplied by LoginViewViewModel.
        /// </summary>
        public string EntryPasswordPlaceholder =>
        App.Current.TranslateEngine.GetString("Password", "Login") + LoginViewViewModel.GetPasswordLengthRestrictionEditTextHint();

        public string EntryRepeatPasswordPlaceholder =>
        App.Current.TranslateEngine.GetString("Repeat password", "Register") + LoginViewViewModel.GetPasswordLengthRestrictionEditTextHint();

        public bool IsLayoutCompanyVisible => false;
        public string CompanyName => null;

        public ReactiveCommand<Unit, Unit> ButtonResendClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonSendClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> LayoutModalButtonCancelClickedCommand { get; }

        public bool IsButtonResendVisible {
            get => isButtonResendVisible;
            set => this.RaiseAndSetIfChanged(ref isButtonResendVisible, value);
        }

        public bool IsLayoutOTPVisible => _isLayoutOTPVisible.Value;

        public bool IsLayoutModalVisible {
            get => isLayoutModalVisible;
            set => this.RaiseAndSetIfChanged(ref isLayoutModalVisible, value);
        }

        public bool IsLayoutModalButtonCancelVisible {
            get => isLayoutModalButtonCancelVisible;
            set => this.RaiseAndSetIfChanged(ref isLayoutModalButtonCancelVisible, value);
        }

        /// <summary>
        /// Commands wrap the private handlers, and the toolbar starts with the default title for
        /// the current mode.
        /// </summary>
        public RegisterOTPViewViewModel() {
            ButtonResendClickedCommand = ReactiveCommand.Create(() => onButtonResendClicked());
            ButtonSendClickedCommand = ReactiveCommand.Create(() => onButtonSendClicked());
            LayoutModalButtonCancelClickedCommand = ReactiveCommand.Create(() => onLayoutModalButtonCancelClicked());

            setToolbarValues(true);

            // RaisePropertyChanged(nameof(IsLayoutOTPVisible)) when Mode changes:
            var modeWithoutOTP = this.WhenAnyValue(x => x.Mode).Select(x => !isFinishRegister());
            modeWithoutOTP.Subscribe(x => setToolbarValues(true));
            modeWithoutOTP.ToProperty(this, nameof(IsLayoutOTPVisible), out _isLayoutOTPVisible);

            // RaisePropertyChanged(nameof(IsToolbarBackButtonVisible)) when IsLayoutModalVisible or isLayoutModalButtonCancelVisible changes:
            this.WhenAnyValue(x => x.IsLayoutModalVisible, x => x.IsLayoutModalButtonCancelVisible, (isLayoutModalVisible, isLayoutModalButtonCancelVisible) =>
                !isLayoutModalVisible || (App.Current.HasBackButton & isLayoutModalButtonCancelVisible))
                .BindTo(this, x => x.IsToolbarBackButtonVisible);
        }

        /// <summary>
        /// Base handling runs first. While the modal is up the press is always consumed, but it
        /// cancels only once the cancel button is visible, so the user cannot leave before the
        /// timer fires.
        /// </summary>
        public override bool ProcessBackButtonPress() {
            if (base.ProcessBackButtonPress())
                return true;

            if (isLayoutModalVisible)
            {
                if (isLayoutModalButtonCancelVisible)
                    onLayoutModalButtonCancelClicked();
                return true;
            }

            return false;
        }

        public override bool UseBaseBackButtonProcessing => true;

        /// <summary>
        /// With isDefault the title comes from Mode: recovery, finishing, or plain register for
        /// null and any other value. The subtitle is cleared. Otherwise the given title and
        /// subtitle are shown.
        /// </summary>
        void setToolbarValues(bool isDefault, string title = null, string subtitle = null) {
            if (isDefault)
            {
                switch (mode)
                {
                    case RegisterViewViewModel.NonDefaultMode.RecoverLoginData:
                        ToolbarTitle = App.Current.TranslateEngine.GetString("Password recovery", "Register");
                        break;
                    case RegisterViewViewModel.NonDefaultMode.FinishRegister:
                        ToolbarTitle = App.Current.TranslateEngine.GetString("Finishing registration", "Register");
                        break;
                    default:
                        ToolbarTitle = App.Current.TranslateEngine.GetString("Register");
                        break;
                }
            }
            else
                ToolbarTitle = title;

            ToolbarSubtitle = isDefault ? "" : subtitle;
        }

        void cancelTimer() {
            timerSubscriber?.Dispose();
            timerSubscriber = null;
        }

        /// <summary>
        /// Fires once on the main thread, disposes its own subscription and offers the cancel
        /// button.
        /// </summary>
        void timerElapsed() {
            cancelTimer();
            IsLayoutModalButtonCancelVisible = true;
        }

        private void onButtonResendClicked()
        {
            SendHideKeyboard();
        }

        /// <summary>
        /// Also used after every completed request to restore the screen, since clearing
        /// requestGuid here makes any pending reply be ignored.
        /// </summary>
        private void onLayoutModalButtonCancelClicked() {
            requestGuid = Guid.Empty;
            cancelTimer();
            IsLayoutModalVisible = false;
            IsLayoutModalButtonCancelVisible = false;
            setToolbarValues(true);
        }

        /// <summary>
        /// Reports an error naming the field and returns false for null or empty input.
        /// </summary>
        bool checkName(string value, string fieldName) {
            if (string.IsNullOrEmpty(value)) {
                ShowError(string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" is empty"), fieldName));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: phone, code (skipped in
        /// FinishRegister mode), password length, repeat length, equality, then name. Values are
        /// trimmed first, so "abc " matches "abc".
        /// </summary>
        async void onButtonSendClicked() {
            SendHideKeyboard();

            var phoneNumber = _phoneNumber?.Trim();
            if (string.IsNullOrEmpty(phoneNumber)) {
                ShowError(string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" is empty"), App.Current.TranslateEngine.GetString("Phone number", "Login")));
                return;
            }

            bool doFinishRegister = isFinishRegister();

            var otp = _otp?.Trim();
            if (!doFinishRegister && string.IsNullOrEmpty(otp)) {
                ShowError(string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" is empty"), App.Current.TranslateEngine.GetString("Confirmation code", "Register")));
                return;
            }

            var password = _password?.Trim();
            if (!LoginViewViewModel.CheckPasswordLength(this, password, App.Current.TranslateEngine.GetString("Password", "Login")))
                return;

            var repeatPassword = _repeatPassword?.Trim();
            if (!LoginViewViewModel.CheckPasswordLength(this, repeatPassword, App.Current.TranslateEngine.GetString("Repeat password", "Register")))
                return;

            if (!password.Equals(repeatPassword))
            {
                ShowError(App.Current.TranslateEngine.GetString("Passwords aren't equal"));
                return;
            }

            var nameProvided = _name?.Trim();

            IClientOTPPasswordParameters parameters = null;
            // FinishRegister falls into the default branch too, using register parameters with
            // DoFinishRegister set.
            switch (mode)
            {
                case RegisterViewViewModel.NonDefaultMode.RecoverLoginData:
                    ClientRecoverLoginDataOTPParameters recoverLoginDataOTPParams = null;
                    // The OrderApi fills the ref argument; a false return is reported as an
                    // unknown error.
                    if (!App.Current.Configuration.OrderApi.InsureClientRecoverLoginDataOTPParameters(ref recoverLoginDataOTPParams))
                    {
                        ShowError(App.Current.TranslateEngine.GetString("Unknown error"));
                        return;
                    }

                    parameters = recoverLoginDataOTPParams;
                    break;

                default: // RegisterViewViewModel.NonDefaultMode.None:
                    if (!checkName(nameProvided, App.Current.TranslateEngine.GetString("Name", "Settings")))
                        return;

                    ClientRegisterOTPParameters registerOTPParams = null;
                    if (!App.Current.Configuration.OrderApi.InsureClientRegisterOTPParameters(ref registerOTPParams))
                    {
                        ShowError(App.Current.TranslateEngine.GetString("Unknown error"));
                        return;
                    }

                    // Only the CalveVia-specific parameter subtype carries the DoFinishRegister
                    // flag; other subtypes are sent without it.
                    if (registerOTPParams is CalveVia.Client.OrderApi.CalveVia.ClientRegisterOTPParameters calveViaRegisterOTPParams)
                        calveViaRegisterOTPParams.DoFinishRegister = doFinishRegister;

                    registerOTPParams.Name = nameProvided;
                    parameters = registerOTPParams;
                    break;
            }

            // Both switch branches either set parameters or return, so it is non-null here.
            parameters.PhoneNumber = phoneNumber;
            parameters.OTP = otp;
            parameters.Password = password;

            // Any earlier timer is disposed before a new one starts. The modal opens with the
            // cancel button hidden until timerElapsed shows it.
            cancelTimer();
            IsLayoutModalVisible = true;
            setToolbarValues(false, App.Current.TranslateEngine.GetString("Waiting server response"), "");
            IsLayoutModalButtonCancelVisible = false;

            AsyncResult result = null;
            CancellationToken? token = null;
            // Captured locally so the UI-thread continuation can tell whether this request is
            // still current.
            var guid = Guid.NewGuid();

            try
            {
                var tokenSource = new CancellationTokenSource();
                token = tokenSource.Token;
                requestGuid = guid;

                timerSubscriber = Observable.Timer(TimeSpan.FromMilliseconds(TIMER_REQUEST_INTERVAL), RxApp.MainThreadScheduler).Subscribe(x => timerElapsed());

                switch (mode)
                {
                    case RegisterViewViewModel.NonDefaultMode.RecoverLoginData:
                        result = await App.Current.Configuration.OrderApi.ClientRecoverLoginDataOTP(parameters as ClientRecoverLoginDataOTPParameters, token);
                        break;
                    default: // RegisterViewViewModel.NonDefaultMode.None:
                        result = await App.Current.Configuration.OrderApi.ClientRegisterOTP(parameters as ClientRegisterOTPParameters, token);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions become an error result, so the continuation below always runs and
                // reports them.
                result = AsyncResult.CreateError<ClientRegisterOTPResult>(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), ex.Message));
            }

            Views.Utilities.RunOnUiThread(async () => {
                // A mismatch means the user cancelled or a newer request replaced this one.
                if (!guid.Equals(requestGuid))
                    return; // request canceled

                requestGuid = Guid.Empty;
                cancelTimer();

                if (result == null || !result.IsOk)
                {
                    // An error is shown unless the token reports cancellation; either way result
                    // is nulled, so the method stops after the modal is reset.
                    if (!(token?.IsCancellationRequested is true))
                        ShowError(result);

                    result = null;
                }
                
                // Hides the modal and restores the default toolbar on both success and failure.
                onLayoutModalButtonCancelClicked();
                
                if (result == null)
                    return; // request canceled

                // The result is cast to the type matching the parameters chosen by mode before
                // saving.
                switch (mode)
                {
                    case RegisterViewViewModel.NonDefaultMode.RecoverLoginData:
                        App.Current.Configuration.OrderApi.SaveClientData(parameters as ClientRecoverLoginDataOTPParameters, result as ClientRecoverLoginDataOTPResult);
                        break;
                    default: // RegisterViewViewModel.NonDefaultMode.None:
                        App.Current.Configuration.OrderApi.SaveClientData(parameters as ClientRegisterOTPParameters, result as ClientRegisterOTPResult);
                        break;
                }

                result = null;

                try
                {
                    var tokenSource = new CancellationTokenSource();
                    token = tokenSource.Token;

                    // Settings are loaded after the client data is saved. On failure the error is
                    // shown and the user stays on this screen.
                    result = await App.Current.Configuration.OrderApi.Settings(token);
                }
                catch (Exception ex)
                {
                    result = AsyncResult.CreateError(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), ex.Message));
                }

                if (result == null || !result.IsOk)
                {
                    ShowError(result);
                    return;
                }

                Views.Utilities.RunOnUiThread(() => {
                    // When finishing registration with no order id, the car type and payment
                    // method are checked. In every other case the order is cleared before the main
                    // view is shown.
                    if (doFinishRegister && string.IsNullOrEmpty(App.Current.Order.Id))
                    {
                        App.Current.Order?.CheckStandardCarType();
                        App.Current.Order?.CheckPaymentMethod();
                    }
                    else
                        App.Current.Order?.Clear();

                    ShowView<MainView, MainViewViewModel>(new MainViewViewModel());
                });
            });
        }

        /// <summary>
        /// True only for FinishRegister; null and every other mode give false.
        /// </summary>
        static bool isFinishRegister(RegisterViewViewModel.NonDefaultMode? mode)
        {
            switch (mode)
            {
                case RegisterViewViewModel.NonDefaultMode.FinishRegister:
                    return true;
                default:
                    return false;
            }
        }

        bool isFinishRegister() => isFinishRegister(mode);

        /// <summary>
        /// Disposes the pending timer so timerElapsed cannot fire after the window is gone.
        /// </summary>
        public override void OnWindowClosed() {
            base.OnWindowClosed();
            cancelTimer();
        }
    }
}
