/*
 * Provides a shared activity base that sends activity results to callbacks registered per request
 * code, handles the back button, and manages the toolbar's title, colors, navigation icon and
 * drawer toggle. Subclasses call OnCreateInflate instead of SetContentView so the toolbar, drawer
 * layout and drawer are found; members that guard on Toolbar do nothing before that. The static
 * IsExited flag is shared by every instance: after Exit sets it, each activity that starts,
 * resumes or receives a result finishes itself. Toolbar text views are found recursively and given
 * auto-sizing, and below Android O their text is also shrunk by hand on each layout when it
 * overflows.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Support.V4.Graphics.Drawable;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using CalveVia.Online;
using Plugin.CurrentActivity;
using Exception = System.Exception;
using Utilities = CalveVia.Client.Utilities;
using Object = Java.Lang.Object;
using Color = Android.Graphics.Color;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace ua.com.calvevia.online.ui
{
	[Activity]
	public class BaseActivity : AppCompatActivity
	{
		/// <summary>
		/// eventHandlerData is the object given at registration, handed back unchanged so one
		/// handler can serve several callers.
		/// </summary>
		public delegate void ResultEventHandler(
			BaseActivity activity, object eventHandlerData, [GeneratedEnum] Result resultCode, Intent data);

		/// <summary>
		/// Pairs a handler with its registration data; equality on both lets
		/// RemoveResultEventHandler match an entry with a freshly built wrapper.
		/// </summary>
		private class ResultEventHandlerObject
		{	
			public ResultEventHandler Handler { get; }
			public object Data { get; }

			public ResultEventHandlerObject(ResultEventHandler handler, object data)
			{
				Handler = handler;
				Data = data;
			}

			public override bool Equals(object obj)
			{
				var other = obj as ResultEventHandlerObject;
				if (obj == null)
					return base.Equals(obj);
				// Delegates compare by target and method, while Data compares by reference, so two
				// separately boxed equal values do not match.
				return (Handler == other.Handler) && (Data == other.Data);
			}

			/// <summary>
			/// List.Remove uses only Equals, so this hash is not consulted by the result map.
			/// </summary>
			public override int GetHashCode() { return base.GetHashCode(); }
		}

		/// <summary>
		/// Registered handlers keyed by request code, created lazily on the first registration.
		/// </summary>
		private Dictionary<int, IList<ResultEventHandlerObject>> resultEventMap;

		/// <summary>
		/// Static, so the flag is seen by every activity in the process.
		/// </summary>
		protected static bool IsExited = false;

		/// <summary>
		/// Time of the first back press of a possible double press; cleared on every lifecycle step
		/// so a press before leaving does not count after returning.
		/// </summary>
		private DateTime? dateTimeBackPressed;
		private const int BACK_BUTTON_EXIT_DOUBLE_PRESS_INTERVAL = 2 * 1000;
		/// <summary>
		/// View tag keys: one holds the text size recorded before auto-sizing, the other the width
		/// at the last manual shrink.
		/// </summary>
		private const int TAG_TEXTVIEW_AUTOSIZE_TEXTSIZE = Resource.Id.tag_textview_autosize_textsize;
		private const int TAG_TEXTVIEW_AUTOSIZE_WIDTH = Resource.Id.tag_textview_autosize_width;

		/// <summary>
		/// With doInsure true, creates the map and the code's list on demand and returns the list;
		/// with false, returns null when either is missing, so lookups and removals allocate
		/// nothing.
		/// </summary>
		private IList<ResultEventHandlerObject> getResultEventHandlerList(int requestCode, bool doInsure)
		{
			if (resultEventMap == null)
			{
				if (doInsure)
					resultEventMap = new Dictionary<int, IList<ResultEventHandlerObject>>();
				else
					return null;
			}
			IList<ResultEventHandlerObject> list;
			if (!resultEventMap.TryGetValue(requestCode, out list))
			{
				if (doInsure)
				{
					resultEventMap.Add(requestCode, new List<ResultEventHandlerObject>());
					list = resultEventMap[requestCode];
				}
				else
					return null;
			}
			return list;
		}

		/// <summary>
		/// Handlers stay registered after running; callers remove them explicitly.
		/// </summary>
		public void AddResultEventHandler(int requestCode, ResultEventHandler eventHandler, object eventHandlerData)
		{
			getResultEventHandlerList(requestCode, true)?.Add(new ResultEventHandlerObject(eventHandler, eventHandlerData));
		}

		public void RemoveResultEventHandler(int requestCode, ResultEventHandler eventHandler, object eventHandlerData)
		{
			// Removes only the first matching entry; emptied lists stay in the map.
			getResultEventHandlerList(requestCode, false)?.Remove(new ResultEventHandlerObject(eventHandler, eventHandlerData));
		}

		private void RaiseResultEventHandler(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			var list = getResultEventHandlerList(requestCode, false);
			if (list == null)
				return;
			// Iterate over a snapshot so a handler can add or remove handlers for this code during
			// dispatch without breaking enumeration.
			var listCopy = new List<ResultEventHandlerObject>();
			listCopy.AddRange(list);
			foreach (var item in listCopy)
				item.Handler?.Invoke(this, item.Data, resultCode, data);
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			dateTimeBackPressed = null;

			// Fix issue for Android version < Lollipop (5.0)
			if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
				// Needed to show anchor-icon of the toolbar
				AppCompatDelegate.CompatVectorFromResourcesEnabled = true;
		}

		protected override void OnStart()
		{
			dateTimeBackPressed = null;

			base.OnStart();

			// Checked after base.OnStart so an activity shown again after Exit finishes at once,
			// unwinding the back stack one activity at a time.
			checkExited();
		}

		/// <summary>
		/// This is invoked when the Activity is to be displayed in front of all other Activities.
		/// </summary>
		protected override void OnResume()
		{
			dateTimeBackPressed = null;

			base.OnResume();

			checkExited();
		}

		protected override void OnPause()
		{
			dateTimeBackPressed = null;

			base.OnPause();
		}

		protected override void OnStop()
		{
			dateTimeBackPressed = null;

			base.OnStop();
		}

		protected override void AttachBaseContext(Context @base)
		{
			// On API 17 and later the base context passes through ContextWrapper.Wrap before being
			// attached; older versions attach it as is.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
			{
				base.AttachBaseContext(ContextWrapper.Wrap(@base));
			}
			else
			{
				base.AttachBaseContext(@base);
			}
		}

		public Toolbar Toolbar { get; private set; }
		public DrawerLayout DrawerLayout { get; private set; }
		public ActionBarDrawerToggle DrawerToggle { get; private set; }
		public Drawer Drawer { get; private set; }

		/// <summary>
		/// Sets the shared flag before finishing, so the remaining activities finish as they next
		/// start, resume or get a result.
		/// </summary>
		public void Exit()
		{
			IsExited = true;
			exit();
		}

		/// <summary>
		/// The default performs a normal back and returns true, which ends OnBackPressed early;
		/// only a subclass returning false reaches the double-press exit logic.
		/// </summary>
		protected virtual bool OnBackPressedLocal()
		{
			OnBackPressedSafe();
			return true;
		}

		/// <summary>
		/// If the framework's back handling throws IllegalStateException, the activity is finished
		/// through SupportFinishAfterTransition instead.
		/// </summary>
		private void OnBackPressedSafe()
		{
			try
			{
				base.OnBackPressed();
			}
			catch (Java.Lang.IllegalStateException)
			{
				SupportFinishAfterTransition();
			}
		}

		private void checkExited()
		{
			if (IsExited)
				exit();
		}

		private void exit()
		{
			Utilities.HideKeyboard(this);
			try
			{
				Finish();
			}
			catch (Java.Lang.IllegalStateException)
			{
				SupportFinishAfterTransition();
			}
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			// Handlers run before the exit check, so they see the result even when the activity
			// then finishes.
			RaiseResultEventHandler(requestCode, resultCode, data);
			base.OnActivityResult(requestCode, resultCode, data);

			checkExited();
		}

		public override void OnBackPressed()
		{
			if (OnBackPressedLocal())
				return;

			// Presses at 0 ms and 1500 ms give 1500 ≤ 2000 and exit; presses at 0 and 2500 ms
			// restart the window and show the toast again.
			if ((dateTimeBackPressed != null)
				&& (DateTime.Now - dateTimeBackPressed.Value).TotalMilliseconds <= BACK_BUTTON_EXIT_DOUBLE_PRESS_INTERVAL)
			{
				Exit();
				return;
			}

			dateTimeBackPressed = DateTime.Now;
			Utilities.ShowToast(this, Resources.GetString(Resource.String.toast_back_button_pressed), ToastLength.Short);
		}

		/// <summary>
		/// Drawer layout and drawer are looked up only when a view with the toolbar id exists; the
		/// toolbar's starting background color is captured here as the default used when colors are
		/// reset.
		/// </summary>
		protected void OnCreateInflate(int resourceId)
		{
			SetContentView(resourceId);
			Toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
			if (Toolbar != null)
			{
				updateToolbarTextViewAutoSize();
				SetSupportActionBar(Toolbar);
				toolbarDefaultBackgroundColor = ToolbarBackgroundColor;
				DrawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
				Drawer = FindViewById<Drawer>(Resource.Id.drawer);
			}
		}

		private void updateToolbarTextViewAutoSize()
		{
			UpdateToolbarTextViewAutoSize(Toolbar);
		}

		public static void UpdateToolbarTextViewAutoSize(Toolbar toolbar)
		{
			updateToolbarTextViewAutoSize(toolbar);
		}

		/// <summary>
		/// Depth-first walk collecting every TextView under parent, nested groups included; the
		/// list is passed by ref starting as null, and callers take null afterwards as no text
		/// views found.
		/// </summary>
		private static void findToolbarTextViews(ViewGroup parent, ref IList<TextView> list)
		{
			if (parent == null)
				return;
			int count = parent.ChildCount;
			if (count <= 0)
				return;
			for (int i = 0; i < count; i += 1)
			{
				View view = parent.GetChildAt(i);
				if (view != null)
				{
					if (view is ViewGroup viewGroup)
						findToolbarTextViews(viewGroup, ref list);
					if (view is TextView textView)
						CalveVia.Online.Utilities.AddListItem(ref list, textView, false);
				}
			}
		}

		/// <summary>
		/// For each toolbar text view, records the activity's default text color from the first one
		/// seen and enables auto-sizing once; below API 26 it also shrinks the text by hand now and
		/// again on every global layout, rescanning the whole toolbar each time.
		/// </summary>
		private static void updateToolbarTextViewAutoSize(Toolbar toolbar)
		{
			IList<TextView> list = null;
			findToolbarTextViews(toolbar, ref list);
			if (list == null)
				return;
			foreach (TextView textView in list)
			{
				if (textView.Context is BaseActivity activity && (activity.toolbarDefaultTextColor == null))
					activity.toolbarDefaultTextColor = new Color(textView.CurrentTextColor);
				var isAutoSizeSet = setTextViewAutoSize(toolbar, textView, true);
				// setTextViewAutoSize returns false when the view already carries the size tag, so
				// the layout listener is attached only on a view's first pass.
				if (isAutoSizeSet && Build.VERSION.SdkInt < BuildVersionCodes.O)
				{
					updateTextViewTextSize(toolbar, textView);
					if (textView.ViewTreeObserver != null)
						textView.ViewTreeObserver.GlobalLayout += (o, e) =>
						{
							updateTextViewTextSize(toolbar);
						};
				}
			}
		}

		private static void updateTextViewTextSize(Toolbar toolbar)
		{
			IList<TextView> list = null;
			findToolbarTextViews(toolbar, ref list);
			if (list == null)
				return;
			foreach (TextView textView in list)
				updateTextViewTextSize(toolbar, textView);
		}

		/// <summary>
		/// Manual fallback for pre-O devices: when neither the formatted nor the plain text fits
		/// the width, shrinks a copied paint in 0.5 px steps and replaces the text with plain text
		/// wrapped in a span of that size. Any exception is swallowed.
		/// </summary>
		private static void updateTextViewTextSize(Toolbar toolbar, TextView view)
		{
			try
			{
				if ((view == null) || (view.Width <= 0))
					return;

				var lastViewWidth = view.GetTag(TAG_TEXTVIEW_AUTOSIZE_WIDTH) as Java.Lang.Integer;
				// The stored width skips repeated layout passes at an unchanged width, which also
				// stops the text change below from triggering endless re-measuring.
				if (lastViewWidth != null && lastViewWidth.IntValue() == view.Width)
					return;
				view.SetTag(TAG_TEXTVIEW_AUTOSIZE_WIDTH, new Java.Lang.Integer(view.Width));

				if (view.Paint == null)
				{
					setTextViewAutoSize(toolbar, view, false);
					return;
				}
				var formattedText = view.TextFormatted;
				if ((formattedText != null) && (view.Paint.MeasureText(formattedText, 0, formattedText.Length()) <= view.Width))
					return;
				var plainText = view.Text;
				if (view.Paint.MeasureText(plainText) <= view.Width)
					return;

				var paint = new TextPaint();
				paint.Set(view.Paint);
				paint.TextSize = view.TextSize;
				// The loop stops once the text fits or the size falls below 5, so it can end at
				// 4.5: from 5.0, no fit, step to 4.5, exit.
				do
				{
					if (paint.MeasureText(plainText) <= view.Width)
						break;
					paint.TextSize -= 0.5f;
				} while (paint.TextSize >= 5.0f);

				var spannableString = new SpannableString(plainText);
				// The int cast truncates, so 14.5 px becomes a 14 px span.
				spannableString.SetSpan(new AbsoluteSizeSpan((int)paint.TextSize), 0, plainText.Length, 0);

				view.TextFormatted = spannableString;
			}
			catch
			{
			}
		}

		/// <summary>
		/// On the first call, records the current size in a tag and enables auto-sizing with that
		/// size as the maximum, returning false if the tag already exists. Later calls restore the
		/// recorded size with auto-sizing off, then, after a posted toolbar re-measure, enable it
		/// again, keeping any positive uniform step granularity.
		/// </summary>
		private static bool setTextViewAutoSize(Toolbar toolbar, TextView view, bool isFirstTime)
		{
			if (view == null)
				return false;
			var lastTextSize = view.GetTag(TAG_TEXTVIEW_AUTOSIZE_TEXTSIZE) as Java.Lang.Integer;
			if (isFirstTime && (lastTextSize != null))
				return false;
			// TextSize is in pixels; the tag stores it as an int, so a restored size loses its
			// fraction.
			var textSize = (lastTextSize == null) ? view.TextSize : lastTextSize.IntValue();

			if (isFirstTime)
			{
				setTextViewAutoSize(view, textSize);
			}
			else
			{
				int? granularity = null;
				if (Android.Support.V4.Widget.TextViewCompat.GetAutoSizeTextType(view) ==
				    Android.Support.V4.Widget.TextViewCompat.AutoSizeTextTypeUniform)
				{
					granularity = Android.Support.V4.Widget.TextViewCompat.GetAutoSizeStepGranularity(view);
					if ((granularity != null) && (granularity.Value <= 0))
						granularity = null;
				}

				Android.Support.V4.Widget.TextViewCompat.SetAutoSizeTextTypeWithDefaults(view, Android.Support.V4.Widget.TextViewCompat.AutoSizeTextTypeNone);
				view.SetTextSize(ComplexUnitType.Px, textSize);

				view.ForceLayout();
				view.Invalidate();

				// Posted so it runs after the pending layout; the toolbar is measured using its
				// layout parameters, or match-parent by wrap-content when it has none.
				view.Post(() =>
				{
					var lp = toolbar?.LayoutParameters;
					toolbar?.Measure((lp == null) ? ViewGroup.LayoutParams.MatchParent : lp.Width, (lp == null) ? ViewGroup.LayoutParams.WrapContent : lp.Height);
					setTextViewAutoSize(view, textSize, granularity);
				});
			}

			if (isFirstTime)
				view.SetTag(
					TAG_TEXTVIEW_AUTOSIZE_TEXTSIZE,
					new Java.Lang.Integer((int) textSize));

			return true;
		}

		/// <summary>
		/// The auto-size range runs from half the given size up to the full size, so 20 px gives 10
		/// to 20 px.
		/// </summary>
		private static void setTextViewAutoSize(TextView view, float textSize, int? granularity = null)
		{
			Utilities.SetTextViewAutoSize(
				view,
				textSize * 0.5f,
				textSize,
				granularity,
				5.0f,
				2.0f,
				2);
		}

		#region Toolbar colors

		/// <summary>
		/// Goes through SupportActionBar, so it needs OnCreateInflate to have installed a toolbar;
		/// null becomes "" via CheckEmptyString and an unchanged title is skipped.
		/// </summary>
		public string ToolbarTitle
		{
			private get { return SupportActionBar.Title; }
			set
			{
				value = CalveVia.Online.Utilities.CheckEmptyString(value, "");
				if (value.Equals(ToolbarTitle))
					return;

				SupportActionBar.Title = value;
				updateToolbarTextViewAutoSize();
				Toolbar?.Invalidate();
			}
		}

		public string ToolbarSubtitle
		{
			private get { return SupportActionBar.Subtitle; }
			set
			{
				value = CalveVia.Online.Utilities.CheckEmptyString(value, "");
				if (value.Equals(ToolbarSubtitle))
					return;

				SupportActionBar.Subtitle = value;
				updateToolbarTextViewAutoSize();
				Toolbar?.Invalidate();
			}
		}

		public Drawable ToolbarLogo
		{
			private get { return Toolbar?.Logo; }
			set
			{
				SupportActionBar.SetLogo(value);
				Toolbar?.Invalidate();
			}
		}

		private Color? toolbarTextColor;
		private Color? toolbarDefaultTextColor;

		/// <summary>
		/// Prefers the color captured from the first toolbar text view, then the theme's primary
		/// text color.
		/// </summary>
		private Color? getToolbarDefaultTextColor()
		{
			return toolbarDefaultTextColor ?? Utilities.GetThemeTextColorPrimary(this);
		}

		/// <summary>
		/// Returns the explicit color or the default; setting null reverts to the default.
		/// </summary>
		public Color? ToolbarTextColor
		{
			get
			{
				if (toolbarTextColor == null)
					return getToolbarDefaultTextColor();
				return toolbarTextColor;
			}
			set
			{
				if (toolbarTextColor == value)
					return;

				setToolbarTextColor(value);
			}
		}

		private void setToolbarTextColor(Color? value)
		{
			toolbarTextColor = value;
			if (value == null)
				value = getToolbarDefaultTextColor();
			if (value == null)
				return;
			Toolbar?.SetTitleTextColor(value.Value);
			Toolbar?.SetSubtitleTextColor(value.Value);
			// Hiding and showing again rebuilds the navigation icon so it takes the new tint.
			if (ToolbarBackButtonVisible)
			{
				ToolbarBackButtonVisible = false;
				ToolbarBackButtonVisible = true;
			}
			if (ToolbarDrawerVisible)
			{
				ToolbarDrawerVisible = false;
				ToolbarDrawerVisible = true;
			}
			Toolbar?.Invalidate();
		}

		private Color? toolbarBackgroundColor;
		private Color? toolbarDefaultBackgroundColor;

		private Color? getToolbarDefaultBackgroundColor()
		{
			return toolbarDefaultBackgroundColor ?? Utilities.GetThemeColor(this, Android.Resource.Attribute.ColorPrimary);
		}

		/// <summary>
		/// Prefers the color actually read from the toolbar's background drawable, then the
		/// explicit value, then the default.
		/// </summary>
		public Color? ToolbarBackgroundColor
		{
			private get
			{
				Color? background = Utilities.GetDrawableColor(Toolbar?.Background);
				return background ?? (toolbarBackgroundColor ?? getToolbarDefaultBackgroundColor());
			}
			set
			{
				// Compares against the stored explicit value, not the color currently displayed.
				if (toolbarBackgroundColor == value)
					return;

				setToolbarBackgroundColor(value);
			}
		}

		private void setToolbarBackgroundColor(Color? value)
		{
			toolbarBackgroundColor = value;
			if (value == null)
				value = getToolbarDefaultBackgroundColor();
			if (value == null)
				return;
			Toolbar?.SetBackgroundColor(value.Value);
			Toolbar?.Invalidate();
		}

		public void ResetToolbarColors()
		{
			setToolbarTextColor(null);
			setToolbarBackgroundColor(null);
		}

		/// <summary>
		/// toolbarBackButtonVisibleValue is the requested state and isToolbarBackButtonVisible
		/// whether the icon is really shown; the request is kept while the drawer owns the
		/// navigation icon so it can be restored later.
		/// </summary>
		private bool isToolbarBackButtonVisible;
		private bool toolbarBackButtonVisibleValue;

		public bool ToolbarBackButtonVisible
		{
			private get { return isToolbarBackButtonVisible && toolbarBackButtonVisibleValue; }
			set
			{
				if (ToolbarBackButtonVisible == value)
					return;

				if (Toolbar != null)
				{
					// While the drawer is visible only the request is recorded.
					toolbarBackButtonVisibleValue = value;
					if (!ToolbarDrawerVisible)
					{
						if (toolbarBackButtonVisibleValue)
						{
							if (toolbarTextColor != null)
							{
								var drawable = ContextCompat.GetDrawable(this, Resource.Drawable.toolbar_back_button_dark);
								drawable = DrawableCompat.Wrap(drawable);
								DrawableCompat.SetTint(drawable, toolbarTextColor.Value);
								Toolbar.NavigationIcon = drawable;
							}
							else
								Toolbar.SetNavigationIcon(Resource.Drawable.toolbar_back_button_dark);

							// Removing first keeps the handler from being attached twice.
							Toolbar.NavigationClick -= OnToolbarNavigationClicked;
							Toolbar.NavigationClick += OnToolbarNavigationClicked;
						}
						else
							Toolbar.NavigationIcon = null;

						isToolbarBackButtonVisible = toolbarBackButtonVisibleValue;
					}
				}
			}
		}

		/// <summary>
		/// Toolbar clicks and up navigation call OnBackPressedLocal directly, so they never start
		/// the double-press exit.
		/// </summary>
		private void OnToolbarNavigationClicked(object sender, Toolbar.NavigationClickEventArgs e)
		{
			OnBackPressedLocal();
		}

		public override bool OnSupportNavigateUp()
		{
			OnBackPressedLocal();
			return true;
		}

		private bool isToolbarDrawerVisible;

		/// <summary>
		/// The setter is ignored unless toolbar, drawer layout and drawer all exist. Showing clears
		/// the navigation icon, creates the toggle once, registers it and marks the back button
		/// hidden; hiding unregisters it and restores a requested back button.
		/// </summary>
		public bool ToolbarDrawerVisible
		{
			get { return isToolbarDrawerVisible; }
			set
			{
				if (ToolbarDrawerVisible == value)
					return;

				if ((Toolbar != null) && (DrawerLayout != null) && (Drawer != null))
				{
					isToolbarDrawerVisible = value;
					SupportActionBar.SetDisplayHomeAsUpEnabled(isToolbarDrawerVisible);
					SupportActionBar.SetHomeButtonEnabled(isToolbarDrawerVisible);
					if (isToolbarDrawerVisible)
					{
						Toolbar.NavigationIcon = null;

						if (DrawerToggle == null)
							DrawerToggle = new ActionBarDrawerToggle(
								this,
								DrawerLayout,
								Toolbar,
								Resource.String.drawer_open,
								Resource.String.drawer_open);

						DrawerLayout.AddDrawerListener(DrawerToggle);
						DrawerToggle.SyncState();

						isToolbarBackButtonVisible = false;
					}
					else
					{
						DrawerLayout.RemoveDrawerListener(DrawerToggle);

						// isToolbarBackButtonVisible was cleared when the drawer was shown, so the
						// getter reads false and setting true passes the equality check.
						if (toolbarBackButtonVisibleValue)
							ToolbarBackButtonVisible = true;
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when an open drawer was closed.
		/// </summary>
		public bool ToolbarCloseDrawer()
		{
			if ((DrawerLayout != null) && (Drawer != null) && DrawerLayout.IsDrawerOpen(Drawer))
			{
				DrawerLayout.CloseDrawer(Drawer);
				return true;
			}

			return false;
		}

		#endregion Toolbar colors


	}
}
