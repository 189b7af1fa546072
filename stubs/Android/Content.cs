// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res: contexts, intents, shared preferences
// (a JSON file per name in the phone's data folder) and resources read from the app's Resources/values*.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.Res;
using Android.Views;
using Newtonsoft.Json;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string LocationService = "location";
		public const string InputMethodService = "input_method";

		public abstract Resources Resources { get; }
		public virtual Context ApplicationContext => Application.Context;
		public virtual Resources.Theme Theme => new Resources.Theme(Resources);
		public string GetString(int resId) => Resources.GetString(resId);
		/// <summary>
		/// Only the location and input-method names give a service, and each call makes a new
		/// object. Any other name gives null, unlike Android, which provides many more services.
		/// </summary>
		public virtual Java.Lang.Object GetSystemService(string name) => name == LocationService ? new Android.Locations.LocationManager() : name == InputMethodService ? new Android.Views.InputMethods.InputMethodManager() : null;
		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);
		public virtual Context CreateConfigurationContext(Configuration overrideConfiguration) => new ContextImpl(new Resources(overrideConfiguration));
		public virtual void StartActivity(Intent intent) => ActivityManager.Start(null, intent, null);
	}

	// the platform's own context (what Android passes to AttachBaseContext)
	sealed class ContextImpl : Context
	{
		readonly Resources resources;
		public ContextImpl(Resources resources) { this.resources = resources; }
		public override Resources Resources => resources;
	}

	public class ContextWrapper : Context
	{
		public ContextWrapper(Context @base) { BaseContext = @base; }
		public Context BaseContext { get; private set; }
		protected virtual void AttachBaseContext(Context @base) => BaseContext = @base;
		internal void Attach(Context @base) => AttachBaseContext(@base);
		public override Resources Resources => BaseContext.Resources;
		public override Context ApplicationContext => BaseContext.ApplicationContext;
		public override Java.Lang.Object GetSystemService(string name) => BaseContext.GetSystemService(name);
		public override ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => BaseContext.GetSharedPreferences(name, mode);
		public override Context CreateConfigurationContext(Configuration overrideConfiguration) => BaseContext.CreateConfigurationContext(overrideConfiguration);
	}

	public enum FileCreationMode { Private = 0 }

	[Flags]
	public enum ActivityFlags { ClearTop = 0x04000000, NewTask = 0x10000000 }

	public class Intent : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> Extras = new Dictionary<string, object>();
		internal Type Component;
		internal string Action;
		internal string Data;
		internal ActivityFlags Flags;

		public Intent() { }
		public Intent(Context packageContext, Type type) { Component = type; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri?.ToString(); }

		public const string ActionCall = "android.intent.action.CALL";
		public const string ActionDial = "android.intent.action.DIAL";

		public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }
		public Intent PutExtra(string name, bool value) { Extras[name] = value; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public bool HasExtra(string name) => Extras.ContainsKey(name);
		public string GetStringExtra(string name) => Extras.TryGetValue(name, out var v) ? v as string : null;
		public bool GetBooleanExtra(string name, bool defaultValue) => Extras.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
	}

	public class IntentSender : Java.Lang.Object
	{
		public class SendIntentException : Exception { }
	}

	public interface IDialogInterface
	{
		void Dismiss();
	}

	public interface IDialogInterfaceOnDismissListener
	{
		void OnDismiss(IDialogInterface dialog);
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	public interface ISharedPreferences
	{
		bool Contains(string key);
		string GetString(string key, string defValue);
		int GetInt(string key, int defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor Remove(string key);
		bool Commit();
		void Apply();
	}

	// one JSON file per name under SharedPreferences.Folder
	sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		internal static string Folder;
		static readonly Dictionary<string, SharedPreferences> all = new Dictionary<string, SharedPreferences>();

		readonly string path;
		readonly Dictionary<string, object> values;

		SharedPreferences(string path)
		{
			this.path = path;
			values = path != null && File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) : new Dictionary<string, object>();
		}

		internal static SharedPreferences Get(string name)
		{
			lock (all)
			{
				if (!all.TryGetValue(name, out var p))
					all[name] = p = new SharedPreferences(Folder == null ? null : Path.Combine(Folder, name + ".json"));
				return p;
			}
		}

		internal static void Reset() { lock (all) all.Clear(); }

		public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
		/// <summary>
		/// A stored value of another type gives the default here, where Android's preferences throw
		/// a ClassCastException.
		/// </summary>
		public string GetString(string key, string defValue) { lock (values) return values.TryGetValue(key, out var v) && v is string s ? s : defValue; }
		/// <summary>
		/// Numbers loaded from the JSON file come back as long, which is why long is accepted as
		/// well as int.
		/// </summary>
		public int GetInt(string key, int defValue) { lock (values) return values.TryGetValue(key, out var v) && v is long or int ? Convert.ToInt32(v) : defValue; }
		public ISharedPreferencesEditor Edit() => new Editor(this);

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly SharedPreferences owner;
			readonly List<(string key, object value, bool remove)> changes = new List<(string, object, bool)>();
			public Editor(SharedPreferences owner) { this.owner = owner; }
			public ISharedPreferencesEditor PutString(string key, string value) { changes.Add((key, value, value == null)); return this; }
			public ISharedPreferencesEditor PutInt(string key, int value) { changes.Add((key, value, false)); return this; }
			public ISharedPreferencesEditor Remove(string key) { changes.Add((key, null, true)); return this; }
			/// <summary>
			/// Apply writes the file at once, unlike Android, where apply commits to memory and
			/// writes to disk in the background.
			/// </summary>
			public void Apply() => Commit();
			public bool Commit()
			{
				lock (owner.values)
				{
					// The change list is never cleared, so committing the same editor again
					// replays its changes, while Android's editor starts empty after each commit.
					foreach (var (key, value, remove) in changes)
						if (remove) owner.values.Remove(key); else owner.values[key] = value;
					if (owner.path != null)
					{
						Directory.CreateDirectory(Path.GetDirectoryName(owner.path));
						File.WriteAllText(owner.path, JsonConvert.SerializeObject(owner.values, Formatting.Indented));
					}
				}
				return true;
			}
		}
	}
}

namespace Android.Content.PM
{
	public enum ScreenOrientation { Portrait = 1 }
	public enum Permission { Granted = 0 }
}

namespace Android.Content.Res
{
	public class Configuration : Java.Lang.Object
	{
		public Configuration() { }
		public Configuration(Configuration o) { Locale = o?.Locale; Locales = o?.Locales; }
		public Java.Util.Locale Locale { get; set; }
		public Android.OS.LocaleList Locales { get; set; }
		public void SetLocale(Java.Util.Locale loc) { Locale = loc; Locales = new Android.OS.LocaleList(loc); }
	}

	public class Resources : Java.Lang.Object
	{
		Configuration configuration;

		internal Resources(Configuration configuration) { this.configuration = new Configuration(configuration); }

		public Configuration Configuration => configuration;
		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
		public void UpdateConfiguration(Configuration config, Android.Util.DisplayMetrics metrics) => configuration = new Configuration(config);

		internal string Language => (configuration.Locale ?? Java.Util.Locale.Default)?.Language;

		public string GetString(int id) => ResourceTable.Value("string", id, Language);
		public string[] GetStringArray(int id) => ResourceTable.Array(id, Language);
		public int GetInteger(int id) => int.Parse(ResourceTable.Value("integer", id, Language));
		public float GetDimension(int id) => ResourceTable.Dimension(ResourceTable.Value("dimen", id, Language));
		internal int GetColor(int id) => ResourceTable.Color(ResourceTable.Value("color", id, Language));

		public class Theme : Java.Lang.Object
		{
			readonly Resources resources;
			internal Theme(Resources resources) { this.resources = resources; }
			/// <summary>
			/// Reads only from the passed attribute set and ignores the theme and both
			/// default-style arguments. With a null set every HasValue is false, unlike Android,
			/// which resolves the attributes from the theme.
			/// </summary>
			public TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet set, int[] attrs, int defStyleAttr, int defStyleRes) => new TypedArray(set as AttributeSet, attrs, resources);
		}
	}

	public class TypedArray : Java.Lang.Object
	{
		readonly AttributeSet set;
		readonly int[] attrs;
		readonly Resources resources;
		internal TypedArray(AttributeSet set, int[] attrs, Resources resources) { this.set = set; this.attrs = attrs; this.resources = resources; }

		string Raw(int index) => set?.Get(ResourceTable.NameOf(attrs[index]));
		public bool HasValue(int index) => Raw(index) != null;
		public Android.Graphics.Color GetColor(int index, int defValue) => new Android.Graphics.Color(Raw(index) is string s ? (s.StartsWith("@color/") ? ResourceTable.Color(ResourceTable.Value("color", ResourceTable.IdOf("color", s.Substring(7)), resources.Language)) : ResourceTable.Color(s)) : defValue);
		public void Recycle() { }
	}

	public class ColorStateList : Java.Lang.Object
	{
		internal int Color;
		public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList { Color = color.ToArgb() };
	}
}
