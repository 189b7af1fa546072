/*
 * Finds Android objects of a requested type, and parses and formats numbers. GetObject unwraps
 * ContextWrapper base contexts. If nothing matches, it falls back level by level through the
 * current activity, the application context, Application.Context and MainApplication.Instance.
 */
namespace ua.com.calvevia.online
{
	using System;
	using Android.App;
	using Android.Content;
	using Plugin.CurrentActivity;
	using static System.Double;
	using static System.Globalization.NumberStyles;
	using static System.Globalization.CultureInfo;

	public static class Utilities
	{
		public static Activity Activity => GetObject<Activity>(null);

		public static Context Context => GetObject<Context>(null);

		/// <summary>
		/// A null level turns the fallback off. Each level swallows its exceptions, and any level
		/// past 3 returns null.
		/// </summary>
		public static T GetObject<T>(object o, int? level = 0)
			where T : class
		{
			if (null != o)
			{
				if (o is T)
				{
					return (o as T);
				}
				else if (o is ContextWrapper)
				{
					var result = GetObject<T>((o as ContextWrapper).BaseContext, level);
					if (null != result)
					{
						return result;
					}
				}
			}
			if (level.HasValue)
			{
				switch (level.Value)
				{
					case 0:
						try
						{
							return GetObject<T>(CrossCurrentActivity.Current.Activity, level + 1);
						}
						catch
						{
						}
						break;
					case 1:
						try
						{
							// Activity and Context types skip this level and pass null straight on
							// to level 2.
							return GetObject<T>((typeof(Context).IsAssignableFrom(typeof(T))) ? null : Context.ApplicationContext, level + 1);
						}
						catch
						{
						}
						break;
					case 2:
						try
						{
							return GetObject<T>(Application.Context, level + 1);
						}
						catch
						{
						}
						break;
					case 3:
						try
						{
							return GetObject<T>(MainApplication.Instance, level + 1);
						}
						catch
						{
						}
						break;
				}
			}
			return null;
		}

		public static Activity GetActivity(object o, int? level = 0)
			{ return GetObject<Activity>(o, level); }
		public static Context GetContext(object o, int? level = 0)
			{ return GetObject<Context>(o, level); }

		public static bool TryParseDouble(string s, out double result)
		{
			result = default(double);
			if (string.IsNullOrWhiteSpace(s))
			{
				return false;
			}
			// Commas become dots before invariant parsing, so "3,75" gives 3.75. Null or blank
			// input gives false with a result of 0.
			return TryParse(s.Replace(',', '.').Trim(), Any, InvariantCulture, out result);
		}

		/// <summary>
		/// Positive places use the current culture's N format with group separators. Zero or
		/// negative places round to a whole number, so 1234.7 gives "1235".
		/// </summary>
		public static string DoubleToString(double value, int decimalPlaces) =>
			0 < decimalPlaces
				? string.Format("{0:N" + Math.Abs(decimalPlaces).ToString() + "}", value)
				: value.ToString("F0");
	}
}
