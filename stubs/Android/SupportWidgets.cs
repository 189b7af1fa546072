// Stand-in for the Android Support libraries' widgets: Android.Support.V7.Widget (Toolbar with its menu, RecyclerView
// that creates and binds a holder for every item, LinearLayoutManager), .Helper (ItemTouchHelper keeping its callback),
// Android.Support.V4.Widget (DrawerLayout, SwipeRefreshLayout, TextViewCompat, ImageViewCompat), the drawable compat
// helpers and Android.Support.Design.Widget (Snackbar, recorded like a toast; TextInputLayout).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V7.Widget
{
	public class Toolbar : ViewGroup
	{
		string title, subtitle;
		internal readonly Menu ToolbarMenu = new Menu();

		public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			var lang = context.Resources.Language;
			title = ResourceTable.Text((attrs as AttributeSet)?.Get("title"), lang);
			subtitle = ResourceTable.Text((attrs as AttributeSet)?.Get("subtitle"), lang);
		}

		public string Title { get => title; set { if (title == value) return; title = value; OnPropertyChanged(); } }
		public string Subtitle { get => subtitle; set { if (subtitle == value) return; subtitle = value; OnPropertyChanged(); } }
		public Drawable Logo { get; set; }
		public int MinimumHeight { get; set; }
		public Drawable NavigationIcon { get; set; }
		public void SetNavigationIcon(int resId) => NavigationIcon = new Drawable { ResourceId = resId };
		/// <summary>
		/// Both text colour setters ignore the colour, which the real Toolbar applies to its title
		/// and subtitle.
		/// </summary>
		public void SetTitleTextColor(Color color) { }
		public void SetSubtitleTextColor(Color color) { }

		public IMenu Menu => ToolbarMenu;
		public void InflateMenu(int resId) => new MenuInflater(Context).Inflate(resId, ToolbarMenu);

		public event EventHandler<NavigationClickEventArgs> NavigationClick;
		public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

		internal bool ClickNavigation() { NavigationClick?.Invoke(this, new NavigationClickEventArgs()); return NavigationClick != null; }
		internal bool ClickMenuItem(IMenuItem item) { MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(item)); return MenuItemClick != null; }

		public class NavigationClickEventArgs : EventArgs { }

		public class MenuItemClickEventArgs : EventArgs
		{
			internal MenuItemClickEventArgs(IMenuItem item) { Item = item; }
			public IMenuItem Item { get; }
		}
	}

	public class AppCompatImageView : ImageView
	{
		public AppCompatImageView(Context context) : base(context) { }
	}

	public class RecyclerView : ViewGroup
	{
		public const int NoPosition = -1;

		Adapter adapter;
		LayoutManager layoutManager;
		bool layoutPending;
		internal readonly List<ViewHolder> Holders = new List<ViewHolder>();
		internal Helper.ItemTouchHelper TouchHelper;

		public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public bool HasFixedSize { get; set; }

		public void SetAdapter(Adapter adapter)
		{
			if (this.adapter != null)
				this.adapter.Views.Remove(this);
			Changed(0, Holders.Count, remove: true);
			this.adapter = adapter;
			if (adapter != null)
			{
				adapter.Views.Add(this);
				Changed(0, adapter.ItemCount, insert: true);
			}
		}

		public Adapter GetAdapter() => adapter;
		public void SetLayoutManager(LayoutManager layout) { layoutManager = layout; if (layout != null) layout.View = this; }
		public LayoutManager GetLayoutManager() => layoutManager;

		// keeps Holders in step with the adapter's notifications; new or changed slots are (re)bound on the next loop turn
		internal void Changed(int index, int count, bool insert = false, bool remove = false, int moveTo = -1)
		{
			if (insert)
				Holders.InsertRange(Math.Min(index, Holders.Count), Enumerable.Repeat<ViewHolder>(null, count));
			else if (remove)
				for (int i = 0; i < count && index < Holders.Count; i++)
				{
					Detach(Holders[index]);
					Holders.RemoveAt(index);
				}
			else if (moveTo >= 0 && index < Holders.Count && moveTo < Holders.Count)
			{
				var h = Holders[index];
				Holders.RemoveAt(index);
				Holders.Insert(moveTo, h);
			}
			else
				for (int i = index; i < index + count && i < Holders.Count; i++)
					if (Holders[i] != null)
						Holders[i].Stale = true;
			for (int i = 0; i < Holders.Count; i++)
				if (Holders[i] != null)
					Holders[i].AdapterPosition = i;
			if (layoutPending)
				return;
			layoutPending = true;
			Looper.MainLooper.Post(Layout);
		}

		void Layout()
		{
			layoutPending = false;
			int count = adapter?.ItemCount ?? 0;
			while (Holders.Count > count)
			{
				Detach(Holders[Holders.Count - 1]);
				Holders.RemoveAt(Holders.Count - 1);
			}
			while (Holders.Count < count)
				Holders.Add(null);
			// Unlike the real RecyclerView, which creates and binds holders only for the items
			// that fit on screen and recycles them, each position here keeps its own holder.
			for (int i = 0; i < count; i++)
			{
				var h = Holders[i];
				int type = adapter.GetItemViewType(i);
				if (h != null && h.ItemViewType != type)
				{
					Detach(h);
					h = null;
				}
				bool bind = h == null || h.Stale;
				if (h == null)
				{
					h = adapter.OnCreateViewHolder(this, type);
					h.ItemViewType = type;
					Holders[i] = h;
				}
				h.AdapterPosition = i;
				h.Stale = false;
				if (bind)
					adapter.OnBindViewHolder(h, i);
				if (h.ItemView.ParentGroup != this)
				{
					AddView(h.ItemView);
					h.Attached(true);
				}
			}
			Children.Sort((a, b) => Holders.FindIndex(h => h?.ItemView == a).CompareTo(Holders.FindIndex(h => h?.ItemView == b)));
		}

		void Detach(ViewHolder h)
		{
			if (h == null)
				return;
			h.AdapterPosition = NoPosition;
			if (h.ItemView.ParentGroup == this)
			{
				RemoveView(h.ItemView);
				h.Attached(false);
			}
		}

		public abstract class Adapter : Java.Lang.Object
		{
			internal readonly List<RecyclerView> Views = new List<RecyclerView>();

			public abstract int ItemCount { get; }
			public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
			public abstract void OnBindViewHolder(ViewHolder holder, int position);
			public virtual int GetItemViewType(int position) => 0;

			public void NotifyItemChanged(int position) => Views.ForEach(v => v.Changed(position, 1));
			internal void NotifyItemInserted(int position) => NotifyItemRangeInserted(position, 1);
			internal void NotifyItemRangeInserted(int position, int count) => Views.ForEach(v => v.Changed(position, count, insert: true));
			internal void NotifyItemRemoved(int position) => NotifyItemRangeRemoved(position, 1);
			internal void NotifyItemRangeRemoved(int position, int count) => Views.ForEach(v => v.Changed(position, count, remove: true));
			internal void NotifyItemMoved(int from, int to) => Views.ForEach(v => v.Changed(from, 0, moveTo: to));
			internal void NotifyDataSetChanged() => Views.ForEach(v => v.Changed(0, v.Holders.Count));
		}

		public abstract class ViewHolder : Java.Lang.Object
		{
			internal int ItemViewType;
			internal bool Stale;

			protected ViewHolder(View itemView) { ItemView = itemView; }

			public View ItemView { get; }
			public int AdapterPosition { get; internal set; } = NoPosition;

			internal virtual void Attached(bool attached) { }
		}

		public abstract class LayoutManager : Java.Lang.Object
		{
			internal RecyclerView View;
			public bool AutoMeasureEnabled { get; set; }
			public int ItemCount => View?.GetAdapter()?.ItemCount ?? 0;
		}
	}

	public class LinearLayoutManager : RecyclerView.LayoutManager
	{
		public LinearLayoutManager(Context context) { }
		/// <summary>
		/// Every item counts as visible here, so this is the last position, or -1 for an empty or
		/// absent adapter; the real manager reports the last one on screen.
		/// </summary>
		public int FindLastVisibleItemPosition() => ItemCount - 1;
	}
}

namespace Android.Support.V7.Widget.Helper
{
	public class ItemTouchHelper : Java.Lang.Object
	{
		public const int Up = 1, Down = 2, Left = 4, Right = 8;
		public const int ActionStateSwipe = 1;

		internal readonly Callback TouchCallback;

		public ItemTouchHelper(Callback callback) { TouchCallback = callback; }
		/// <summary>
		/// A null view is ignored and no touch handling is set up, while the library's call with
		/// null detaches from the previous view.
		/// </summary>
		public void AttachToRecyclerView(RecyclerView recyclerView) { if (recyclerView != null) recyclerView.TouchHelper = this; }

		public abstract class Callback : Java.Lang.Object
		{
			public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);
			public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);
			public virtual bool CanDropOver(RecyclerView recyclerView, RecyclerView.ViewHolder current, RecyclerView.ViewHolder target) => true;
			public virtual void OnMoved(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, int fromPos, RecyclerView.ViewHolder target, int toPos, int x, int y) { }
			public virtual void OnChildDraw(Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive) { }
			internal abstract int SwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);
			internal abstract int DragDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);
		}

		public abstract class SimpleCallback : Callback
		{
			readonly int dragDirs, swipeDirs;
			protected SimpleCallback(int dragDirs, int swipeDirs) { this.dragDirs = dragDirs; this.swipeDirs = swipeDirs; }
			public virtual int GetSwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) => swipeDirs;
			public virtual int GetDragDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) => dragDirs;
			internal override int SwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) => GetSwipeDirs(recyclerView, viewHolder);
			internal override int DragDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) => GetDragDirs(recyclerView, viewHolder);
		}
	}
}

namespace Android.Support.V4.Widget
{
	using View = Android.Views.View;

	// child 0 is the content; the other children are drawers, shown only while open
	public class DrawerLayout : ViewGroup
	{
		readonly List<IDrawerListener> listeners = new List<IDrawerListener>();
		internal readonly HashSet<View> Open = new HashSet<View>();

		public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public interface IDrawerListener { }

		/// <summary>
		/// Listeners are only stored; opening or closing a drawer never calls them, as the real
		/// DrawerLayout does.
		/// </summary>
		public void AddDrawerListener(IDrawerListener listener) => listeners.Add(listener);
		public void RemoveDrawerListener(IDrawerListener listener) => listeners.Remove(listener);
		public bool IsDrawerOpen(View drawer) => Open.Contains(drawer);
		public void CloseDrawer(View drawerView) { if (Open.Remove(drawerView)) ViewTreeObserver.RequestLayoutPass(this); }
		internal void OpenDrawer(View drawerView) { if (Open.Add(drawerView)) ViewTreeObserver.RequestLayoutPass(this); }

		internal override IEnumerable<View> ShownChildren() => Children.Where((c, i) => i == 0 || Open.Contains(c));
	}

	public class SwipeRefreshLayout : ViewGroup
	{
		bool refreshing;
		public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public bool Refreshing { get => refreshing; set { if (refreshing == value) return; refreshing = value; OnPropertyChanged(); } }
		public event EventHandler Refresh;
		internal void Pull() { Refreshing = true; Refresh?.Invoke(this, EventArgs.Empty); }
	}

	public static class TextViewCompat
	{
		public const int AutoSizeTextTypeNone = 0;
		public const int AutoSizeTextTypeUniform = 1;
		/// <summary>
		/// The setters below ignore their arguments, so the type reads None and the granularity -1
		/// even after asking for uniform auto-size, which the library would apply.
		/// </summary>
		public static int GetAutoSizeTextType(TextView textView) => AutoSizeTextTypeNone;
		public static int GetAutoSizeStepGranularity(TextView textView) => -1;
		public static void SetAutoSizeTextTypeWithDefaults(TextView textView, int autoSizeTextType) { }
		public static void SetAutoSizeTextTypeUniformWithConfiguration(TextView textView, int autoSizeMinTextSize, int autoSizeMaxTextSize, int autoSizeStepGranularity, int unit) { }
	}

	public static class ImageViewCompat
	{
		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ImageView, ColorStateList> tints = new System.Runtime.CompilerServices.ConditionalWeakTable<ImageView, ColorStateList>();
		/// <summary>
		/// The tint is only kept in a side table keyed weakly by the view and handed back by
		/// GetImageTintList; unlike the library, the image is never tinted.
		/// </summary>
		public static void SetImageTintList(ImageView view, ColorStateList tintList) => tints.AddOrUpdate(view, tintList);
		public static ColorStateList GetImageTintList(ImageView view) => tints.TryGetValue(view, out var t) ? t : null;
	}
}

namespace Android.Support.V4.Graphics.Drawable
{
	public static class DrawableCompat
	{
		public static Android.Graphics.Drawables.Drawable Wrap(Android.Graphics.Drawables.Drawable drawable) => drawable;
		/// <summary>
		/// Ignores the tint, which the library applies to the drawable.
		/// </summary>
		public static void SetTint(Android.Graphics.Drawables.Drawable drawable, int tint) { }
	}
}

namespace Android.Support.Graphics.Drawable
{
	public class VectorDrawableCompat : Android.Graphics.Drawables.Drawable
	{
		/// <summary>
		/// Never reads the resource: res and theme are ignored and any id gives a drawable carrying
		/// it.
		/// </summary>
		public static VectorDrawableCompat Create(Resources res, int resId, Resources.Theme theme) => new VectorDrawableCompat { ResourceId = resId };
	}
}

namespace Android.Support.Design.Widget
{
	public class Snackbar : Java.Lang.Object
	{
		public const int LengthIndefinite = -2;
		string text, action;

		public static Snackbar Make(View view, string text, int duration) => new Snackbar { text = text };
		/// <summary>
		/// The listener is dropped, so tapping the action never runs it as the library would.
		/// </summary>
		public Snackbar SetAction(string text, Action<View> listener) { action = text; return this; }
		// the phone neither swipes a snackbar away nor dismisses it: its callback is never called
		public Snackbar SetCallback(Callback callback) => this;

		public abstract class Callback : Java.Lang.Object
		{
			public const int DismissEventAction = 1;
			public virtual void OnDismissed(Snackbar transientBottomBar, int e) { }
		}
		public void Show() { lock (Toast.Shown) Toast.Shown.Add(action == null ? text : $"{text} [{action}]"); }
	}

	public class TextInputLayout : LinearLayout
	{
		public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

// namespaces the app imports without using a type from them
namespace Android.Support.V4.View { class Namespace { } }
namespace Android.Support.V7.Graphics.Drawable { class Namespace { } }
