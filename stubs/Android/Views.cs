// Stand-in for Android.Views: a view tree that keeps state (id, visibility, enabled, tag, layout params) and raises
// events, with no drawing and no measuring (sizes are 0). Properties raise PropertyChanged so ReactiveUI can bind.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	[Flags]
	public enum GravityFlags { Center = 17, Top = 48, Bottom = 80, Left = 3, Right = 5 }

	[Flags]
	public enum SoftInput { StateAlwaysHidden = 3, AdjustResize = 16, AdjustPan = 32 }

	public enum WindowFeatures { NoTitle = 1 }

	public sealed class MotionEvent : Java.Lang.Object { }

	public interface IViewParent
	{
		IViewParent Parent { get; }
	}

	public class ContextThemeWrapper : ContextWrapper
	{
		public ContextThemeWrapper() : base(null) { }
	}

	public class Window : Java.Lang.Object
	{
		public SoftInput SoftInputMode { get; private set; }
		public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
	}

	public class View : Java.Lang.Object, INotifyPropertyChanged
	{
		ViewStates visibility;
		bool enabled = true, activated;
		Dictionary<int, Java.Lang.Object> tags;
		ViewTreeObserver observer;
		internal ViewGroup ParentGroup;

		public View(Context context) { Context = context; }
		public View(Context context, IAttributeSet attrs) : this(context)
		{
			if (attrs is AttributeSet a)
			{
				Id = a.Id;
				visibility = a.Get("visibility") switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };
				enabled = a.Get("enabled") != "false";
			}
		}
		public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }
		public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context, attrs) { }
		protected View(IntPtr javaReference, JniHandleOwnership transfer) { }

		public event PropertyChangedEventHandler PropertyChanged;
		internal void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

		public Context Context { get; }
		public int Id { get; set; }
		/// <summary>
		/// Always null, where an attached view on the device returns its window's token.
		/// </summary>
		public Android.OS.IBinder WindowToken => null;

		public ViewStates Visibility
		{
			get => visibility;
			set { if (visibility == value) return; visibility = value; OnPropertyChanged(); ViewTreeObserver.RequestLayoutPass(this); }
		}

		public bool Enabled { get => enabled; set { if (enabled == value) return; enabled = value; OnPropertyChanged(); } }
		public bool Activated { get => activated; set { if (activated == value) return; activated = value; OnPropertyChanged(); } }

		public Java.Lang.Object Tag { get; set; }
		public Java.Lang.Object GetTag(int key) => tags != null && tags.TryGetValue(key, out var v) ? v : null;
		public void SetTag(int key, Java.Lang.Object tag) => (tags ??= new Dictionary<int, Java.Lang.Object>())[key] = tag;

		public bool Clickable { get; set; }
		public event EventHandler Click;
		public bool PerformClick()
		{
			if (Click == null)
				return false;
			Click(this, EventArgs.Empty);
			return true;
		}

		public event EventHandler<ScrollChangeEventArgs> ScrollChange;
		public class ScrollChangeEventArgs : EventArgs { }
		internal void Scroll() => ScrollChange?.Invoke(this, new ScrollChangeEventArgs());

		public IViewParent Parent => ParentGroup;
		/// <summary>
		/// Each view gets its own observer, whereas the platform hands every view of an attached
		/// tree the same one; RequestLayoutPass reaches them all by walking the tree.
		/// </summary>
		public ViewTreeObserver ViewTreeObserver => observer ??= new ViewTreeObserver();
		internal ViewTreeObserver ViewTreeObserverIfAny => observer;
		public ViewGroup.LayoutParams LayoutParameters { get; set; }

		public virtual Drawable Background { get; set; }
		public virtual void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
		public virtual void SetBackgroundDrawable(Drawable background) => Background = background;
		/// <summary>
		/// The resource id is ignored and the background becomes a plain Drawable with no id.
		/// </summary>
		public virtual void SetBackgroundResource(int resid) => Background = new Drawable();
		protected virtual void OnDraw(Canvas canvas) { }

		public void Invalidate() { }
		public void ForceLayout() { }
		public void RequestLayout() { }
		public void Measure(int widthMeasureSpec, int heightMeasureSpec) { }
		public int Width => 0;
		public int Height => 0;
		public int Top => 0;
		public int Bottom => 0;
		public int Right => 0;
		public int MeasuredWidth => 0;
		public int MeasuredHeight => 0;
		public void SetMinimumHeight(int minHeight) { }

		public int PaddingLeft { get; private set; }
		public int PaddingTop { get; private set; }
		public int PaddingRight { get; private set; }
		public int PaddingBottom { get; private set; }
		/// <summary>
		/// Start and end are always left and right, as in a left-to-right layout; the platform
		/// swaps them for right-to-left text.
		/// </summary>
		public int PaddingStart => PaddingLeft;
		public int PaddingEnd => PaddingRight;
		public bool IsPaddingRelative => false;
		public void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }

		public bool HasFocus { get; private set; }
		/// <summary>
		/// Always succeeds and never takes focus from another view, while the platform can refuse
		/// an unfocusable view and moves focus away from the old holder.
		/// </summary>
		public bool RequestFocus() => HasFocus = true;

		public bool Post(Action action) { Looper.MainLooper.Post(action); return true; }
		public bool PostDelayed(Action action, long delayMillis) { Looper.MainLooper.PostDelayed(action, TimeSpan.FromMilliseconds(delayMillis)); return true; }

		public View FindViewById(int id) => Find(id);
		public T FindViewById<T>(int id) where T : View => (T)Find(id);

		internal virtual View Find(int id) => Id == id && id != 0 ? this : null;

		// the views a user sees: itself and, for groups, the visible children
		internal virtual IEnumerable<View> Shown() { yield return this; }
	}

	public class ViewGroup : View, IViewParent
	{
		internal readonly List<View> Children = new List<View>();

		public ViewGroup(Context context) : base(context) { }
		public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) { }
		protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public int ChildCount => Children.Count;
		public View GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;

		public void AddView(View child, LayoutParams @params)
		{
			child.LayoutParameters = @params;
			AddView(child);
		}

		internal void AddView(View child)
		{
			// A child that already has a parent is moved here silently; the platform throws
			// IllegalStateException instead.
			child.ParentGroup?.Children.Remove(child);
			child.ParentGroup = this;
			Children.Add(child);
			ViewTreeObserver.RequestLayoutPass(this);
		}

		internal void RemoveView(View child)
		{
			if (Children.Remove(child))
				child.ParentGroup = null;
		}

		public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;
		public void RequestDisallowInterceptTouchEvent(bool disallowIntercept) { }

		internal override View Find(int id) => base.Find(id) ?? Children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);

		internal override IEnumerable<View> Shown() => base.Shown().Concat(ShownChildren().Where(c => c.Visibility == ViewStates.Visible).SelectMany(c => c.Shown()));
		internal virtual IEnumerable<View> ShownChildren() => Children;

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
			public int MarginStart { get; set; }
			public int MarginEnd { get; set; }
			/// <summary>
			/// MarginStart and MarginEnd are kept apart from the left and right margins and never
			/// resolved into them, unlike the platform.
			/// </summary>
			public bool IsMarginRelative => false;
		}
	}

	public sealed class ViewTreeObserver : Java.Lang.Object
	{
		readonly List<IOnGlobalLayoutListener> listeners = new List<IOnGlobalLayoutListener>();

		public interface IOnGlobalLayoutListener
		{
			void OnGlobalLayout();
		}

		public event EventHandler GlobalLayout;
		public bool IsAlive => true;
		public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener) => listeners.Add(listener);
		public void RemoveGlobalOnLayoutListener(IOnGlobalLayoutListener victim) => listeners.Remove(victim);
		public void RemoveOnGlobalLayoutListener(IOnGlobalLayoutListener victim) => listeners.Remove(victim);

		void Dispatch()
		{
			GlobalLayout?.Invoke(this, EventArgs.Empty);
			foreach (var l in listeners.ToArray())
				l.OnGlobalLayout();
		}

		static readonly HashSet<View> pending = new HashSet<View>();

		// a "layout pass" over the tree that holds the view: every observer in it hears GlobalLayout once, on the next loop turn
		internal static void RequestLayoutPass(View view)
		{
			while (view.ParentGroup != null)
				view = view.ParentGroup;
			lock (pending)
				if (!pending.Add(view))
					return;
			Looper.MainLooper?.Post(() =>
			{
				lock (pending)
					pending.Remove(view);
				foreach (var v in All(view))
					v.ViewTreeObserverIfAny?.Dispatch();
			});
		}

		static IEnumerable<View> All(View v) => v is ViewGroup g ? new[] { v }.Concat(g.Children.ToArray().SelectMany(All)) : new[] { v };
	}

	public interface IMenuItem
	{
		int ItemId { get; }
		Drawable Icon { get; }
		IMenuItem SetIcon(Drawable icon);
		IMenuItem SetVisible(bool visible);
	}

	public interface IMenu
	{
		IMenuItem FindItem(int id);
		int Size();
		IMenuItem GetItem(int index);
	}

	// menus built from Resources/menu/*.xml
	sealed class Menu : Java.Lang.Object, IMenu
	{
		internal readonly List<MenuItem> Items = new List<MenuItem>();
		public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
		public int Size() => Items.Count;
		public IMenuItem GetItem(int index) => Items[index];
	}

	sealed class MenuItem : Java.Lang.Object, IMenuItem
	{
		public int ItemId { get; set; }
		internal string Title;
		internal bool Visible = true;
		public IMenuItem SetVisible(bool visible) { Visible = visible; return this; }
		public Drawable Icon { get; private set; }
		public IMenuItem SetIcon(Drawable icon) { Icon = icon; return this; }
	}

	public class MenuInflater : Java.Lang.Object
	{
		readonly Context context;
		internal MenuInflater(Context context) { this.context = context; }

		public void Inflate(int menuRes, IMenu menu)
		{
			var doc = System.Xml.Linq.XDocument.Load(Android.Content.Res.ResourceTable.File("menu", menuRes));
			foreach (var e in doc.Descendants("item"))
				((Menu)menu).Items.Add(new MenuItem
				{
					ItemId = Android.Content.Res.ResourceTable.Reference(AttributeSet.Android(e, "id")),
					Title = Android.Content.Res.ResourceTable.Text(AttributeSet.Android(e, "title"), context.Resources.Language),
					Visible = AttributeSet.Android(e, "visible") != "false",
				});
		}
	}
}

namespace Android.Views.InputMethods
{
	public enum HideSoftInputFlags { None = 0 }

	// the phone has no soft keyboard: there is none to hide
	public class InputMethodManager : Java.Lang.Object
	{
		public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => false;
	}
}
