/*
 * Android application object that builds the app-wide services at start-up, exposes them through
 * the static Current, and tracks the app's activities. OnCreate creates preferences,
 * configuration, utilities and the translation engine before it picks the language, because the
 * language step reads the first two and writes through the utilities. The lifecycle callbacks keep
 * a list of live activities and point CrossCurrentActivity at the newest one created, started or
 * resumed, and FindActivity searches that list. The current order is loaded from preferences at
 * start-up and written back when the main view stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Plugin.CurrentActivity;
using ReactiveUI;
using ReactiveUI.AndroidSupport;
using Splat;

namespace CalveVia.Client
{
    [Application]
    public class App : Application, IApp, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// Activities that have been created and not yet destroyed, in creation order, so
        /// LastOrDefault in FindActivity finds the newest match.
        /// </summary>
        private readonly List<Activity> activityList = new List<Activity>();

        /// <summary>
        /// Set in OnCreate and null until the application has been created.
        /// </summary>
        public static IApp Current { get; private set; }

        public App(IntPtr handle, JniHandleOwnership transfer)
            : base(handle, transfer)
        {
        }

        public Translate.IEngine TranslateEngine { get; private set; }

        /// <summary>
        /// Null while Resources is not available.
        /// </summary>
        public IEnumerable<string> AvailableLanguages => Resources?.GetStringArray(Resource.Array.languages);

        public string CurrentLanguageCode
        {
            get => AppUtilities.LanguageCode;
            set => AppUtilities.LanguageCode = value;
        }

        public IAppUtilities AppUtilities { get; private set; }

        public IConfiguration Configuration { get; private set; }

        public IPreferences Preferences { get; private set; }

        public Models.Order.Order Order { get; set; }

        public bool HasBackButton => true;

        public override void OnCreate()
        {
            base.OnCreate();
            Current = this;
            Utilities.ProcessAssemblyAttributes(new[] { typeof(App).Assembly });
            Locator.CurrentMutable.RegisterConstant<IBindingTypeConverter>(Views.BooleanToViewStatesTypeConverter.Default);

            Preferences = new Preferences(this);
            Configuration = new AppConfiguration(this);
            AppUtilities = new AppUtilities(this);
            TranslateEngine = new Translate.Engine(this);

            // Takes the first candidate that IsLanguageAvailable accepts: the saved choice, then
            // the device locale, then the configured default. For example, if neither the saved
            // choice nor the device language "de" is accepted but the default "uk" is, "uk" is
            // stored in both places. If no candidate is accepted, neither the preference nor the
            // locale is changed.
            var languageCode = new[] { Preferences.LanguageCode, Java.Util.Locale.Default.Language, Configuration.DefaultLanguage }
                .FirstOrDefault(code => Utilities.IsLanguageAvailable(code));
            if (languageCode != null)
                Preferences.LanguageCode = CurrentLanguageCode = languageCode.Trim().ToLowerInvariant();

            RegisterActivityLifecycleCallbacks(this);

            // A missing saved order is replaced by a new one after Clear, so Order is not null
            // once OnCreate has run.
            var order = Preferences.Order;
            if (order == null)
            {
                order = new Models.Order.Order();
                order.Clear();
            }
            Order = order;
        }

        public ReactiveAppCompatActivity FindActivity(object viewModelOrView)
        {
            // An activity passed in is returned as it is. Otherwise the code takes the newest
            // activity that is not finishing and whose ViewModel is this very object, compared by
            // reference. Failing that it uses the current activity, or null if that activity is
            // not a ReactiveAppCompatActivity.
            var activity = viewModelOrView as ReactiveAppCompatActivity
                ?? activityList.OfType<ReactiveAppCompatActivity>().LastOrDefault(a => !a.IsFinishing && ReferenceEquals((a as IViewFor)?.ViewModel, viewModelOrView));
            return activity ?? CrossCurrentActivity.Current.Activity as ReactiveAppCompatActivity;
        }

        public Task<bool> CallPhone(string phoneNumber)
        {
            // Uses the foreground activity if there is one and the application context otherwise.
            // ActionDial only opens the dialer with the number filled in and does not place the
            // call. A blank number returns false without starting anything.
            var context = CrossCurrentActivity.Current.Activity ?? (Context)this;
            if (string.IsNullOrWhiteSpace(phoneNumber) || context == null)
                return Task.FromResult(false);
            var intent = new Intent(Intent.ActionDial, Android.Net.Uri.Parse("tel:" + phoneNumber.Trim()));
            context.StartActivity(intent);
            return Task.FromResult(true);
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            // A newly created activity is both recorded and made current, so the fallback in
            // FindActivity can see it before it starts.
            activityList.Add(activity);
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityDestroyed(Activity activity)
        {
            activityList.Remove(activity);
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Activity activity)
        {
            // The current order is saved to preferences only when the main view stops; other
            // activities stopping leave the saved copy as it was.
            if (activity is Views.MainView)
                Preferences.Order = Order;
        }
    }
}
