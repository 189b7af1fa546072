// Stand-in for Android.Widget, Android.Text.Method and Android.Webkit: the framework widgets a layout can declare,
// holding their state (text, hint, checked, rating, image, tabs...), toasts (recorded) and a WebView that records what
// it loads and keeps its client and JavaScript interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Text.Method
{
	public interface ITransformationMethod { }
}

namespace Android.Widget
{
	public enum ToastLength { Short = 0, Long = 1 }
	public enum ChoiceMode { Multiple = 2 }
	public enum Orientation { Horizontal = 0 }
	public enum LayoutRules { RightOf = 1, CenterInParent = 13 }

	public class Toast : Java.Lang.Object
	{
		internal static readonly List<string> Shown = new List<string>();
		readonly string text;
		Toast(string text) { this.text = text; }
		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
		/// <summary>
		/// The text is only appended to Shown; nothing is displayed and the MakeText duration is
		/// ignored.
		/// </summary>
		public void Show() { lock (Shown) Shown.Add(text); }
	}

	public class TextView : View
	{
		string text = "";
		string hint;
		InputTypes inputType = InputTypes.ClassText;
		Java.Lang.ICharSequence formatted;

		public TextView(Context context) : base(context) { }
		public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			if (attrs is AttributeSet a)
			{
				var lang = context.Resources.Language;
				text = Android.Content.Res.ResourceTable.Text(a.Get("text"), lang) ?? "";
				hint = Android.Content.Res.ResourceTable.Text(a.Get("hint"), lang);
				if (a.Get("inputType") is string t)
					inputType = t.Contains("Password") ? InputTypes.ClassText | InputTypes.TextVariationPassword : t.Contains("phone") ? InputTypes.ClassPhone : t.Contains("number") ? InputTypes.ClassNumber : InputTypes.ClassText;
			}
		}
		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }

		public string Text
		{
			get => text;
			set { value ??= ""; formatted = null; if (text == value) return; text = value; OnPropertyChanged(); }
		}

		public Java.Lang.ICharSequence TextFormatted
		{
			get => formatted ?? new SpannableString(text);
			set { Text = value?.ToString(); formatted = value; }
		}

		public string Hint { get => hint; set { if (hint == value) return; hint = value; OnPropertyChanged(); } }
		public InputTypes InputType { get => inputType; set { if (inputType == value) return; inputType = value; OnPropertyChanged(); } }
		public Android.Text.Method.ITransformationMethod TransformationMethod { get; set; }
		public GravityFlags Gravity { get; set; }
		public float TextSize { get; private set; } = 14;
		/// <summary>
		/// The unit is ignored and TextSize keeps the raw size, while Android's TextSize reports
		/// pixels.
		/// </summary>
		public void SetTextSize(ComplexUnitType unit, float size) => TextSize = size;
		public void SetMaxLines(int maxLines) { }
		public TextPaint Paint { get; } = new TextPaint();
		public int CurrentTextColor { get; private set; } = unchecked((int)0xff000000);
		public void SetTextColor(Color color) => CurrentTextColor = color.ToArgb();
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
		public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
	}

	public class Button : TextView
	{
		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class CheckBox : Button
	{
		bool isChecked;
		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			isChecked = (attrs as AttributeSet)?.Get("checked") == "true";
			Click += (s, e) => Checked = !Checked;
		}
		public bool Checked { get => isChecked; set { if (isChecked == value) return; isChecked = value; OnPropertyChanged(); } }
	}

	public class ImageView : View
	{
		internal int ImageResource;

		public ImageView(Context context) : base(context) { }
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			var a = attrs as AttributeSet;
			ImageResource = Android.Content.Res.ResourceTable.Reference(a?.Get("src") ?? a?.Get("srcCompat"));
		}

		public void SetImageResource(int resId) => ImageResource = resId;
		public void SetImageDrawable(Drawable drawable) => ImageResource = drawable?.ResourceId ?? 0;
		public void SetImageBitmap(Bitmap bm) => ImageResource = 0;
		public void SetScaleType(ScaleType scaleType) { }
		public void SetAdjustViewBounds(bool adjustViewBounds) { }

		public sealed class ScaleType : Java.Lang.Object
		{
			public static ScaleType FitCenter { get; } = new ScaleType();
		}
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class RatingBar : View
	{
		float rating;

		public RatingBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public int NumStars { get; set; } = 5;
		public float StepSize { get; set; } = 0.5f;
		/// <summary>
		/// The value is stored as given, neither clamped to NumStars nor snapped to StepSize as
		/// Android does.
		/// </summary>
		public float Rating { get => rating; set => SetRating(value, false); }

		internal void SetRating(float value, bool fromUser)
		{
			if (rating == value)
				return;
			rating = value;
			OnPropertyChanged(nameof(Rating));
			RatingBarChange?.Invoke(this, new RatingBarChangeEventArgs(fromUser, value));
		}

		public event EventHandler<RatingBarChangeEventArgs> RatingBarChange;

		public class RatingBarChangeEventArgs : EventArgs
		{
			internal RatingBarChangeEventArgs(bool fromUser, float rating) { FromUser = fromUser; Rating = rating; }
			public bool FromUser { get; }
			public float Rating { get; }
		}
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) { }
		protected LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public Orientation Orientation { get; set; }

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public float Weight { get; set; }
			public GravityFlags Gravity { get; set; }
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public new class LayoutParams : MarginLayoutParams
		{
			readonly Dictionary<LayoutRules, int> rules = new Dictionary<LayoutRules, int>();
			public LayoutParams(int width, int height) : base(width, height) { }
			public void AddRule(LayoutRules verb, int subject) => rules[verb] = subject;
			public void RemoveRule(LayoutRules verb) => rules.Remove(verb);
		}
	}

	public class TabWidget : LinearLayout
	{
		public TabWidget(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class TabHost : FrameLayout
	{
		readonly List<TabSpec> tabs = new List<TabSpec>();
		int current = -1;

		public TabHost(Context context, IAttributeSet attrs) : base(context, attrs) { }

		/// <summary>
		/// Does nothing; Android's setup looks up the tabs and tabcontent views and throws when
		/// they are missing.
		/// </summary>
		public void Setup() { }
		public TabSpec NewTabSpec(string tag) => new TabSpec(tag);

		public void AddTab(TabSpec tabSpec)
		{
			tabs.Add(tabSpec);
			if (tabSpec.Indicator != null)
				(Find(Android.Content.Res.ResourceTable.Framework("tabs")) as ViewGroup ?? this).AddView(tabSpec.Indicator);
			if (current < 0)
				CurrentTab = 0;
			else
				Show();
		}

		public int CurrentTab { get => current; set { current = value; Show(); } }
		public string CurrentTabTag => current >= 0 && current < tabs.Count ? tabs[current].Tag : null;

		void Show()
		{
			for (int i = 0; i < tabs.Count; i++)
				if (Find(tabs[i].ContentId) is View v)
					v.Visibility = i == current ? ViewStates.Visible : ViewStates.Gone;
		}

		public sealed class TabSpec : Java.Lang.Object
		{
			internal readonly string Tag;
			internal View Indicator;
			internal int ContentId;
			internal TabSpec(string tag) { Tag = tag; }
			public TabSpec SetIndicator(View view) { Indicator = view; return this; }
			public TabSpec SetContent(int viewId) { ContentId = viewId; return this; }
		}
	}

	public interface IListAdapter { }

	public class ArrayAdapter : Java.Lang.Object, IListAdapter
	{
		public ArrayAdapter(Context context, int textViewResourceId) { }
		public virtual int Count => 0;
		public virtual bool HasStableIds => false;
		public virtual Java.Lang.Object GetItem(int position) => null;
		public virtual long GetItemId(int position) => position;
		public virtual int GetPosition(Java.Lang.Object item) => -1;
		public virtual void NotifyDataSetChanged() { }
		public virtual View GetView(int position, View convertView, ViewGroup parent) => convertView;
	}

	public class ListView : FrameLayout
	{
		readonly HashSet<int> checkedPositions = new HashSet<int>();

		public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public ChoiceMode ChoiceMode { get; set; }
		public IListAdapter Adapter { get; set; }

		public void SetItemChecked(int position, bool value)
		{
			if (value) checkedPositions.Add(position); else checkedPositions.Remove(position);
		}

		/// <summary>
		/// Positions are returned even when the adapter lacks stable ids, where Android returns an
		/// empty array.
		/// </summary>
		public long[] GetCheckedItemIds() => checkedPositions.OrderBy(p => p).Select(p => (Adapter as ArrayAdapter)?.GetItemId(p) ?? p).ToArray();
	}
}

namespace Android.Webkit
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class JavascriptInterfaceAttribute : Attribute { }

	public interface IWebResourceRequest
	{
		Android.Net.Uri Url { get; }
	}

	public interface IValueCallback
	{
		void OnReceiveValue(Java.Lang.Object value);
	}

	public sealed class WebSettings : Java.Lang.Object
	{
		public bool JavaScriptEnabled { get; set; }
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
		public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => ShouldOverrideUrlLoading(view, request?.Url?.ToString());
		public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
		public virtual void OnPageFinished(WebView view, string url) { }
	}

	public class WebView : Android.Widget.FrameLayout
	{
		internal WebViewClient Client;
		internal readonly Dictionary<string, Java.Lang.Object> Interfaces = new Dictionary<string, Java.Lang.Object>();
		internal readonly List<string> Loaded = new List<string>();

		public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public WebSettings Settings { get; } = new WebSettings();
		public void SetWebViewClient(WebViewClient client) => Client = client;
		public void AddJavascriptInterface(Java.Lang.Object @object, string name) => Interfaces[name] = @object;

		public void LoadUrl(string url) => Load(url, url);
		public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => Load(data, baseUrl ?? "about:blank");

		void Load(string what, string url)
		{
			Loaded.Add(what);
			Looper.MainLooper.Post(() =>
			{
				Client?.OnPageStarted(this, url, null);
				Client?.OnPageFinished(this, url);
			});
		}

		public void EvaluateJavascript(string script, IValueCallback resultCallback)
		{
			Loaded.Add("javascript:" + script);
			if (resultCallback != null)
				Looper.MainLooper.Post(() => resultCallback.OnReceiveValue(null));
		}
	}
}
