/*
 * Shared static helpers: null-tolerant string joining and list editing, cleanup of phone numbers,
 * numbers and language codes, number formatting, startup registration of converters and engines
 * found through assembly attributes, and a debug logger that tags each line with thread and time.
 * Several helpers return null or false on empty input rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Android.OS;
using Android.Util;

namespace CalveVia.Client {
	public static class Utilities {


		#region comparer

		/// <summary>
		/// Compare two objects for equality
		/// </summary>
		public static bool Compare<T>(T v1, T v2) {
			// The default comparer uses IEquatable<T> when present and treats two nulls as equal.
			System.Collections.Generic.EqualityComparer<T> comparer = System.Collections.Generic.EqualityComparer<T>.Default;
			return comparer.Equals(v1, v2);
		}

		#endregion


		#region STRING


		/// <summary>
		/// Multiple strings concatenation with separator
		/// </summary>
		public static string StringJoin(string separator, params string[] args) {
			return StringJoin(separator, (IEnumerable<string>)args);
		}

		/// <summary>
		/// Same as string.Join, but avoids empty string
		/// </summary>
		public static string StringJoin(string separator, IEnumerable<string> args) {
			// Null or empty input gives null, but entries that are all empty give ""; for example
			// ("-", "a", "", "b") gives "a-b".
			if (args == null || !args.Any())
				return null;
			return string.Join(separator, args.Where(s => !string.IsNullOrEmpty(s)));
		}


		#endregion

		#region extensions

		public static bool In<T> (this T val, params T[] values) where T : struct {

			// For example 3.In(1, 3) is true.
			return values.Contains(val);

		}
		#endregion

		public static string CheckEmptyString(string text, string defaultText = "\t") {
			// Only null or "" are replaced; whitespace text is returned unchanged.
			return string.IsNullOrEmpty(text) ? defaultText : text;
		}

		#region COLLECTIONS


		/// <summary>
		/// Makes destination match source in place, keeping the same list instance: existing slots
		/// are overwritten, extras appended, and the leftover tail removed. A destination [a, b, c]
		/// with source [x] ends as [x]; a null source empties it.
		/// </summary>
		public static void AssignCollection<T>(this IList<T> destination, IEnumerable<T> source) {

			if (destination == null)
				return;

			var iCheck = 0;
			if (source != null) {
				var iDstLength = destination.Count();
				foreach (var item in source) {
					if (iCheck < iDstLength) {
						// change existing item
						destination[iCheck] = item;
					} else {
						destination.Add(item);
					}
					iCheck += 1;
				}
			}
			while (destination.Count() > iCheck) {
				destination.RemoveAt(iCheck);
			}
		}

		/// <summary>
		/// Add item to a list
		/// </summary>
		public static void AddListItem<T>(ref IList<T> list, T item, bool allowNull = false) {
			if (!allowNull && item == null)
				return;
			// Unless allowNull is set, null items and empty strings are skipped and the list is
			// not created.
			if (!allowNull && item is string && ((string)(object)item).Equals(string.Empty))
				return;
			if (list == null)
				list = new List<T>();
			list.Add(item);
		}

		#endregion



		public static bool IsLanguageAvailable(string code) {
			try {
				// The code is trimmed and lowercased before lookup; any exception returns false.
				return !string.IsNullOrWhiteSpace(code) && App.Current.AvailableLanguages.Contains(code.Trim().ToLowerInvariant());
			} catch { }
			return false;
		}
		

		public static string ClearPhoneNumber(string phoneNumber) {
			if (!string.IsNullOrEmpty(phoneNumber)) {
				// Keeps only digit characters, so "+38 (050) 12" becomes "3805012"; input with no
				// digits returns null.
				phoneNumber = new string(phoneNumber.Where(c => char.IsDigit(c)).ToArray());
			}
			return string.IsNullOrEmpty(phoneNumber) ? null : phoneNumber;
		}
		/// <summary>
		/// double parse
		/// </summary>
		public static bool TryParseDouble(string s, out double result) {
			result = default(double);
			if (string.IsNullOrWhiteSpace(s))
				return false;
			// Commas become dots and the invariant culture is used, so "1,5" and "1.5" both give
			// 1.5.
			return double.TryParse(s.Replace(',', '.').Trim(), global::System.Globalization.NumberStyles.Any, global::System.Globalization.CultureInfo.InvariantCulture, out result);
		}

		/// <summary>
		/// Format a double to a string with custom number of decimal places
		/// </summary>
		/// <param name="value"></param>
		/// <param name="decimalPlaces">Number of decimal places</param>
		public static string DoubleToString(double value, int decimalPlaces) {
			// Positive decimalPlaces use the culture's grouped N format, e.g. 1234.5 with 2 gives
			// "1,234.50" under an English culture; zero or less rounds to a whole number.
			return decimalPlaces > 0 ? string.Format("{0:N" + Math.Abs(decimalPlaces) + "}", value) : $"{value:F0}";
		}

		#region attributes


		private static void searchAttributeInAssembly<TAttribute>(global::System.Reflection.Assembly assembly, Action<TAttribute> processFunction) where TAttribute : Attribute {
			var attrType = typeof(TAttribute);
			Attribute[] attributes;
			try {
				attributes = assembly.GetCustomAttributes(attrType).ToArray();
			} catch (FileNotFoundException) {
				return;
			}
			foreach (var attribute in attributes) {
				processFunction((TAttribute)attribute);
			}
		}

		/// <summary>
		/// Search CalveVia Attributes in given Assembly, and process them, by registering CalveVia Engines and other Attributes Processes
		/// </summary>
		/// <param name="assemblies"></param>
		public static void ProcessAssemblyAttributes(System.Reflection.Assembly[] assemblies) {
			// Each assembly is scanned for five attribute kinds, and every attribute found
			// registers its implementor with the matching converter, engine list or search map.
			foreach (var assembly in assemblies) {

				// Register Native Place Json Abstract Convertors
				searchAttributeInAssembly<Geo.NativePlaceJsonConvertableAttribute>(assembly, (attr) => {
					Geo.NativePlaceJsonConverter.Register(attr.TypeNameString, attr.Implementor);
				});

				searchAttributeInAssembly<Geo.EnginePriorityAttribute>(assembly, attr => {
					SingletonContainer<Geo.Engine>.Instance.AddEngine(attr.Priority, attr.Implementor);
				});

				searchAttributeInAssembly<Geo.NativePlaceSearchableAttribute>(assembly, attr => {
					Geo.Place.SearchMap.Add(attr.Implementor, attr.IsSingle);
				});

				searchAttributeInAssembly<Models.Order.CarTypeJsonConvertableAttribute>(assembly, attr => {
					Models.Order.CarTypeJsonConverter.Register(attr.TypeNameString, attr.Implementor);
				});

				searchAttributeInAssembly<Models.Payment.MethodJsonConvertableAttribute>(assembly, attr => {
					Models.Payment.MethodJsonConverter.Register(attr.TypeNameString, attr.Implementor);
				});
			}
		}
		#endregion

		#region Debug
		/// <summary>
		/// Alternative Debug Log
		/// </summary>
		public static class Debug {
			public static void WriteLine(object classObject, string functionParameters = null, string text = null, [CallerMemberName] string functionName = null) {

				// Each line reads as thread info, then " - ", then Class.Method(params):text;
				// thread info is the main-looper flag, the current looper and a local timestamp.
				string logText = string.Format("{0} - {1}{2}({3}){4}",
					// Current Thread
					Android.OS.Looper.MyLooper() == Android.OS.Looper.MainLooper
							? $"{true} | {Android.OS.Looper.MyLooper()} | {DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff")}"
							: $"{Android.OS.Looper.MyLooper() == Android.OS.Looper.MainLooper} | {Android.OS.Looper.MyLooper()} | {DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff")}",
					// Class Object
					classObject == null ? "" : string.Format($"{classObject.GetType().FullName}."),
					// Function Name
					string.IsNullOrEmpty(functionName) ? "" : functionName,
					// Parameters
					string.IsNullOrEmpty(functionParameters) ? "" : functionParameters,
					// Additional Text
					string.IsNullOrEmpty(text) ? "" : $":{text}"
				);
				Android.Util.Log.WriteLine(LogPriority.Debug, "PTNPNH", logText);
			}
		}
		#endregion
	}
}
