/*
 * Wraps a platform key-value store with typed access, a shared object cache and properties for the
 * app's stored settings. Subclasses supply the four Platform methods; Get fills the cache on a
 * miss, while Set and Remove evict the key before writing so the next read reloads from storage.
 * The payment method list caches its parsed collection, the order is reparsed on each read, and
 * UserName lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace CalveVia.Client {
	public abstract class IPreferences {


		private const string PREFERENCE_SETTINGS_KEY_LANGUAGE = "Language";
		private const string PREFERENCE_SETTINGS_KEY_PHONE_NUMBER = "PhoneNumber";
		private const string PREFERENCE_SETTINGS_KEY_PASSWORD = "Password";
		private const string PREFERENCE_SETTINGS_KEY_ORDER = "Order";
		private const string PREFERENCE_SETTINGS_KEY_PAYMENT_MODE_LIST = "PaymentModeList";

		/// <summary>
		/// Static, so one cache is shared by every instance and subclass.
		/// </summary>
		private static IDictionary<string, object> cacheValues = new Dictionary<string, object>();


		#region Platform-dependent methods

		protected abstract bool PlatformContains(string key);
		protected abstract T PlatformGet<T>(string key, T defaultValue = default(T));
		protected abstract bool PlatformSet<T>(string key, T value);
		protected abstract bool PlatformRemove(string key);

		#endregion

		public bool Contains(string key, bool doUseCache = true) {
			if (doUseCache && cacheValues.ContainsKey(key))
				return true;
			return PlatformContains(key);
		}

		public T Get<T>(string key, T defaultValue = default(T), bool doUseCache = true) {
			// A cached entry is cast straight to T, so a key must be read with the type it was
			// cached as.
			if (doUseCache && tryGetCache<object>(key, out object cacheValue))
				return (T)cacheValue;
			var value = this.PlatformGet<T>(key, defaultValue);
			// Even a defaultValue for an absent key is cached, so a later cached Contains on that
			// key returns true.
			if (doUseCache)
				cacheValues[key] = value;
			return value;
		}

		public bool Set<T>(string key, T value, bool doUseCache = true) {
			// Evicting first makes the next Get read the new value from storage.
			cacheValues.Remove(key);
			return this.PlatformSet<T>(key, value);
		}

		public bool Remove(string key, bool doUseCache = true) {
			cacheValues.Remove(key);
			return PlatformRemove(key);
		}


		public virtual bool TryGet<T>(string key, out T result, bool doUseCache = true) {
			if (!Contains(key, doUseCache)) {
				result = default(T);
				return false;
			} else {
				result = Get<T>(key, doUseCache: doUseCache);
				return true;
			}
		}


		private bool tryGetCache<T>(string key, out T result) {
			if (cacheValues.TryGetValue(key, out object cacheValue)) {
				result = (T)cacheValue;
				return true;
			}
			result = default(T);
			return false;
		}


		public string PhoneNumber {
			get {
				if (TryGet(PREFERENCE_SETTINGS_KEY_PHONE_NUMBER, out string val, true))
					return val;
				return null;
			}
			set {
				// Null or empty removes the entry, so the getter returns null again.
				if (string.IsNullOrEmpty(value))
					Remove(PREFERENCE_SETTINGS_KEY_PHONE_NUMBER);
				else
					Set(PREFERENCE_SETTINGS_KEY_PHONE_NUMBER, value);
			}
		}

		public string Password {
			get {
				if (TryGet(PREFERENCE_SETTINGS_KEY_PASSWORD, out string val, true))
					return val;
				return null;
			}
			set {
				if (string.IsNullOrEmpty(value))
					Remove(PREFERENCE_SETTINGS_KEY_PASSWORD);
				else
					Set(PREFERENCE_SETTINGS_KEY_PASSWORD, value);
			}
		}

		public string LanguageCode {
			get {
				if (TryGet(PREFERENCE_SETTINGS_KEY_LANGUAGE, out string val, true))
					return val;
				return null;
			}
			set {
				if (string.IsNullOrEmpty(value))
					Remove(PREFERENCE_SETTINGS_KEY_LANGUAGE);
				else
					Set(PREFERENCE_SETTINGS_KEY_LANGUAGE, value);
			}
		}

		public ObservableCollection<Models.Payment.Method> OrderPaymentMethodList {
			get {
				bool useCache = false;
				ObservableCollection<Models.Payment.Method> instance;
				// The cache holds the parsed collection; the JSON is read with caching off so the
				// raw string never enters the cache under this key.
				if (tryGetCache(PREFERENCE_SETTINGS_KEY_PAYMENT_MODE_LIST, out instance)) {
					useCache = true;
				} else if (TryGet(PREFERENCE_SETTINGS_KEY_PAYMENT_MODE_LIST, out string json, false) && !string.IsNullOrEmpty(json))
					instance = JsonConvert.DeserializeObject<ObservableCollection<Models.Payment.Method>>(json, new Models.Payment.MethodJsonConverter());

				var defaultIsNew = false;
				if (instance == null) {
					instance = new ObservableCollection<Models.Payment.Method>();
					defaultIsNew = true;
					useCache = false;
				}

				// Cash must be present: a new list gets it as default, and an existing list
				// lacking it gets a non-default Cash.
				if (defaultIsNew || !instance.Where(pm => pm.Mode == Models.Payment.MethodEnum.Cash).Any()) {
					instance.Add(new Models.Payment.Method() { Mode = Models.Payment.MethodEnum.Cash, IsDefault = defaultIsNew });
					useCache = false;
				}

				if (!defaultIsNew) {
					var defaultPM = instance.Where(pm => pm.IsDefault).FirstOrDefault();
					if (defaultPM == null) {
						// With no default marked, Cash wins, then Card; a stored list with one
						// unmarked Card gets Cash appended above and marked default here.
						defaultPM = instance.Where(pm => pm.Mode == Models.Payment.MethodEnum.Cash).FirstOrDefault()
							?? instance.Where(pm => pm.Mode == Models.Payment.MethodEnum.Card).FirstOrDefault();
						if (defaultPM != null) {
							defaultPM.IsDefault = true;
							useCache = false;
						}
					}
				}

				// Parsed, created or changed lists are cached; the normalized list reaches storage
				// only through the setter.
				if (!useCache)
					cacheValues[PREFERENCE_SETTINGS_KEY_PAYMENT_MODE_LIST] = instance;
				return instance;
			}
			set {
				// Set stores JSON and drops the cached collection, so the next get reparses it.
				if (value == null || !value.Any())
					Remove(PREFERENCE_SETTINGS_KEY_PAYMENT_MODE_LIST, false);
				else
					Set(PREFERENCE_SETTINGS_KEY_PAYMENT_MODE_LIST, Json.Utilities.SerializeObject(value, NullValueHandling.Include));
			}
		}

		private string _username;
		public string UserName {
			get {
				return string.IsNullOrWhiteSpace(_username) ? null : _username;
			}
			set {
				// Blank values keep the previous name; others are stored trimmed.
				if (!string.IsNullOrWhiteSpace(value))
					_username = value.Trim();
			}
		}

		/// <summary>
		/// Order currently being typed by client
		/// </summary>
		public Models.Order.Order Order {
			get {
				// Caching is off, so each read parses a fresh Order; edits persist only when
				// assigned back.
				if (TryGet(PREFERENCE_SETTINGS_KEY_ORDER, out string json, false) && !string.IsNullOrEmpty(json))
					return JsonConvert.DeserializeObject<Models.Order.Order>(json);
				return null;
			}
			set {
				if (value == null || value.IsEmpty)
					Remove(PREFERENCE_SETTINGS_KEY_ORDER, false);
				else
					Set(PREFERENCE_SETTINGS_KEY_ORDER, Json.Utilities.SerializeObject(value, NullValueHandling.Include), false);
			}
		}

	}
}
