/*
 * Drives the login screen: it keeps the entered phone number and password, checks them, and
 * fetches the API URL through a settings request until one succeeds. It then calls the order API's
 * client login and opens either the OTP registration screen or the main screen. Each activation
 * runs onStarted, which may try one automatic login from stored values or configured login
 * parameters. While a login is pending, a modal overlay is shown, and a 4000 ms timer reveals its
 * cancel button. A per-request Guid in requestGuid lets cancel, or a newer login, drop a stale
 * result. Two static flags are shared by every instance: one marks the automatic login as done,
 * the other marks the settings as retrieved.
 */
using Android.Text;
using CalveVia.Client.Json;
using CalveVia.Client.Models.Order;
using CalveVia.Client.OrderApi;
using CalveVia.Client.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.CurrentActivity;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalveVia.Client.ViewModels
{
    /// <summary>
    /// OptIn limits JSON serialization to members marked JsonProperty, which here are PhoneNumber,
    /// Password, IsChange and DoStart. Computed display properties and request state are left out.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class LoginViewViewModel : BaseDraweredViewViewModel, ISupportsActivation
    {
        /// <summary>
        /// Delay in milliseconds, counted from the start of a login request, before timerElapsed
        /// shows the overlay's cancel button. Until then, the back button is swallowed and the
        /// overlay cannot be dismissed.
        /// </summary>
        public const int TIMER_REQUEST_INTERVAL = 4000;

        /// <summary>
        /// Number of trailing characters compared between the entered and the saved phone number.
        /// For example, "000123456789" and "123456789" both end in "123456789", so they count as
        /// the same number whatever the prefix.
        /// </summary>
        private const int PHONE_NUMBER_CHECK_SAME_MINIMAL_LENGTH = 9;

        public ViewModelActivator Activator { get; protected set; }

        /// <summary>
        /// Static, so the flag is shared across all LoginViewViewModel instances. onStarted sets it
        /// after its first run, which blocks any later automatic login. Only setting DoStart to
        /// true clears it again.
        /// </summary>
        private static bool wasAutomaticLoginPerformed = false;

        private string _phoneNumber = null;

        [JsonProperty]
        public string PhoneNumber
        {
            get
            {
                return _phoneNumber;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _phoneNumber, value);
            }
        }

        private string _password = null;

        [JsonProperty]
        public string Password
        {
            get
            {
                return _password;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _password, value);
            }
        }

        public bool IsLayoutCompanyVisible
        {
            get
            {
                return false;
            }
        }

        public string CompanyName
        {
            get
            {
                return null;
            }
        }

        public bool IsButtonForgotPasswordVisible
        {
            get
            {
                return true;
            }
        }

        public bool IsButtonRegisterVisible
        {
            get
            {
                return true;
            }
        }

        private bool isChange = false;

        [JsonProperty]
        public bool IsChange
        {
            private get
            {
                return isChange;
            }

            // Refreshing the toolbar with !IsLayoutModalVisible keeps the "Waiting server
            // response" title while a request is pending. When no request is pending, it switches
            // between the Login title and the Change account title.
            set
            {
                if (isChange != value)
                {
                    isChange = value;
                    setToolbarValues(!IsLayoutModalVisible);
                }
            }
        }

        private bool doStart = false;

        [JsonProperty]
        public bool DoStart
        {
            private get
            {
                return doStart;
            }

            // Setting DoStart to true re-arms automatic login, so the next activation runs
            // onStarted's attempt again. Setting it to false only stores the value.
            set
            {
                if (doStart != value)
                {
                    doStart = value;
                    if (doStart)
                        wasAutomaticLoginPerformed = false;
                }
            }
        }

        /// <summary>
        /// Fed in the constructor from a constant false observable, so the placeholder always holds
        /// the translated "Phone number" text.
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> _entryUsernamePlaceholder;

        public string EntryUsernamePlaceholder
        {
            get
            {
                return _entryUsernamePlaceholder.Value;
            }
        }

        private readonly ObservableAsPropertyHelper<int> _entryUsernameImageResource;

        public int EntryUsernameImageResource
        {
            get
            {
                return _entryUsernameImageResource.Value;
            }
        }

        private readonly ObservableAsPropertyHelper<InputTypes> _entryUsernameKeyboard;

        public InputTypes EntryUsernameKeyboard
        {
            get
            {
                return _entryUsernameKeyboard.Value;
            }
        }

        /// <summary>
        /// Recomputed on every read from the current configuration. For example, a minimum of 6 and
        /// a maximum of 20 append the hint " (6-20 symbols)", after translation of the template.
        /// With no limits, nothing is appended.
        /// </summary>
        public string EntryPasswordPlaceholder
        {
            get
            {
                return App.Current.TranslateEngine.GetString("Password", "Login") + GetPasswordLengthRestrictionEditTextHint();
            }
        }

        private readonly ObservableAsPropertyHelper<string> _buttonLoginText;

        public string ButtonLoginText
        {
            get
            {
                return _buttonLoginText.Value;
            }
        }

        private readonly ObservableAsPropertyHelper<int> _buttonLoginImageResource;

        public int ButtonLoginImageResource
        {
            get
            {
                return _buttonLoginImageResource.Value;
            }
        }

        /// <summary>
        /// Visibility of the waiting overlay shown during login. The constructor binds it inversely
        /// to the drawer toolbar button, and it also gates the toolbar back button.
        /// </summary>
        private bool isLayoutModalVisible = false;

        public bool IsLayoutModalVisible
        {
            get
            {
                return isLayoutModalVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isLayoutModalVisible, value);
            }
        }

        private bool isLayoutModalButtonCancelVisible = false;

        public bool IsLayoutModalButtonCancelVisible
        {
            get
            {
                return isLayoutModalButtonCancelVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref isLayoutModalButtonCancelVisible, value);
            }
        }

        /// <summary>
        /// Identifies the login currently awaited. Guid.Empty means none. A completion whose own
        /// guid differs from this value is ignored.
        /// </summary>
        private Guid requestGuid = Guid.Empty;

        /// <summary>
        /// Subscription to the pending cancel-button timer. It is disposed and cleared only through
        /// cancelTimer.
        /// </summary>
        private IDisposable timerSubscriber;

        public ReactiveCommand<Unit, Unit> LayoutCompanyClickedCommand { get; }

        public ReactiveCommand<Unit, Unit> ButtonLoginClickedCommand { get; }

        public ReactiveCommand<Unit, Unit> ButtonForgotPasswordClickedCommand { get; }

        public ReactiveCommand<Unit, Unit> ButtonRegisterClickedCommand { get; }

        public ReactiveCommand<Unit, Unit> LayoutModalButtonCancelClickedCommand { get; }

        /// <summary>
        /// Static and volatile, and set only after a successful settings fetch has stored ApiUrl.
        /// After that, CheckSettings returns success without making a request.
        /// </summary>
        private static volatile bool isSettingsRetrieved = false;

        public LoginViewViewModel()
        {
            Activator = new ViewModelActivator();

            // The activation callback runs onStarted each time the view activates. The static flag
            // inside onStarted limits the actual automatic login to once.
            this.WhenActivated(disposables =>
            {
                onStarted();
            });

            LayoutCompanyClickedCommand = ReactiveCommand.Create(onLayoutCompanyClicked);
            ButtonLoginClickedCommand = ReactiveCommand.Create(onButtonLoginClicked);
            ButtonForgotPasswordClickedCommand = ReactiveCommand.Create(onButtonForgotPasswordClicked);
            ButtonRegisterClickedCommand = ReactiveCommand.Create(onButtonRegisterClicked);
            LayoutModalButtonCancelClickedCommand = ReactiveCommand.Create(onLayoutModalButtonCancelClicked);

            setToolbarValues(true);

            // A constant false, so each Select below always takes its second branch: the phone
            // icon, the phone keyboard, the phone placeholder, the Login text and the arrow icon.
            var isCompanyRequested = Observable.Return(false);

            _entryUsernameImageResource = isCompanyRequested
                .Select(x => x ? Resource.Drawable.ic_map_marker_sello_black_24dp : Resource.Drawable.ic_phone_black_24dp)
                .ToProperty(this, x => x.EntryUsernameImageResource);

            _entryUsernameKeyboard = isCompanyRequested
                .Select(x => x ? InputTypes.ClassNumber : InputTypes.ClassPhone)
                .ToProperty(this, x => x.EntryUsernameKeyboard);

            _entryUsernamePlaceholder = isCompanyRequested
                .Select(x => x ? App.Current.TranslateEngine.GetString("Id", "Login.Company") : App.Current.TranslateEngine.GetString("Phone number", "Login"))
                .ToProperty(this, x => x.EntryUsernamePlaceholder);

            _buttonLoginText = isCompanyRequested
                .Select(x => x ? App.Current.TranslateEngine.GetString("Search") : App.Current.TranslateEngine.GetString("Login"))
                .ToProperty(this, x => x.ButtonLoginText);

            _buttonLoginImageResource = isCompanyRequested
                .Select(x => x ? Resource.Drawable.ic_magnify_white_36dp : Resource.Drawable.ic_arrow_right_white_36dp)
                .ToProperty(this, x => x.ButtonLoginImageResource);

            // Hides the drawer button while the waiting overlay is up.
            this.WhenAnyValue(x => x.IsLayoutModalVisible, isLayoutModalVisible => !isLayoutModalVisible).BindTo(this, x => x.IsToolbarDrawerVisible);
            // The back button appears only while the overlay is visible, its cancel button is
            // visible, and the app has a back button. With the overlay hidden, it is always false.
            this.WhenAnyValue(x => x.IsLayoutModalVisible, x => x.IsLayoutModalButtonCancelVisible, (isLayoutModalVisible, isLayoutModalButtonCancelVisible) => isLayoutModalVisible ? (App.Current.HasBackButton & isLayoutModalButtonCancelVisible) : false).BindTo(this, x => x.IsToolbarBackButtonVisible);
        }

        /// <summary>
        /// Hides the order-related and account buttons in the drawer for the login screen. If no
        /// drawer view model is attached yet, it does nothing.
        /// </summary>
        protected override void onDrawerViewModelChanged()
        {
            base.onDrawerViewModelChanged();

            DrawerViewModel drawerViewModel = DrawerViewModel;
            if (drawerViewModel == null)
                return;

            drawerViewModel.IsButtonNewOrderVisible = false;
            drawerViewModel.IsButtonCurrentOrdersVisible = false;
            drawerViewModel.IsButtonOrderHistoryVisible = false;
            drawerViewModel.IsButtonPaymentMethodVisible = false;
            drawerViewModel.IsButtonChangeAccountVisible = false;
        }

        public override bool ProcessBackButtonPress()
        {
            // The base handling gets the first chance to consume the press.
            if (base.ProcessBackButtonPress())
                return true;

            // While the overlay is visible, the press is always consumed. It cancels the wait only
            // once the cancel button is shown, so during the first TIMER_REQUEST_INTERVAL the
            // press is swallowed.
            if (isLayoutModalVisible)
            {
                if (isLayoutModalButtonCancelVisible)
                    onLayoutModalButtonCancelClicked();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the range text from the configured limits. Min 6 and max 20 give "6-20", only min
        /// 6 gives "6", only max 20 gives "20", and neither gives null.
        /// </summary>
        public static string GetPasswordLengthRestrictionString()
        {
            if (App.Current.Configuration.OrderApi.MinimumPasswordLength != null || App.Current.Configuration.OrderApi.MaximumPasswordLength != null)
                return (App.Current.Configuration.OrderApi.MinimumPasswordLength == null ? "" : App.Current.Configuration.OrderApi.MinimumPasswordLength.Value.ToString()) + ((App.Current.Configuration.OrderApi.MinimumPasswordLength != null && App.Current.Configuration.OrderApi.MaximumPasswordLength != null) ? "-" : "") + (App.Current.Configuration.OrderApi.MaximumPasswordLength == null ? "" : App.Current.Configuration.OrderApi.MaximumPasswordLength.Value.ToString());

            return null;
        }

        /// <summary>
        /// Wraps the range in the translated " ({0} symbols)" template, for example " (6-20
        /// symbols)". With no limits it returns an empty string, so the placeholder shows no hint.
        /// </summary>
        public static string GetPasswordLengthRestrictionEditTextHint()
        {
            string passwordLengthRestrictionString = GetPasswordLengthRestrictionString();
            return string.IsNullOrEmpty(passwordLengthRestrictionString) ? string.Empty : $" ({(string.Format(App.Current.TranslateEngine.GetString("{0} symbols", "Login"), passwordLengthRestrictionString))})";
        }

        /// <summary>
        /// Static and reusable by other view models. It reports through viewModel.ShowError when a
        /// view model is given, and it returns false for an empty password or a length outside the
        /// configured limits. For example, with a minimum of 6, "abc" (length 3) fails and the
        /// message cites "6-20". Both limits are inclusive.
        /// </summary>
        public static bool CheckPasswordLength(BaseViewViewModel viewModel, string password, string editTextHint)
        {
            if (string.IsNullOrEmpty(password))
            {
                viewModel?.ShowError($"{string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" is empty"), editTextHint)}");
                return false;
            }

            int passwordLength = password.Length;
            if ((App.Current.Configuration.OrderApi.MinimumPasswordLength != null && passwordLength < App.Current.Configuration.OrderApi.MinimumPasswordLength.Value) || (App.Current.Configuration.OrderApi.MaximumPasswordLength != null && passwordLength > App.Current.Configuration.OrderApi.MaximumPasswordLength.Value))
            {
                viewModel?.ShowError($"{string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" contains a string with invalid length. Valid length is {1} symbols", "Login"), editTextHint, GetPasswordLengthRestrictionString())}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// isDefault false shows the waiting title. Otherwise the title depends on isChange. The
        /// subtitle is always cleared.
        /// </summary>
        private void setToolbarValues(bool isDefault)
        {
            ToolbarTitle = isDefault ? (isChange ? App.Current.TranslateEngine.GetString("Change account", "Settings") : App.Current.TranslateEngine.GetString("Login")) : App.Current.TranslateEngine.GetString("Waiting server response");
            ToolbarSubtitle = null;
        }

        /// <summary>
        /// The automatic login runs only with a non-empty phone number and outside change-account
        /// mode. A typed password leads to a password login with null parameters. Without one, the
        /// login proceeds only if FillClientLoginParameters supplies parameters, and it then takes
        /// the finish-registration path. The flag is set at the end even when no login was
        /// attempted.
        /// </summary>
        private void onStarted()
        {
            if (wasAutomaticLoginPerformed)
                return;

            string phoneNumber = _phoneNumber?.Trim();
            if (!string.IsNullOrEmpty(phoneNumber) && !isChange)
            {
                ClientLoginParameters parameters = null;
                bool hasPassword = false;

                string password = _password?.Trim();
                if (!string.IsNullOrEmpty(password))
                    hasPassword = true;
                else if (App.Current.Configuration.OrderApi.FillClientLoginParameters(ref parameters))
                    hasPassword = true;

                if (hasPassword)
                    login(parameters);
            }

            wasAutomaticLoginPerformed = true;
        }

        private void cancelTimer()
        {
            // Can be called repeatedly: a null subscriber is skipped, and the field is cleared
            // after disposal.
            timerSubscriber?.Dispose();
            timerSubscriber = null;
        }

        /// <summary>
        /// Runs on the main thread scheduler after the interval. Showing the cancel button also
        /// enables the toolbar back button through the constructor binding.
        /// </summary>
        private void timerElapsed()
        {
            cancelTimer();
            IsLayoutModalButtonCancelVisible = true;
        }

        /// <summary>
        /// Passes the current phone number to the register screen. Only RecoverLoginData sets Mode
        /// and shows the view with doUpdateOnly false. A null mode shows it with doUpdateOnly true.
        /// </summary>
        private void showRegisterView(RegisterViewViewModel.NonDefaultMode? mode = null)
        {
            SendHideKeyboard();

            RegisterViewViewModel registerViewModel = new RegisterViewViewModel
            {
                PhoneNumber = _phoneNumber
            };

            bool doUpdateOnly = false;
            switch (mode)
            {
                case RegisterViewViewModel.NonDefaultMode.RecoverLoginData:
                    registerViewModel.Mode = mode;
                    break;
                default:
                    doUpdateOnly = true;
                    break;
            }

            ShowView<Views.RegisterView, RegisterViewViewModel>(registerViewModel, doUpdateOnly);
        }

        private void onButtonRegisterClicked()
        {
            showRegisterView();
        }

        private void onButtonForgotPasswordClicked()
        {
            showRegisterView(RegisterViewViewModel.NonDefaultMode.RecoverLoginData);
        }

        private void onLayoutCompanyClicked()
        {
        }

        /// <summary>
        /// Requests the settings URL, built from an Android string resource formatted with
        /// TaxiServiceId and ProtocolName, with a 10-second timeout. Success requires a JSON object
        /// whose "success" field is true and whose "url" field is non-empty. That URL becomes
        /// OrderApi.ApiUrl. A non-success HTTP status returns an error carrying the status code,
        /// JSON failures become parse errors, and any other exception is logged and reported as a
        /// network error.
        /// </summary>
        public static async Task<AsyncResult> CheckSettings()
        {
            if (isSettingsRetrieved)
                return AsyncResult.CreateSuccess();

            try
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                CancellationToken? cancellationToken = cancellationTokenSource.Token;
                try
                {
                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(10);

                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, string.Format(ua.com.calvevia.online.PlatformUtilities.Context.GetString(Resource.String.settingsUrl), App.Current.Configuration.TaxiServiceId, App.Current.Configuration.OrderApi.ProtocolName));

                    // ResponseHeadersRead completes once the headers arrive. The body is read
                    // separately below.
                    HttpResponseMessage httpResponse = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken ?? CancellationToken.None);
                    cancellationToken?.ThrowIfCancellationRequested();

                    if (!httpResponse.IsSuccessStatusCode)
                        return AsyncResult.CreateError(null, null, null, true, httpResponse.StatusCode, httpResponse.ReasonPhrase);

                    string responseString = await httpResponse.Content.ReadAsStringAsync();
                    cancellationToken?.ThrowIfCancellationRequested();

                    if (string.IsNullOrEmpty(responseString))
                        return AsyncResult.CreateError(message: App.Current.TranslateEngine.GetString("Parse error"), developerMessage: "empty response");

                    // Malformed JSON, or JSON that is not an object, throws a JsonException that
                    // the inner catch turns into a parse error.
                    JObject jsonMain = JObject.Parse(responseString);
                    if (jsonMain == null || !jsonMain.HasValues)
                        return AsyncResult.CreateError(message: App.Current.TranslateEngine.GetString("Parse error"), developerMessage: "empty object");

                    bool? successValue = null;
                    int? code = null;
                    string message = null;
                    string url = null;

                    foreach (KeyValuePair<string, JToken> jsonPair in jsonMain)
                    {
                        // Keys are lowercased, so "Success" and "URL" match too. Unknown keys are
                        // ignored.
                        string key = jsonPair.Key.ToLower();

                        if (key.Equals("success"))
                        {
                            // An unparsable "success" or "code" value aborts the fetch with that
                            // field named in the error.
                            if (!Json.Utilities.ParseBoolean(jsonPair.Value, ref successValue))
                                return AsyncResult.CreateError(message: $"{string.Format(App.Current.TranslateEngine.GetString("Parse error: {0}"), string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" contains invalid data"), key))}");
                        }
                        else if (key.Equals("message"))
                            Json.Utilities.ParseString(jsonPair.Value, ref message);
                        else if (key.Equals("code"))
                        {
                            if (!Json.Utilities.ParseInteger(jsonPair.Value, ref code))
                                return AsyncResult.CreateError(message: $"{string.Format(App.Current.TranslateEngine.GetString("Parse error: {0}"), string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" contains invalid data"), key))}");
                        }
                        else if (key.Equals("url"))
                        {
                            // The URL is trimmed only when it parsed and is non-empty. A
                            // whitespace-only value therefore becomes empty and fails the check
                            // below.
                            if (Json.Utilities.ParseString(jsonPair.Value, ref url) && !string.IsNullOrEmpty(url))
                                url = url.Trim();
                        }
                    }

                    // The checks run in order: "success" missing, then false, then an empty url.
                    // Each produces its own error.
                    if (successValue == null)
                        return AsyncResult.CreateError(message: $"{string.Format(App.Current.TranslateEngine.GetString("Parse error: {0}"), string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" is not found"), "success"))}");

                    if (!successValue.Value)
                        return AsyncResult.CreateError(message: $"{string.Format(App.Current.TranslateEngine.GetString("Parse error: {0}"), string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" contains invalid data"), "success"))}", developerMessage: "false");

                    if (string.IsNullOrEmpty(url))
                        return AsyncResult.CreateError(message: $"{string.Format(App.Current.TranslateEngine.GetString("Parse error: {0}"), string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" is empty"), "url"))}");

                    // ApiUrl is stored before the flag is set, so a caller that sees the flag also
                    // finds the URL.
                    App.Current.Configuration.OrderApi.ApiUrl = url;
                    isSettingsRetrieved = true;

                    return AsyncResult.CreateSuccess();
                }
                catch (JsonException exception)
                {
                    return AsyncResult.CreateError(message: $"{string.Format(App.Current.TranslateEngine.GetString("Parse error: {0}"), exception.Message)}");
                }
            }
            catch (Exception exception)
            {
                Utilities.Debug.WriteLine(null, null, $"exception:message={exception?.Message},stackTrace=[{exception?.StackTrace}]", nameof(CheckSettings));
                return AsyncResult.CreateError(message: string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), exception.Message), isNetworkError: true);
            }
        }

        /// <summary>
        /// A typed password always leads to a password login with null parameters. Without a
        /// password, stored parameters are tried only when the last 9 characters of the entered and
        /// saved numbers match, and that leads to the finish-registration path. Otherwise, login
        /// runs with null parameters and reports the empty password through CheckPasswordLength.
        /// </summary>
        private void onButtonLoginClicked()
        {
            SendHideKeyboard();

            string phoneNumber = _phoneNumber?.Trim();

            ClientLoginParameters parameters = null;

            bool hasPassword = false;

            string password = _password?.Trim();
            if (string.IsNullOrEmpty(password))
            {
                if (!string.IsNullOrEmpty(phoneNumber) && phoneNumber.Length >= PHONE_NUMBER_CHECK_SAME_MINIMAL_LENGTH)
                {
                    string phoneNumberSaved = App.Current.Preferences.PhoneNumber;
                    hasPassword = !string.IsNullOrEmpty(phoneNumberSaved) && phoneNumberSaved.Length >= PHONE_NUMBER_CHECK_SAME_MINIMAL_LENGTH && phoneNumber.Substring(phoneNumber.Length - PHONE_NUMBER_CHECK_SAME_MINIMAL_LENGTH).Equals(phoneNumberSaved.Substring(phoneNumberSaved.Length - PHONE_NUMBER_CHECK_SAME_MINIMAL_LENGTH), StringComparison.InvariantCulture);
                }

                // If FillClientLoginParameters fails, any partially filled parameters are
                // discarded, which falls back to a password login.
                if (hasPassword && !App.Current.Configuration.OrderApi.FillClientLoginParameters(ref parameters))
                    parameters = null;
            }

            login(parameters);
        }

        /// <summary>
        /// async void, so every failure is reported through ShowError rather than thrown. The
        /// settings URL must be resolved first. Non-null parameters mean finish registration, which
        /// skips the password checks and sets DoUsePassword false. Otherwise, the password is
        /// validated and InsureClientLoginParameters prepares the parameters.
        /// </summary>
        private async void login(ClientLoginParameters parameters = null)
        {
            AsyncResult apiSettingsResult = await CheckSettings();
            if (apiSettingsResult == null || !apiSettingsResult.IsOk)
            {
                ShowError(apiSettingsResult);
                return;
            }

            bool doFinishRegister = (parameters != null);

            string phoneNumber = _phoneNumber?.Trim();
            if (string.IsNullOrEmpty(phoneNumber))
            {
                ShowError(string.Format(App.Current.TranslateEngine.GetString("Field \"{0}\" is empty"), App.Current.TranslateEngine.GetString("Phone number", "Login")));
                return;
            }

            string password = _password?.Trim();
            if (!doFinishRegister)
            {
                if (!CheckPasswordLength(this, password, App.Current.TranslateEngine.GetString("Password", "Login")))
                    return;

                if (!App.Current.Configuration.OrderApi.InsureClientLoginParameters(ref parameters))
                {
                    ShowError(App.Current.TranslateEngine.GetString("Unknown error"));
                    return;
                }
            }

            if (parameters is OrderApi.CalveVia.ClientLoginParameters calveViaClientLoginParameters)
                calveViaClientLoginParameters.DoUsePassword = !doFinishRegister;
            parameters.PhoneNumber = phoneNumber;
            parameters.Password = password;

            // Resets any previous timer, shows the overlay with the waiting title, and hides the
            // cancel button until the timer fires.
            cancelTimer();
            IsLayoutModalVisible = true;
            setToolbarValues(false);
            IsLayoutModalButtonCancelVisible = false;

            ClientLoginResult result = null;
            Guid guid = Guid.NewGuid();
            CancellationToken? cancellationToken = null;
            try
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                cancellationToken = cancellationTokenSource.Token;

                // Set before the await, so a cancel during the call clears requestGuid and the
                // eventual result is dropped.
                requestGuid = guid;

                timerSubscriber = Observable.Timer(TimeSpan.FromMilliseconds(TIMER_REQUEST_INTERVAL), RxApp.MainThreadScheduler).Subscribe(x => timerElapsed());

                // The pending timer is not stopped here. It is cleared when the overlay is
                // cancelled, when a new login starts, or when the window closes.
                result = await App.Current.Configuration.OrderApi.ClientLogin(parameters, cancellationToken);
            }
            catch (Exception exception)
            {
                result = AsyncResult.CreateError<ClientLoginResult>(message: string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), exception.Message), isNetworkError: true);
                Utilities.Debug.WriteLine(this, null, $"exception:message={exception?.Message},stackTrace=[{exception?.StackTrace}]", nameof(login));
            }

            // Back on the UI thread, a mismatched guid means the login was cancelled or
            // superseded, so nothing happens. Errors are shown unless the token was cancelled.
            // processLoginResult also runs for failures, so that the overlay is closed.
            Views.Utilities.RunOnUiThread(() =>
            {
                if (!guid.Equals(requestGuid))
                    return;

                requestGuid = Guid.Empty;

                if (result == null || !result.IsOk)
                {
                    if (!cancellationToken.HasValue || !cancellationToken.Value.IsCancellationRequested)
                        ShowError(result);
                }

                processLoginResult(phoneNumber, password, parameters, result, doFinishRegister);
            });
        }

        /// <summary>
        /// On failure, an external error clears the stored client data and the overlay is closed.
        /// After a password login, the client data is saved and the API settings are fetched. If
        /// that fetch fails, the overlay is closed and the error is shown. Finish registration
        /// opens the OTP screen in FinishRegister mode. Every other success opens the main view.
        /// </summary>
        private async void processLoginResult(string phoneNumber, string password, ClientLoginParameters parameters, ClientLoginResult result, bool doFinishRegister)
        {
            if (result == null || !result.IsOk)
            {
                if (result != null && result.IsExternalError)
                    App.Current.Configuration.OrderApi.ClearClientData();

                onLayoutModalButtonCancelClicked();
                return;
            }

            if (!doFinishRegister)
            {
                App.Current.Configuration.OrderApi.SaveClientData(parameters, result);

                AsyncResult settingsResult = null;
                try
                {
                    CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                    CancellationToken? cancellationToken = cancellationTokenSource.Token;

                    settingsResult = await App.Current.Configuration.OrderApi.Settings(cancellationToken);
                }
                catch(Exception exception)
                {
                    settingsResult = AsyncResult.CreateError(message: string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), exception.Message), isNetworkError: true);
                    Utilities.Debug.WriteLine(this, null, $"exception:message={exception?.Message},stackTrace=[{exception?.StackTrace}]", nameof(processLoginResult));
                }

                if (settingsResult == null || !settingsResult.IsOk)
                {
                    onLayoutModalButtonCancelClicked();
                    ShowError(settingsResult);
                    return;
                }
            }

            Views.Utilities.RunOnUiThread(() =>
            {
                if (doFinishRegister)
                {
                    SendHideKeyboard();

                    RegisterOTPViewViewModel registerOTPViewModel = new RegisterOTPViewViewModel
                    {
                        PhoneNumber = phoneNumber,
                        Mode = RegisterViewViewModel.NonDefaultMode.FinishRegister
                    };
                    ShowView<Views.RegisterOTPView, RegisterOTPViewViewModel>(registerOTPViewModel, false);
                }
                else
                {
                    Models.Order.Order order = App.Current.Order;
                    // Default car type and payment method are checked only when the current order
                    // exists and has no Id. A null order skips both through ?.
                    if (string.IsNullOrEmpty(order?.Id))
                    {
                        order?.CheckStandardCarType();
                        order?.CheckPaymentMethod();
                    }

                    ShowView<Views.MainView, MainViewViewModel>(new MainViewViewModel(), true);
                }
            });
        }

        /// <summary>
        /// Clearing requestGuid makes the completion handler drop the pending result. The
        /// ClientLogin call itself is not cancelled. The overlay, toolbar title and cancel button
        /// are then reset to their idle state.
        /// </summary>
        private void onLayoutModalButtonCancelClicked()
        {
            requestGuid = Guid.Empty;

            cancelTimer();

            IsLayoutModalVisible = false;

            setToolbarValues(true);

            IsLayoutModalButtonCancelVisible = false;
        }

        /// <summary>
        /// Stops the timer so that timerElapsed cannot fire after the window has closed.
        /// </summary>
        public override void OnWindowClosed()
        {
            base.OnWindowClosed();
            cancelTimer();
        }
    }
}
