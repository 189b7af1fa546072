// Stand-in for the small corners of Mono.Android: Android (Manifest, framework Resource ids), Android.Runtime,
// Android.OS, Android.Util, Android.Annotation, Android.Animation, Android.Net, Android.Preferences, Android.Text(.Format/.Style).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
		}
	}

	public sealed partial class Resource
	{
		public static class Id
		{
			public const int Content = 0x01020002;
			public const int Edit = 0x01020003;
			public const int Icon = 0x01020006;
			public const int Icon1 = 0x01020007;
			public const int Icon2 = 0x01020008;
			public const int List = 0x0102000a;
			public const int Progress = 0x0102000d;
			public const int SecondaryProgress = 0x0102000f;
			public const int TabHost = 0x01020012;
			public const int Text1 = 0x01020014;
			public const int Text2 = 0x01020015;
			public const int InputArea = 0x0102001e;
			public const int ListContainer = 0x0102003e;
		}

		public static class Attribute
		{
			public const int ColorPrimary = 0x01010433;
			public const int ColorAccent = 0x01010435;
			public const int TextColorPrimary = 0x01010036;
		}

		public static class Layout
		{
			public const int SimpleListItemActivated1 = 0x01090016;
		}
	}
}

namespace Android.Runtime
{
	public enum JniHandleOwnership { DoNotTransfer = 0 }

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class GeneratedEnumAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Assembly)]
	public class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
		public string FullName { get; }
		public bool IsApplication { get; set; }
	}
}

namespace Android.Annotation
{
	public class TargetApiAttribute : Attribute { public int Value { get; set; } }
}

namespace Android.Animation
{
	public class ObjectAnimator : Java.Lang.Object { public void Start() { } }
}

namespace Android.OS
{
	public interface IBinder { }

	public enum BuildVersionCodes
	{
		JellyBeanMr1 = 17, JellyBeanMr2 = 18, Kitkat = 19, Lollipop = 21, M = 23, N = 24, O = 26
	}

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>
			/// Settable and 28 by default, unlike Android, where the value is read-only and reports
			/// the device's API level.
			/// </summary>
			public static BuildVersionCodes SdkInt { get; set; } = (BuildVersionCodes)28;
		}
	}

	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		public void PutLong(string key, long value) => values[key] = value;
		public void PutInt(string key, int value) => values[key] = value;
		public void PutIntArray(string key, int[] value) => values[key] = value;
		public bool ContainsKey(string key) => values.ContainsKey(key);
		public int[] GetIntArray(string key) => values.TryGetValue(key, out var v) ? v as int[] : null;
	}

	public enum ParcelableWriteFlags { None = 0 }

	public interface IParcelable { }
	public interface IParcelableCreator { }

	public sealed class Parcel : Java.Lang.Object
	{
		readonly Queue<string> values = new Queue<string>();
		public void WriteString(string value) => values.Enqueue(value);
		public string ReadString() => values.Count > 0 ? values.Dequeue() : null;
	}

	public sealed class LocaleList : Java.Lang.Object
	{
		public LocaleList(params Java.Util.Locale[] list) { List = list; }
		internal Java.Util.Locale[] List { get; }
		public static LocaleList Default { get; set; }
	}
}

namespace Android.Util
{
	public interface IAttributeSet { }

	public enum ComplexUnitType { Px = 0, Dip = 1 }

	public enum LogPriority { Debug = 3 }

	public static class Log
	{
		public static int WriteLine(LogPriority priority, string tag, string msg)
		{
			System.Diagnostics.Debug.WriteLine($"{priority} {tag}: {msg}");
			return 0;
		}
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		/// <summary>
		/// Fixed at density 1 and 160 dpi here, whereas Android reports the actual screen's values.
		/// </summary>
		public float Density { get; } = 1;
		public int DensityDpi => 160;
	}

	public static class TypedValue
	{
		/// <summary>
		/// The unit is ignored and every value is multiplied by Density, which is 1, so Px and Dip
		/// both come back unchanged.
		/// </summary>
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) => value * metrics.Density;
	}
}

namespace Android.Net
{
	public abstract class Uri : Java.Lang.Object
	{
		public static Uri Parse(string uriString) => new Impl(uriString);

		public Builder BuildUpon() => new Builder(ToString());

		public string GetQueryParameter(string key)
		{
			var s = ToString();
			int q = s.IndexOf('?');
			if (q < 0)
				return null;
			foreach (var pair in s.Substring(q + 1).Split('#')[0].Split('&'))
			{
				var kv = pair.Split('=', 2);
				if (System.Uri.UnescapeDataString(kv[0]) == key)
					return kv.Length > 1 ? System.Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
			}
			return null;
		}

		sealed class Impl : Uri
		{
			readonly string s;
			public Impl(string s) { this.s = s; }
			public override string ToString() => s;
		}

		public sealed class Builder : Java.Lang.Object
		{
			string s;
			internal Builder(string s) { this.s = s; }
			public Builder AppendQueryParameter(string key, string value)
			{
				s += (s.Contains('?') ? "&" : "?") + System.Uri.EscapeDataString(key) + "=" + System.Uri.EscapeDataString(value ?? "");
				return this;
			}
			public Uri Build() => Parse(s);
		}
	}
}

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
			context.GetSharedPreferences("default_preferences", FileCreationMode.Private);
	}
}

namespace Android.Text
{
	[Flags]
	public enum InputTypes { ClassText = 1, ClassNumber = 2, ClassPhone = 3, TextVariationPassword = 0x80 }

	public class TextPaint : Android.Graphics.Paint { }

	public class SpannableString : Java.Lang.Object, Java.Lang.ICharSequence
	{
		readonly string text;
		public SpannableString(string source) { text = source ?? ""; }
		/// <summary>
		/// Spans are dropped, so styled text renders plain in this stub.
		/// </summary>
		public void SetSpan(Java.Lang.Object what, int start, int end, int flags) { }
		public int Length() => text.Length;
		public override string ToString() => text;
	}
}

namespace Android.Text.Format
{
	public static class DateFormat
	{
		/// <summary>
		/// Returns one fixed pattern whatever the locale or skeleton, where Android picks a pattern
		/// suited to the locale.
		/// </summary>
		public static string GetBestDateTimePattern(Java.Util.Locale locale, string skeleton) => "EEE, MMM dd";
		/// <summary>
		/// Always true, unlike Android, which follows the user's 12/24-hour setting.
		/// </summary>
		public static bool Is24HourFormat(Context context) => true;
	}
}

namespace Android.Text.Style
{
	public class AbsoluteSizeSpan : Java.Lang.Object { public AbsoluteSizeSpan(int size) { } }
}

// namespaces the app imports without using a type from them
namespace Android.Provider { class Namespace { } }
namespace Android.Text.Util { class Namespace { } }
