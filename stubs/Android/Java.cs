// Stand-in for the Java.* bindings of Mono.Android (java.lang, java.util, java.text, Java.Interop, javax): plain .NET classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Android.Runtime;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		public Object() { }
		public Object(IntPtr handle, JniHandleOwnership transfer) { }
		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		protected virtual void Dispose(bool disposing) { }
		public virtual bool Equals(Object obj) => base.Equals(obj);
		public static implicit operator Object(int value) => new Integer(value);
		public static implicit operator Object(string value) => value == null ? null : new String(value);
	}

	public abstract class Boxed<T> : Object
	{
		internal readonly T Value;
		protected Boxed(T value) { Value = value; }
		public override bool Equals(object obj) => obj is Boxed<T> b && EqualityComparer<T>.Default.Equals(b.Value, Value);
		public override int GetHashCode() => Value.GetHashCode();
		public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
	}

	public sealed class Integer : Boxed<int>
	{
		public Integer(int value) : base(value) { }
		public int IntValue() => Value;
	}


	public sealed class String : Boxed<string>
	{
		public String(string value) : base(value) { }

		// java.lang.String.format for the %[0][width](d|s) specifiers
		public static string Format(Java.Util.Locale l, string format, params Object[] args)
		{
			int i = 0;
			// Only %d, %s and %% with an optional 0 flag and width are replaced; any other
			// specifier, such as %.2f, stays in the text as it is, where Java formats it or
			// throws, and the locale argument is ignored.
			return Regex.Replace(format, @"%(0?)(\d*)([ds%])", m =>
			{
				if (m.Groups[3].Value == "%")
					return "%";
				var s = args[i++]?.ToString() ?? "null";
				int width = m.Groups[2].Value.Length > 0 ? int.Parse(m.Groups[2].Value) : 0;
				return s.PadLeft(width, m.Groups[1].Value == "0" ? '0' : ' ');
			});
		}
	}

	public class IllegalStateException : Exception { }

	public interface ICharSequence
	{
		int Length();
	}
}

namespace Java.Util
{
	public class Locale : Java.Lang.Object
	{
		public Locale(string language) { Language = (language ?? "").ToLowerInvariant(); }
		public string Language { get; }
		public static Locale Default { get; set; } = new Locale("en");
		public override string ToString() => Language;
		public override bool Equals(object obj) => obj is Locale l && l.Language == Language;
		public override int GetHashCode() => Language.GetHashCode();
	}

	public class TimeZone : Java.Lang.Object
	{
		public static TimeZone Default { get; } = new TimeZone();
	}

	public class Date : Java.Lang.Object
	{
		internal readonly DateTime Value;
		internal Date(DateTime value) { Value = value; }
	}

	public enum CalendarField { Year = 1, Month = 2, Date = 5, HourOfDay = 11, Minute = 12, Second = 13, Millisecond = 14 }

	public class Calendar : Java.Lang.Object
	{
		DateTime value = DateTime.Now;

		/// <summary>
		/// The zone argument is ignored and the calendar starts at local DateTime.Now, while
		/// java.util.Calendar.getInstance works in the given zone; FirstDayOfWeek is fixed at 2
		/// (Monday) instead of depending on the locale.
		/// </summary>
		public static Calendar GetInstance(TimeZone zone) => new Calendar();
		public int FirstDayOfWeek => 2;
		public Date Time => new Date(value);

		public int Get(CalendarField field) => field switch
		{
			CalendarField.Year => value.Year,
			CalendarField.Month => value.Month - 1,
			CalendarField.Date => value.Day,
			CalendarField.HourOfDay => value.Hour,
			CalendarField.Minute => value.Minute,
			CalendarField.Second => value.Second,
			_ => value.Millisecond,
		};

		public void Set(CalendarField field, int v) => Add(field, v - Get(field));

		public void Add(CalendarField field, int amount) => value = field switch
		{
			CalendarField.Year => value.AddYears(amount),
			CalendarField.Month => value.AddMonths(amount),
			CalendarField.Date => value.AddDays(amount),
			CalendarField.HourOfDay => value.AddHours(amount),
			CalendarField.Minute => value.AddMinutes(amount),
			CalendarField.Second => value.AddSeconds(amount),
			_ => value.AddMilliseconds(amount),
		};

		public bool Before(Java.Lang.Object when) => when is Calendar c && value < c.value;
		public bool After(Java.Lang.Object when) => when is Calendar c && value > c.value;
	}

	public interface IMap
	{
		Java.Lang.Object Get(Java.Lang.Object key);
		Java.Lang.Object Put(Java.Lang.Object key, Java.Lang.Object value);
	}

	public class HashMap : Java.Lang.Object, IMap
	{
		readonly Dictionary<Java.Lang.Object, Java.Lang.Object> map = new Dictionary<Java.Lang.Object, Java.Lang.Object>();
		public Java.Lang.Object Get(Java.Lang.Object key) => map.TryGetValue(key, out var v) ? v : null;
		public Java.Lang.Object Put(Java.Lang.Object key, Java.Lang.Object value) { var old = Get(key); map[key] = value; return old; }
	}
}

namespace Java.Text
{
	public class SimpleDateFormat : Java.Lang.Object
	{
		readonly string pattern;
		/// <summary>
		/// The locale argument is dropped: Format takes its culture from Locale.Default, and the
		/// TimeZone property is never applied, unlike java.text.SimpleDateFormat.
		/// </summary>
		public SimpleDateFormat(string pattern, Java.Util.Locale locale) { this.pattern = pattern; }
		public Java.Util.TimeZone TimeZone { get; set; }

		// java pattern letters E, M, d, y map onto .NET ddd/MMM/dd/yyyy closely enough
		public string Format(Java.Util.Date date) =>
			date.Value.ToString(Regex.Replace(pattern, "E+", "ddd"), CultureInfo.GetCultureInfo(Java.Util.Locale.Default.Language));
	}
}

namespace Java.Interop
{
	[AttributeUsage(AttributeTargets.Method)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string name) { Name = name; }
		internal string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
	public class ExportFieldAttribute : Attribute { public ExportFieldAttribute(string name) { } }
}

// namespaces the app imports without using a type from them
namespace Javax { class Namespace { } }
