/*
 * Initializes the Android application by registering JSON type mappings, choosing and applying a
 * UI language, restoring the saved order and listening to activity lifecycle events. The chosen
 * locale is remembered so that later configuration changes can't revert it. The lifecycle
 * callbacks keep the cross-platform current-activity holder on the latest activity, which
 * Utilities falls back on. They also save the order when the order map screen stops.
 */
namespace ua.com.calvevia.online
{
	using System;
	using System.Linq;
	using Android.Content.Res;
	using Android.Runtime;
	using Android.OS;
	using Android.App;
	using Json = Newtonsoft.Json;

	[Application(
		Icon = "@drawable/icon",
		Debuggable = false)]
	public class MainApplication : Application, Application.IActivityLifecycleCallbacks
	{
		public const string PREFERENCE_SETTINGS_FILE_NAME = "Settings";
		public const string PREFERENCE_SETTINGS_KEY_LANGUAGE = "Language";
		public const string PREFERENCE_SETTINGS_KEY_PHONE_NUMBER = "PhoneNumber";
		public const string PREFERENCE_SETTINGS_KEY_PASSWORD = "Password";
		public const string PREFERENCE_SETTINGS_KEY_ORDER = "Order";
		public const string PREFERENCE_SETTINGS_KEY_PAYMENT_MODE_LIST = "PaymentModeList";

		/// <summary>
		/// Set in OnCreate after base.OnCreate, so Instance is null before then.
		/// </summary>
		private static MainApplication _instance;

		/// <summary>
		/// The locale forced as the default. It stays null when no override was needed, and
		/// OnConfigurationChanged then does nothing.
		/// </summary>
		private Java.Util.Locale defaultLocale;

		public static MainApplication Instance => _instance;

		#region Constructors

		public MainApplication(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
			: base(handle, transfer)
		{
		}

		#endregion

		/// <summary>
		/// Trims and lowercases the code before the lookup, so " UK " matches "uk". Null, blank or
		/// any exception gives false.
		/// </summary>
		private bool isLanguageAvailable(string code)
		{
			try
			{
				if (!string.IsNullOrEmpty(code))
				{
					if (!string.IsNullOrEmpty(code = code.Trim().ToLowerInvariant()))
					{
						return CalveVia.Online.App.AvailableLanguages.Contains(code);
					}
				}
			}
			catch
			{
			}
			return false;
		}

		public override void OnCreate()
		{
			// These type mappings are registered before base.OnCreate and before the saved order
			// is read below.
			CalveVia.Online.Geo.NativePlaceJsonConverter.Register("CalveVia.Address", typeof(CalveVia.Online.Geo.CalveVia.AddressHelper));
			CalveVia.Online.Geo.NativePlaceJsonConverter.Register("Address", typeof(ua.com.calvevia.online.Geo.AddressHelper));
			CalveVia.Online.Geo.NativePlaceJsonConverter.Register(ua.com.calvevia.online.Geo.GooglePlaces.AutocompletePredictionHelper.TypeStringName, typeof(ua.com.calvevia.online.Geo.GooglePlaces.AutocompletePredictionHelper));
			CalveVia.Online.OrderCarTypeJsonConverter.Register(CalveVia.Online.OrderCarType.TypeStringName, typeof(CalveVia.Online.OrderCarType));
			CalveVia.Online.OrderCarTypeJsonConverter.Register(CalveVia.Online.OrderApi.CalveVia.OrderCarType.TypeStringName, typeof(CalveVia.Online.OrderApi.CalveVia.OrderCarType));
			CalveVia.Online.OrderApi.OrderPaymentMethodJsonConverter.Register(CalveVia.Online.Payment.AssetPayments.OrderPaymentMethodCard.TypeStringName, typeof(CalveVia.Online.Payment.AssetPayments.OrderPaymentMethodCard));
			base.OnCreate();
			_instance = this;

			// Any exception during language selection is swallowed, which leaves the system locale
			// as it was.
			try
			{
				// Candidates are tried in order: the stored app parameter, then the device default
				// language, then the language_default string resource.
				Java.Util.Locale locale = null;
				{
					string lang;
					if (isLanguageAvailable(lang = CalveVia.Online.App.Parameters.LanguageCode))
					{
						locale = new Java.Util.Locale(lang);
					}
				}
				if((null == locale) && isLanguageAvailable(Java.Util.Locale.Default.Language))
				{
					locale = Java.Util.Locale.Default;
				}
				if ((null == locale) && (null != Resources))
				{
					string lang;
					if (isLanguageAvailable(lang = Resources.GetString(Resource.String.language_default)))
					{
						locale = new Java.Util.Locale(lang);
					}
				}
				if (null != locale)
				{
					if (!locale.Language.Equals(CalveVia.Online.App.Parameters.LanguageCode))
					{
						CalveVia.Online.App.Parameters.LanguageCode = locale.Language;
					}
					// The default is replaced and remembered only when it differs. For example, a
					// stored "ru" on an "en" device sets defaultLocale.
					if (Java.Util.Locale.Default.Language != locale.Language)
					{
						defaultLocale = locale;
						Java.Util.Locale.Default = locale;
						ContextWrapper.UpdateConfiguration(BaseContext, null);
					}
				}
			}
			catch
			{
			}
			RegisterActivityLifecycleCallbacks(this);

			// Restores the order saved by OnActivityStopped. If none is stored, a new cleared
			// order is used, so Order is never left null here.
			var order = CalveVia.Online.App.Current.SettingsOrder;
			if (null == order)
			{
				order = new CalveVia.Online.Order();
				order.Clear();
			}
			CalveVia.Online.App.Current.Order = order;
		}

		public override void OnConfigurationChanged(Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);
			// Reapplies the forced locale so that the language chosen in OnCreate survives the
			// configuration change.
			if (null != defaultLocale)
			{
				Java.Util.Locale.Default = defaultLocale;
				ContextWrapper.UpdateConfiguration(BaseContext, newConfig);
			}
		}

		public override void OnTerminate()
		{
			base.OnTerminate();
			UnregisterActivityLifecycleCallbacks(this);
		}

		#region IActivityLifecycleCallbacks Members

		public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
		{
			// Created, started and resumed all record the activity, so the holder follows the
			// latest one.
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivityDestroyed(Activity activity)
		{
		}

		public void OnActivityPaused(Activity activity)
		{
		}

		public void OnActivityResumed(Activity activity)
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
		{
		}

		public void OnActivityStarted(Activity activity)
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
		}

		public void OnActivityStopped(Activity activity)
		{
			// Only stopping the order map screen saves the current order to settings.
			if ((null != activity) &&
				(activity is ua.com.calvevia.online.ui.OrderMapActivity))
			{
				CalveVia.Online.App.Current.SettingsOrder = CalveVia.Online.App.Current.Order;
			}
		}

		#endregion
	}
}
