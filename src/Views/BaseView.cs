/*
 * Serves as the common base for the app's activities, tying each activity to a view model of type
 * TViewModel that OnCreate restores from JSON in the launching intent. OnCreate inflates the
 * layout named by InflateResourceId, sets up the toolbar and registers OnWhenActivated, while a
 * constructor subscription reacts to every non-null view model assignment. A back press goes to
 * the view model first, then to the framework, and otherwise needs a second press within two
 * seconds to exit the app. Exit passes an EXTRA_DO_FINISH result down the activity stack, and
 * permission requests become an awaitable task fed by a result subject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using CalveVia.Client.Common;
using CalveVia.Client.ViewModels;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.AndroidSupport;
using Color = CalveVia.Client.Common.Color;

namespace CalveVia.Client.Views
{
    public abstract class BaseView<TViewModel> : ReactiveAppCompatActivity<TViewModel>, IView<TViewModel> where TViewModel : class, IViewViewModel
    {
        /// <summary>
        /// Intent extra key holding the JSON-serialized view model that OnCreate deserializes into
        /// ViewModel.
        /// </summary>
        public const string EXTRA_VIEWMODEL = "viewModel";
        public const string EXTRA_RESULT = "result";
        /// <summary>
        /// Boolean result extra set by Exit; when OnActivityResult in the calling activity finds it
        /// true, that activity exits too, so finishing cascades down the stack.
        /// </summary>
        public const string EXTRA_DO_FINISH = "doFinish";

        /// <summary>
        /// Layout to inflate in OnCreate; when null, this class sets up no content view, toolbar or
        /// activation handler.
        /// </summary>
        protected abstract int? InflateResourceId { get; }

        /// <summary>
        /// Created lazily on first access and disposed and cleared in OnDestroy, so an access after
        /// destroy gets a fresh, undisposed container.
        /// </summary>
        public CompositeDisposable MainDisposable
        {
            get
            {
                if (mainDisposable == null)
                {
                    mainDisposable = new CompositeDisposable();
                }
                return mainDisposable;
            }
        }
        private CompositeDisposable mainDisposable;

        /// <summary>
        /// Time of the last back press that reached the exit toast; it is cleared on every
        /// lifecycle transition, so a press made before pausing never counts toward a double press
        /// afterwards.
        /// </summary>
        DateTime? dateTimeBackPressed;
        const int BACK_BUTTON_EXIT_DOUBLE_PRESS_INTERVAL = 2000; // 2 seconds

        /// <summary>
        /// Explicitly set toolbar colors; null means the default color applies.
        /// </summary>
        Color toolbarTextColor;
        /// <summary>
        /// Stays null until CheckToolbarDefaultTextColor sets it; until then the theme's primary
        /// text color serves as the default.
        /// </summary>
        Color toolbarDefaultTextColor;
        Android.Graphics.Color? toolbarBackgroundColor;
        /// <summary>
        /// Captured from ToolbarBackgroundColor as soon as the toolbar is found after inflation.
        /// </summary>
        Android.Graphics.Color? toolbarDefaultBackgroundColor;

        /// <summary>
        /// Emits (requestCode, allGranted, true) for each permission result or dismissed rationale;
        /// RequestPermissionsAsync filters it by request code.
        /// </summary>
        readonly Subject<Tuple<int, bool, bool>> _requestPermissionsResult = new Subject<Tuple<int, bool, bool>>();

        public BaseView()
        {
            // Runs onViewModelChanged for each non-null ViewModel assignment, including the one
            // OnCreate makes from the intent.
            this.WhenAnyValue(x => x.ViewModel).
                 Where(x => x != null).
                 Subscribe(x => onViewModelChanged());
        }

        protected virtual void onViewModelChanged()
        {
            IViewExtensions.DefaultViewOnViewModelChanged(this, true);
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Subclass hook that runs before the view model is restored and before the layout is
            // inflated.
            OnCreateInternal();

            dateTimeBackPressed = null;

            // Below API 21, vector drawables referenced from resources need AppCompat's
            // compatibility switch turned on.
            if ((int)Build.VERSION.SdkInt < 21)
                AppCompatDelegate.CompatVectorFromResourcesEnabled = true;

            // Assigning the deserialized instance triggers the constructor's subscription, so
            // onViewModelChanged runs before the layout is inflated.
            if (Intent != null && Intent.HasExtra(EXTRA_VIEWMODEL))
                ViewModel = JsonConvert.DeserializeObject<TViewModel>(Intent.GetStringExtra(EXTRA_VIEWMODEL));

            if (InflateResourceId.HasValue)
                onCreateInflate(InflateResourceId.Value);
        }

        protected virtual void OnCreateInternal()
        {
        }

        protected override void OnStart()
        {
            dateTimeBackPressed = null;

            base.OnStart();

            // Checked on both start and resume, so an activity that returns to the foreground
            // after an app-wide exit finishes itself too.
            checkExited();
        }

        protected override void OnResume()
        {
            dateTimeBackPressed = null;

            base.OnResume();

            checkExited();
        }

        protected override void OnPause()
        {
            dateTimeBackPressed = null;

            base.OnPause();
        }

        protected override void OnStop()
        {
            dateTimeBackPressed = null;

            base.OnStop();
        }

        protected override void AttachBaseContext(Context context)
        {
            // The context wrapper is applied only from API 17 on; older versions attach the
            // context unchanged.
            if ((int)Build.VERSION.SdkInt >= 17)
            {
                base.AttachBaseContext(ua.com.calvevia.online.ContextWrapper.Wrap(context));
            }
            else
            {
                base.AttachBaseContext(context);
            }
        }

        /// <summary>
        /// Returns true when the press was handled, either by the view model or by the framework's
        /// default back behaviour. It returns false only when the view model neither handles the
        /// press nor allows base processing, and that lets OnBackPressed fall through to the
        /// double-press exit prompt.
        /// </summary>
        protected virtual bool OnBackPressedLocal()
        {
            if (ViewModel != null)
            {
                if (ViewModel.ProcessBackButtonPress())
                {
                    return true;
                }
                if (!ViewModel.UseBaseBackButtonProcessing)
                {
                    return false;
                }
            }

            OnBackPressedSafe();

            return true;
        }

        void OnBackPressedSafe()
        {
            // If the framework's back handling throws IllegalStateException, the activity is
            // finished through SupportFinishAfterTransition instead.
            try
            {
                base.OnBackPressed();
            }
            catch (Java.Lang.IllegalStateException)
            {
                SupportFinishAfterTransition();
            }
        }

        void checkExited()
        {
            if (App.Current.AppUtilities.IsExited)
            {
                Exit();
            }
        }

        public void Exit()
        {
            HideKeyboard();
            try
            {
                // The result carries EXTRA_DO_FINISH, so the calling activity's OnActivityResult
                // exits as well; Finish is skipped when the activity is already finishing.
                var resultIntent = new Intent();
                resultIntent.PutExtra(EXTRA_DO_FINISH, true);
                SetResult(Result.Canceled, resultIntent);
                if (!IsFinishing)
                {
                    Finish();
                }
            }
            catch (Java.Lang.IllegalStateException)
            {
                SupportFinishAfterTransition();
            }
        }

        public void HideKeyboard()
        {
            ua.com.calvevia.online.ui.Utilities.HideKeyboard(this);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Exits when the app is flagged as exited or when the returning activity set
            // EXTRA_DO_FINISH, so an Exit in a child activity also unwinds the BaseView activity
            // that started it.
            if (App.Current.AppUtilities.IsExited || (data != null && data.GetBooleanExtra(EXTRA_DO_FINISH, false)))
            {
                Exit();
            }
        }

        public override void OnBackPressed()
        {
            if (OnBackPressedLocal())
            {
                return;
            }

            // Example: a first press at t=0 stores the time and shows the toast; a second press at
            // t=1500 ms is inside the 2000 ms window and exits the app, while one at t=2500 ms
            // only restarts the window.
            if (dateTimeBackPressed != null)
            {
                if ((DateTime.Now - dateTimeBackPressed.Value).TotalMilliseconds <= BACK_BUTTON_EXIT_DOUBLE_PRESS_INTERVAL)
                {
                    App.Current.AppUtilities.Exit(this);
                    return;
                }
            }

            dateTimeBackPressed = DateTime.Now;

            ua.com.calvevia.online.ui.Utilities.ShowToast(this, Resources.GetString(Resource.String.toast_back_button_pressed), ToastLength.Short);
        }

        protected virtual void OnAfterInflate()
        {
        }

        /// <summary>
        /// The default background color is captured just after the toolbar becomes the action bar
        /// and before any explicit color is applied; OnWhenActivated is registered after
        /// OnAfterInflate, so subclasses have already found their views when activation runs.
        /// </summary>
        void onCreateInflate(int resourceId)
        {
            SetContentView(resourceId);
            Toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            if (Toolbar != null)
            {
                this.UpdateToolbarTextViewAutoSize();
                SetSupportActionBar(Toolbar);
                toolbarDefaultBackgroundColor = ToolbarBackgroundColor;
            }
            OnAfterInflate();
            this.WhenActivated(OnWhenActivated);
        }

        public Android.Support.V7.Widget.Toolbar Toolbar { get; private set; }

        public Android.Content.Context WindowContext => this;

        public string ToolbarTitle
        {
            get => this.GetToolbarTitle();
            set => this.SetToolbarTitle(value);
        }

        public string ToolbarSubtitle
        {
            get => this.GetToolbarSubtitle();
            set => this.SetToolbarSubtitle(value);
        }

        public Android.Graphics.Drawables.Drawable ToolbarLogo
        {
            get => this.GetToolbarLogo();
            set => this.SetToolbarLogo(value);
        }

        public int? ToolbarLogoResource
        {
            get => null;
            set => this.SetToolbarLogoResource(value);
        }

        /// <summary>
        /// Prefers the color recorded by CheckToolbarDefaultTextColor and otherwise reads the
        /// theme's primary text color; returns null when neither exists.
        /// </summary>
        Color getToolbarDefaultTextColor()
        {
            var color = toolbarDefaultTextColor;
            if (color == null)
            {
                var themeColor = ua.com.calvevia.online.ui.Utilities.GetThemeTextColorPrimary(this);
                color = themeColor.HasValue ? (Color)themeColor.Value : null;
            }
            return color;
        }

        /// <summary>
        /// Only the first color passed is recorded; later calls are ignored once a default is set.
        /// </summary>
        public void CheckToolbarDefaultTextColor(Color color)
        {
            if (toolbarDefaultTextColor == null)
            {
                toolbarDefaultTextColor = color;
            }
        }

        public Color ToolbarTextColor
        {
            get => toolbarTextColor;
            set
            {
                // With one side cast to object this is reference equality, so only the identical
                // instance, or null against null, is skipped.
                if ((object)toolbarTextColor == value)
                    return;
                setToolbarTextColor((Android.Graphics.Color)value);
            }
        }

        public Color ToolbarTextColorOrDefault
        {
            get => toolbarTextColor == null ? getToolbarDefaultTextColor() : toolbarTextColor;
        }

        /// <summary>
        /// Stores the explicit color, or null, then paints the explicit or default color onto title
        /// and subtitle; if neither resolves, nothing is repainted.
        /// </summary>
        protected virtual void setToolbarTextColor(Android.Graphics.Color? value)
        {
            toolbarTextColor = value.HasValue ? (Color)value.Value : null;
            if (value == null)
                value = (Android.Graphics.Color)getToolbarDefaultTextColor();
            if (value == null)
                return;
            Toolbar?.SetTitleTextColor(value.Value);
            Toolbar?.SetSubtitleTextColor(value.Value);
            // Toggling the back button off and back on re-runs its setup through
            // IsToolbarBackButtonVisible after the text color has changed.
            if (IsToolbarBackButtonVisible)
            {
                IsToolbarBackButtonVisible = false;
                IsToolbarBackButtonVisible = true;
            }
            Toolbar?.Invalidate();
        }

        Android.Graphics.Color? getToolbarDefaultBackgroundColor()
        {
            return toolbarDefaultBackgroundColor ?? ua.com.calvevia.online.ui.Utilities.GetThemeColor(this, Android.Resource.Attribute.ColorPrimary);
        }

        public Android.Graphics.Color? ToolbarBackgroundColor
        {
            // Resolves in order: the color actually drawn by the toolbar background, then the
            // stored explicit color, then the captured default or the theme's ColorPrimary.
            private get => ua.com.calvevia.online.ui.Utilities.GetDrawableColor(Toolbar?.Background) ?? toolbarBackgroundColor ?? getToolbarDefaultBackgroundColor();
            set
            {
                // Compares against the stored explicit value, not against the color the getter
                // resolves.
                if (toolbarBackgroundColor == value)
                    return;
                setToolbarBackgroundColor(value);
            }
        }

        /// <summary>
        /// Null clears the explicit color and paints the default instead; if no default resolves,
        /// the toolbar is left as it is.
        /// </summary>
        void setToolbarBackgroundColor(Android.Graphics.Color? value)
        {
            toolbarBackgroundColor = value;
            if (value == null)
                value = getToolbarDefaultBackgroundColor();
            if (value == null)
                return;
            Toolbar?.SetBackgroundColor(value.Value);
            Toolbar?.Invalidate();
        }

        /// <summary>
        /// Calls the setters with null directly, bypassing the properties' equality checks, so the
        /// defaults are re-applied even when no explicit color was set.
        /// </summary>
        public void ResetToolbarColors()
        {
            setToolbarTextColor(null);
            setToolbarBackgroundColor(null);
        }

        private bool isToolbarBackButtonVisible;
        /// <summary>
        /// The field changes only when SetToolbarBackButtonVisible reports success; the handler is
        /// removed before it is added, so repeated true assignments never attach it twice.
        /// </summary>
        public virtual bool IsToolbarBackButtonVisible
        {
            get => isToolbarBackButtonVisible;
            set
            {
                if (this.SetToolbarBackButtonVisible(value))
                {
                    isToolbarBackButtonVisible = value;
                    if (isToolbarBackButtonVisible)
                    {
                        Toolbar.NavigationClick -= onToolbarNavigationClicked;
                        Toolbar.NavigationClick += onToolbarNavigationClicked;
                    }
                    else
                    {
                        Toolbar.NavigationClick -= onToolbarNavigationClicked;
                    }
                }
            }
        }

        /// <summary>
        /// Both toolbar navigation and OnSupportNavigateUp go through OnBackPressedLocal, so
        /// neither of them reaches the double-press exit prompt.
        /// </summary>
        void onToolbarNavigationClicked(object sender, Android.Support.V7.Widget.Toolbar.NavigationClickEventArgs e)
        {
            OnBackPressedLocal();
        }

        public override Boolean OnSupportNavigateUp()
        {
            OnBackPressedLocal();
            return true;
        }

        /// <summary>
        /// The deactivation callback is added before the null-ViewModel return, so
        /// OnWhenDeactivated fires when the activation scope ends even without a view model.
        /// </summary>
        protected virtual void OnWhenActivated(CompositeDisposable disposables)
        {
            disposables.Add(Disposable.Create(() =>
            {
                OnWhenDeactivated();
            }));

            if (ViewModel == null)
                return;

            IViewExtensions.DefaultViewOnWhenActivated(this, disposables, true);

        }

        protected virtual void OnWhenDeactivated()
        {
        }

        public void ShowError(string text)
        {
            ua.com.calvevia.online.ui.Utilities.ShowError(this, text);
        }

        /// <summary>
        /// Does nothing while finishing; doExit runs Exit so the stack unwinds, otherwise only this
        /// activity finishes.
        /// </summary>
        public void CloseWindow(bool isFact = false, bool doExit = false)
        {
            if (!IsFinishing)
            {
                if (doExit)
                {
                    Exit();
                }
                else
                {
                    this.Finish();
                }
            }
        }

        protected override void OnDestroy()
        {
            // Subscriptions are disposed before the view model is told its window closed, and the
            // framework destroys the activity last.
            mainDisposable?.Dispose();
            mainDisposable = null;

            ViewModel?.OnWindowClosed();

            base.OnDestroy();
        }

        public IObservable<Tuple<int, bool, bool>> RequestPermissionsResult => _requestPermissionsResult.AsObservable();

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // A null or empty grant array counts as denied; the third item is always true here.
            _requestPermissionsResult.OnNext(Tuple.Create(requestCode, grantResults != null && grantResults.Length > 0 && !grantResults.Any(r => r != Permission.Granted), true));
        }

        /// <summary>
        /// Returns (true, false) for null permissions or when everything is already granted, and
        /// (false, false) when a request is needed but doRequest is false or the rationale cannot
        /// be shown; otherwise it awaits the matching result, whose second item is true.
        /// </summary>
        public async Task<Tuple<bool, bool>> RequestPermissionsAsync(string[] permissions, bool doRequest, int requestCode, bool doShowDialog, View layoutDialog, string messageDialog)
        {
            if (permissions == null)
                return Tuple.Create(true, false);

            IList<string> nonGrantedPermissions = null;

            foreach (var permission in permissions)
            {
                if (ContextCompat.CheckSelfPermission(this, permission) != Permission.Granted)
                {
                    CalveVia.Client.Utilities.AddListItem(ref nonGrantedPermissions, permission, false);
                }
            }

            if (nonGrantedPermissions == null || !nonGrantedPermissions.Any())
                return Tuple.Create(true, false);

            if (!doRequest)
                return Tuple.Create(false, false);

            var shouldShowRequestPermissionRationale = false;
            foreach (var item in nonGrantedPermissions)
            {
                if (ActivityCompat.ShouldShowRequestPermissionRationale(this, item))
                {
                    shouldShowRequestPermissionRationale = true;
                    break;
                }
            }

            // Subscribed before any request is sent, so a result that arrives quickly is not
            // missed; the task completes on the first event carrying this requestCode.
            var taskPermissionsResult = RequestPermissionsResult.Where(x => x.Item1 == requestCode).Select(x => Tuple.Create(x.Item2, x.Item3)).FirstAsync().ToTask();
            if (shouldShowRequestPermissionRationale)
            {
                if (!doShowDialog || layoutDialog == null)
                    return Tuple.Create(false, false);

                // The indefinite snackbar shows the rationale and sends the request only when its
                // action is tapped.
                Snackbar.Make(layoutDialog, messageDialog, Snackbar.LengthIndefinite)
                        .SetAction(GetString(Resource.String.ok), v =>
                        {
                            ActivityCompat.RequestPermissions(this, nonGrantedPermissions.ToArray(), requestCode);
                        })
                        .SetCallback(new RationaleCallback(e =>
                        {
                            // Publishing a denied result here is what completes the awaiting task
                            // when the user never taps the action.
                            if (e != Snackbar.Callback.DismissEventAction)
                                _requestPermissionsResult.OnNext(Tuple.Create(requestCode, false, true));
                        })).Show();
            }
            else
            {
                ActivityCompat.RequestPermissions(this, nonGrantedPermissions.ToArray(), requestCode);
            }

            return await taskPermissionsResult;
        }

        // the rationale dismissed without its action: the permissions are not granted
        class RationaleCallback : Snackbar.Callback
        {
            /// <summary>
            /// Receives the dismiss event code that the snackbar passes to OnDismissed.
            /// </summary>
            readonly Action<int> onDismissed;

            public RationaleCallback(Action<int> onDismissed) { this.onDismissed = onDismissed; }

            public override void OnDismissed(Snackbar transientBottomBar, int e) => onDismissed(e);
        }
    }
}
