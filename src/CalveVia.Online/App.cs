/*
 * Static application state for an Android ordering client. Android resources supply fixed
 * configuration, SharedPreferences in the private "Settings" file hold persisted values, and an
 * in-memory dictionary caches what has been read from them. RetrieveSettings fetches the order API
 * address from a remote settings endpoint, and it is the only code here that assigns
 * OrderApi.ApiUrl. Parameters wraps preference reads and writes with the cache, and Current builds
 * on it for the saved order and the payment methods. Getters that read resources catch exceptions
 * and return null or a fallback instead of throwing.
 */
using Android.Content;
using Android.Preferences;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.CurrentActivity;
using CalveVia.Online.OrderApi;
using CalveVia.Online.OrderApi.CalveVia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Maps;

using CalveVia.Online.Json;
using Utilities = ua.com.calvevia.online.Utilities;

namespace CalveVia.Online
{
	public static partial class App
	{
		/// <summary>
		/// Returns null when there is no context or resources, or when reading the array throws, so
		/// callers must handle null rather than an empty sequence.
		/// </summary>
		public static IEnumerable<string> AvailableLanguages
		{
			get
			{
				try
				{
					var context = Utilities.Context;
					if (context != null && context.Resources != null)
						return context.Resources.GetStringArray(Resource.Array.languages);
				}
				catch { }

				return null;
			}
		}


		/// <summary>
		/// Set only after a successful fetch has stored the URL, so later calls return success
		/// without a request. Failures leave it false and the next call retries.
		/// </summary>
		private static bool isSettingsRetrieved = false;

		public static async Task<AsyncResult> RetrieveSettings(CancellationToken? token)
		{
			if (isSettingsRetrieved)
				return AsyncResult.CreateSuccess();

			try
			{
				var client = new HttpClient();

				var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, String.Format("https://taxi-settings.example/widget/online_order/taxi_service_settings.php?id={0}&protocol={1}", Utilities.Context.Resources.GetInteger(Resource.Integer.calveviaServiceId), "calvevia"));
				// A null token becomes CancellationToken.None through GetValueOrDefault.
				// ResponseHeadersRead returns once headers arrive, and the body is read separately
				// below.
				var httpResponseMessage = await client.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, token.GetValueOrDefault());
				// Cancellation throws OperationCanceledException, which the final catch turns into
				// an error result instead of propagating it.
				token?.ThrowIfCancellationRequested();

				// Non-success statuses are flagged as network errors that carry their status,
				// which AsyncResult.IsExternalError then counts as external.
				if (!httpResponseMessage.IsSuccessStatusCode)
					return AsyncResult.CreateError(networkStatusCode: httpResponseMessage.StatusCode, networkStatusMessage: httpResponseMessage.ReasonPhrase, isNetworkError: true);

				var responseString = await httpResponseMessage.Content.ReadAsStringAsync();
				token?.ThrowIfCancellationRequested();

				if (String.IsNullOrEmpty(responseString))
					return AsyncResult.CreateError(developerMessage: "empty response", message: Utilities.Context.GetString(Resource.String.appError));

				// Parse throws on malformed or non-object JSON, and that case also lands in the
				// catch below.
				var resultObject = JObject.Parse(responseString);
				if (resultObject == null || !resultObject.HasValues)
					return AsyncResult.CreateError(developerMessage: "empty object", message: Utilities.Context.GetString(Resource.String.appError));

				bool? success = null;
				int? code = null;
				string message = null;
				string url = null;

				foreach (var parameter in resultObject)
				{
					// Keys are lowercased, so "Success" and "success" both match. Unrecognised
					// keys are skipped.
					var key = parameter.Key.ToLower();

					if (key.Equals("success"))
					{
						// A success or code value that is present but cannot be parsed aborts the
						// whole response with a field error.
						if (!parameter.Value.ParseBoolean(ref success))
							return AsyncResult.CreateError(message: String.Format(Utilities.Context.GetString(Resource.String.appErrorFieldBadValue), String.Format(Utilities.Context.GetString(Resource.String.apiResponseField), key)));
					}
					else if (key.Equals("message"))
					{
						parameter.Value.ParseString(ref message);
					}
					else if (key.Equals("code"))
					{
						if (!parameter.Value.ParseInteger(ref code))
							return AsyncResult.CreateError(message: String.Format(Utilities.Context.GetString(Resource.String.appErrorFieldBadValue), String.Format(Utilities.Context.GetString(Resource.String.apiResponseField), key)));
					}
					else if (key.Equals("url"))
					{
						// The url is trimmed so stray whitespace does not end up in the API
						// address.
						if (parameter.Value.ParseString(ref url) && !String.IsNullOrEmpty(url))
							url = url.Trim();
					}
				}

				// The checks run in this order: success absent, success false, then url missing.
				// For example, {"success":true} with no url fails on the url check.
				if (success == null)
					return AsyncResult.CreateError(message: String.Format(Utilities.Context.GetString(Resource.String.appErrorFieldBadValue), String.Format(Utilities.Context.GetString(Resource.String.apiResponseFieldAbsent), "success")));

				if (!success.Value)
					return AsyncResult.CreateError(message: String.Format(Utilities.Context.GetString(Resource.String.appErrorFieldBadValue), String.Format(Utilities.Context.GetString(Resource.String.apiResponseField), "success")), developerMessage: "false");

				if (String.IsNullOrEmpty(url))
					return AsyncResult.CreateError(message: String.Format(Utilities.Context.GetString(Resource.String.appErrorFieldBadValue), String.Format(Utilities.Context.GetString(Resource.String.apiResponseFieldEmpty), "url")));

				// Accessing OrderApi creates the implementation on first use if it does not exist
				// yet.
				App.Current.OrderApi.ApiUrl = url;

				isSettingsRetrieved = true;

				return AsyncResult.CreateSuccess();
			}
			catch (Exception exc)
			{
				// Parse, network and cancellation exceptions are all reported the same way, with
				// exc.Message inside the user message.
				return AsyncResult.CreateError(message: String.Format(Utilities.Context.GetString(Resource.String.appErrorFieldBadValue), exc.Message));
			}
		}
	}

	public static partial class App
	{
		public static class Parameters
		{
			/// <summary>
			/// A single dictionary is shared by all value types. Entries are stored boxed and read
			/// back by casting in tryGetCachedValue, and the dictionary stays null until the first
			/// setCachedValue.
			/// </summary>
			private static IDictionary<string, object> cachedValues;


			/// <summary>
			/// Returns null when there is no context. In that case every read reports the value as
			/// absent and every write returns false.
			/// </summary>
			private static ISharedPreferences getSharedPreferences()
			{
				var context = Utilities.Context;
				if (context != null)
				{
					if (!String.IsNullOrWhiteSpace("Settings"))
						return context.GetSharedPreferences("Settings", FileCreationMode.Private);

					return PreferenceManager.GetDefaultSharedPreferences(context);
				}

				return null;
			}


			public static bool TryGetValue(string key, out string value, bool useCache = true)
			{
				// With useCache true, a cached entry wins, even a cached null, and preferences are
				// not touched.
				if (useCache && tryGetCachedValue(key, out value))
					return true;

				// Fails when preferences are unavailable or the key was never stored, leaving
				// value null.
				if (!tryGetValueCommon(key, out value, useCache))
					return false;

				value = getSharedPreferences()?.GetString(key, null);

				if (useCache)
					setCachedValue(key, value);

				return true;
			}

			public static bool TryGetValue(string key, out int value, bool useCache = true)
			{
				if (useCache && tryGetCachedValue<int>(key, out value))
					return true;

				if (!tryGetValueCommon(key, out value, useCache))
					return false;

				// The ?. makes this null only when preferences are unavailable. That branch clears
				// any cached entry and reports failure.
				var nullableValue = getSharedPreferences()?.GetInt(key, 0);
				if (nullableValue == null)
				{
					value = 0;
					Remove(key);
					return false;
				}

				value = nullableValue.Value;

				if (useCache)
					setCachedValue(key, value);

				return true;
			}

			/// <summary>
			/// Only tests that preferences exist and contain the key, and value is always
			/// default(T). OrderPaymentMethodList uses it as an existence check.
			/// </summary>
			public static bool tryGetValueCommon<T>(string key, out T value, bool useCache = true)
			{
				value = default(T);

				if (!isSettingSet(key))
					return false;

				return getSharedPreferences() != null;
			}


			public static bool AddOrUpdateValue(string key, string value, bool useCache = true)
			{
				// The cached entry is dropped rather than replaced, so the next cached read
				// reloads from preferences. Commit writes synchronously.
				if (useCache)
					removeCachedValue(key);

				var editor = getSharedPreferences()?.Edit();

				if (editor != null)
				{
					editor.PutString(key, value);
					editor.Commit();

					return true;
				}

				return false;
			}

			public static bool AddOrUpdateValue(string key, int value, bool useCache = true)
			{
				if (useCache)
					removeCachedValue(key);

				var editor = getSharedPreferences()?.Edit();

				if (editor != null)
				{
					editor.PutInt(key, value);
					editor.Commit();

					return true;
				}

				return false;
			}


			public static void Remove(string key, bool useCache = true)
			{
				// The cache entry is cleared even when preferences are unavailable.
				if (useCache)
					removeCachedValue(key);
				
				var editor = getSharedPreferences()?.Edit();
				
				if (editor != null)
				{
					editor.Remove(key);
					editor.Commit();
				}
			}


			private static bool isSettingSet(string key)
			{
				var prefs = getSharedPreferences();

				return prefs != null && prefs.Contains(key);
			}


			/// <summary>
			/// The cast throws if the object cached under this key is not a T.
			/// </summary>
			public static bool tryGetCachedValue<T>(string key, out T value)
			{
				object objValue = null;

				if (cachedValues == null || !cachedValues.TryGetValue(key, out objValue))
				{
					value = default(T);
					return false;
				}

				value = (T)objValue;

				return true;
			}

			/// <summary>
			/// Creates the dictionary lazily, and an existing key is overwritten.
			/// </summary>
			public static void setCachedValue(string key, object value)
			{
				if (cachedValues == null)
					cachedValues = new Dictionary<string, object>();

				cachedValues[key] = value;
			}

			private static void removeCachedValue(string key)
			{
				cachedValues?.Remove(key);
			}


			public static string CountryCode
			{
				get
				{
					try
					{
						var context = Utilities.Context;
						if (context != null && context.Resources != null)
							return context.Resources.GetString(Resource.String.taxiCountryCode);
					}
					catch { }

					return null;
				}
			}

			static string _userName;
			public static string Username
			{
				get
				{
					// Username lives only in this static field and is never written to
					// preferences, so it does not outlive the process.
					return (!String.IsNullOrEmpty(_userName)) ? _userName : null;
				}
				set
				{
					// Null or blank assignments are ignored, so this setter cannot clear a name
					// once one is set.
					if (!String.IsNullOrWhiteSpace(value))
						_userName = value.Trim();
				}
			}

			public static string PhoneNumber
			{
				get
				{
					string phoneNumber;
					return TryGetValue("PhoneNumber", out phoneNumber) ? phoneNumber : null;
				}
				set
				{
					// An empty value deletes the stored key instead of saving an empty string.
					// Password and LanguageCode follow the same pattern under their own keys.
					if (String.IsNullOrEmpty(value))
						Remove("PhoneNumber");
					else
						AddOrUpdateValue("PhoneNumber", value);
				}
			}

			public static string Password
			{
				get
				{
					string password;
					return TryGetValue("Password", out password) ? password : null;
				}
				set
				{
					if (String.IsNullOrEmpty(value))
						Remove("Password");
					else
						AddOrUpdateValue("Password", value);
				}
			}

			
			public static string LanguageCode
			{
				get
				{
					string langCode;
					return TryGetValue("Language", out langCode) ? langCode : null;
				}
				set
				{
					if (String.IsNullOrEmpty(value))
						Remove("Language");
					else
						AddOrUpdateValue("Language", value);
				}
			}


			public static class Cost
			{
				public static int DecimalPlaces
				{
					get
					{
						try
						{
							var context = Utilities.Context;
							if (context != null && context.Resources != null)
							{
								var value = context.Resources.GetInteger(Resource.Integer.costDecimalPlaces);
								// Negative resource values are clamped to 0, which is also the
								// fallback when the resource cannot be read.
								return value < 0 ? 0 : value;
							}
						}
						catch { }

						return 0;
					}
				}


				public static double Increment
				{
					get
					{
						try
						{
							var context = Utilities.Context;
							if (context != null && context.Resources != null)
							{
								double value;
								// Falls back to 1.0 when the string does not parse or is negative.
								// A value of 0 is accepted.
								return Utilities.TryParseDouble(context.Resources.GetString(Resource.String.taxiIncrement), out value) && value >= 0.0d ? value : 1.0d;
							}
						}
						catch { }

						return 1.0d;
					}
				}
			}


			public static class Map
			{
				/// <summary>
				/// Stays null until a valid location is read, and the cached value is reused on
				/// every later get.
				/// </summary>
				private static Position? defaultLocation = null;

				public static Position DefaultLocation
				{
					get
					{
						if (!defaultLocation.HasValue)
						{
							try
							{
								var context = Utilities.Context;
								if (context != null && context.Resources != null)
								{
									double latitude, longitude;
									// The invariant culture makes "50.4" parse regardless of the
									// device locale. A failed parse leaves 0.
									double.TryParse(context.Resources.GetString(Resource.String.taxiDefaultLat), NumberStyles.Any, CultureInfo.InvariantCulture, out latitude);
									double.TryParse(context.Resources.GetString(Resource.String.taxiDefaultLng), NumberStyles.Any, CultureInfo.InvariantCulture, out longitude);

									// An invalid pair leaves the field null, so the resources are
									// re-read on the next get and the fixed fallback is returned
									// in the meantime.
									if (Geo.Utilities.IsLocationValid(latitude, longitude))
										defaultLocation = new Position(latitude, longitude);
								}
							}
							catch
							{
								// An exception caches the fixed fallback, so later gets stop
								// retrying.
								defaultLocation = new Position(50.449439, 30.525373);
							}
						}

						return defaultLocation ?? new Position(50.449439, 30.525373);
					}
				}


				public static class GooglePlaces
				{
					/// <summary>
					/// Both keys come from string resources and are null when there is no context
					/// or reading fails.
					/// </summary>
					public static string Key
					{
						get
						{
							try
							{
								var context = Utilities.Context;
								if (context != null && context.Resources != null)
									return context.Resources.GetString(Resource.String.mapGpKey);
							}
							catch { }

							return null;
						}
					}

					public static string WebKey
					{
						get
						{
							try
							{
								var context = Utilities.Context;
								if (context != null && context.Resources != null)
									return context.Resources.GetString(Resource.String.mapGpWebKey);
							}
							catch { }

							return null;
						}
					}
				}
			}
		}

		public static class Current
		{
			/// <summary>
			/// Order is held only in memory, while SettingsOrder is the persisted copy. The two are
			/// independent in this code.
			/// </summary>
			private static Order _order = null;

			private static IOrderApi _orderApi = null;

			public static Order Order
			{
				get
				{
					return _order;
				}
				set
				{
					_order = value;
				}
			}

			public static Order SettingsOrder
			{
				get
				{
					string orderSerialized;
					// Reads bypass the cache, so each get deserializes a new Order from
					// preferences.
					return App.Parameters.TryGetValue("Order", out orderSerialized, false) && !String.IsNullOrEmpty(orderSerialized) ? JsonConvert.DeserializeObject<Order>(orderSerialized) : null;
				}
				set
				{
					// A null or empty order removes the key rather than storing an empty object.
					if (value == null || value.IsEmpty)
						App.Parameters.Remove("Order", false);
					else
						App.Parameters.AddOrUpdateValue("Order", JsonConvert.SerializeObject(value), false);
				}
			}


			public static IOrderApi OrderApi
			{
				get
				{
					// Created on first access and reused afterwards.
					if (_orderApi == null)
						_orderApi = new OrderApiImplementation();

					return _orderApi;
				}
			}


			public static IList<OrderPaymentMethod> OrderPaymentMethodList
			{
				get
				{
					// True means the list came from the cache unchanged. Any fix-up below resets
					// it to false so the result is cached again.
					var isCachedToSave = false;
					IList<OrderPaymentMethod> orderPaymentMethodList;

					if (App.Parameters.tryGetCachedValue("PaymentModeList", out orderPaymentMethodList))
						isCachedToSave = true;
					else
					{
						string orderPaymentMethodListSerialized;

						// tryGetValueCommon only tests that the key exists here. The list itself
						// comes from deserializing the stored JSON with
						// OrderPaymentMethodJsonConverter.
						if (Parameters.tryGetValueCommon("PaymentModeList", out orderPaymentMethodList, false)
							&& App.Parameters.TryGetValue("PaymentModeList", out orderPaymentMethodListSerialized, false)
							&& !String.IsNullOrEmpty(orderPaymentMethodListSerialized))
							orderPaymentMethodList = JsonConvert.DeserializeObject<IList<OrderPaymentMethod>>(orderPaymentMethodListSerialized, new OrderPaymentMethodJsonConverter());
					}

					var needToBuildCommon = false;
					// When no list is stored, the result is a single Cash method marked as
					// default.
					if (orderPaymentMethodList == null)
					{
						orderPaymentMethodList = new List<OrderPaymentMethod>();
						needToBuildCommon = true;
						isCachedToSave = false;
					}

					// For example, a stored [Card, not default] gains a non-default Cash entry
					// here, then the block below makes Cash the default, giving [Card, Cash*].
					// These changes apply to the list object itself, including a list taken from
					// the cache.
					if (needToBuildCommon || !orderPaymentMethodList.Where(pm => { return pm.Mode == OrderPaymentMethodEnum.Cash; }).Any())
					{
						orderPaymentMethodList.Add(new OrderPaymentMethod()
						{
							Mode = OrderPaymentMethodEnum.Cash,
							IsDefault = needToBuildCommon
						});

						isCachedToSave = false;
					}

					if (!needToBuildCommon)
					{
						var defaultMethod = orderPaymentMethodList.Where(pm => { return pm.IsDefault; }).FirstOrDefault();
						if (defaultMethod == null)
						{
							// Picks the first Cash entry, which the step above guarantees exists
							// by this point.
							defaultMethod = orderPaymentMethodList.Where(pm => { return pm.Mode == OrderPaymentMethodEnum.Cash; }).FirstOrDefault() ?? orderPaymentMethodList.Where(pm => { return pm.Mode == OrderPaymentMethodEnum.Card; }).FirstOrDefault();
							if (defaultMethod != null)
							{
								defaultMethod.IsDefault = true;
								isCachedToSave = false;
							}
						}

					}

					// Only fresh or modified lists go into the cache. Nothing here writes them
					// back to preferences.
					if (!isCachedToSave)
						Parameters.setCachedValue("PaymentModeList", orderPaymentMethodList);

					return orderPaymentMethodList;

				}
				set
				{
					// An empty list removes the key. Writing with useCache drops the cached list,
					// so the next get rebuilds it from the new JSON.
					if (value == null || !value.Any())
						App.Parameters.Remove("PaymentModeList");
					else
						App.Parameters.AddOrUpdateValue("PaymentModeList", value.SerializeObject(), useCache: true);
				}
			}


			public static class Client
			{
				/// <summary>
				/// Shared between callers, so repeated requests for popular places reuse one
				/// request.
				/// </summary>
				private static Task<ClientPlaceListResult> popularPlacesTask = null;

				public static Task<ClientPlaceListResult> GetPopularPlaces(CancellationToken? token)
				{
					// A new request for 10 places starts only when there is none or the last one
					// completed with IsOk false. A running or successful task is returned as is,
					// so tokens passed by later callers are not used.
					if (popularPlacesTask == null || popularPlacesTask.IsCompleted && !popularPlacesTask.Result.IsOk)
						popularPlacesTask = App.Current.OrderApi.GetPopularPlaceList(10, token);

					return popularPlacesTask;
				}

				public static void ClearPopularPlacesTask()
				{
					// Forces the next GetPopularPlaces call to start a fresh request.
					popularPlacesTask = null;
				}

				/// <summary>
				/// Not cached: each call goes straight to the order API.
				/// </summary>
				public static Task<ClientOrderListResult> GetOrderList(int offset, int limit, bool? isOnlyOpen, CancellationToken? token)
				{
					return App.Current.OrderApi.GetOrderList(offset, limit, isOnlyOpen, token);
				}
			}
		}
	}
}
