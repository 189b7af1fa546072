/*
 * Extension methods give any IWindow its toolbar behavior, its default view-model wiring and a
 * text-fitting pass for the toolbar's text views. Setting the title or subtitle runs
 * UpdateToolbarTextViewAutoSize. That pass walks the toolbar's views and sets up autosizing once
 * per text view, marked by a view tag. Before Android O it also shrinks text by measuring it, and
 * reruns this on every global layout.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.Graphics.Drawable;
using Android.Support.V4.Content;
using Android.Support.V4.Graphics.Drawable;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Style;
using Android.Text.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;
using CalveVia.Client.Common;
using CalveVia.Client.ViewModels;
using ReactiveUI;
using ua.com.calvevia.online.ui;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace CalveVia.Client.Views
{
	public static class IWindowExtensions
	{
		/// <summary>
		/// View tag ids: the text-size tag holds a view's starting size in pixels and marks it as
		/// set up; the width tag holds the width its text was last fitted to.
		/// </summary>
		private const int TAG_TEXTVIEW_AUTOSIZE_TEXTSIZE = Resource.Id.tag_textview_autosize_textsize;
		private const int TAG_TEXTVIEW_AUTOSIZE_WIDTH = Resource.Id.tag_textview_autosize_width;

		public static string GetToolbarTitle(this IWindow @this) => @this.Toolbar?.Title;
		public static void SetToolbarTitle(this IWindow @this, string value)
		{
			// Unchanged text returns early, so the toolbar is neither redrawn nor its text views
			// refitted.
			if (string.Equals(value, @this.ToolbarTitle))
				return;
			if (!(@this.Toolbar is Toolbar toolbar))
				return;
			toolbar.Title = value;
			@this.UpdateToolbarTextViewAutoSize();
			toolbar.Invalidate();
		}

		public static string GetToolbarSubtitle(this IWindow @this) => @this.Toolbar?.Subtitle;
		public static void SetToolbarSubtitle(this IWindow @this, string value)
		{
			if (string.Equals(value, @this.ToolbarSubtitle))
				return;
			if (!(@this.Toolbar is Toolbar toolbar))
				return;
			toolbar.Subtitle = value;
			@this.UpdateToolbarTextViewAutoSize();
			toolbar.Invalidate();
		}

		public static Drawable GetToolbarLogo(this IWindow @this) => @this.Toolbar?.Logo;
		public static void SetToolbarLogo(this IWindow @this, Drawable value)
		{
			if (!(@this.Toolbar is Toolbar toolbar))
				return;
			toolbar.Logo = value;
			toolbar.Invalidate();
		}

		/// <summary>
		/// A null id or a window without a Context clears the logo; otherwise the vector drawable
		/// is loaded and tinted only when the view model asks for it.
		/// </summary>
		public static void SetToolbarLogoResource<TViewModel>(this IWindow<TViewModel> @this, int? value) where TViewModel : class, IWindowViewModel
		{
			if (!value.HasValue)
			{
				@this.ToolbarLogo = null;
				return;
			}
			if (!(@this.WindowContext is Context context))
			{
				@this.ToolbarLogo = null;
				return;
			}
			var drawable = VectorDrawableCompat.Create(context.Resources, value.Value, null);
			@this.ToolbarLogo = (@this.ViewModel.DoColorizeToolbarLogo ? context.ColorizeToolbarLogo(drawable) : drawable);
		}

		public static bool SetToolbarBackButtonVisible<TViewModel>(this IWindow<TViewModel> @this, bool value) where TViewModel : class, IWindowViewModel
		{
			// Returns false and changes nothing when the state already matches or there is no
			// toolbar or context; true means the navigation icon was changed.
			if (@this.IsToolbarBackButtonVisible == value || !(@this.Toolbar is Toolbar toolbar) || !(@this.WindowContext is Context context))
				return false;
			var textColor = @this.ToolbarTextColor;
			if (!value)
				toolbar.NavigationIcon = null;
			else if (textColor != null)
			{
				var drawable = ContextCompat.GetDrawable(context, Resource.Drawable.abc_ic_ab_back_material);
				drawable = DrawableCompat.Wrap(drawable);
				DrawableCompat.SetTint(drawable, (int)textColor);
				toolbar.NavigationIcon = drawable;
			}
			else
				toolbar.SetNavigationIcon(Resource.Drawable.abc_ic_ab_back_material);
			return true;
		}

		public static void DefaultWindowOnViewModelChanged<TViewModel>(this IWindow<TViewModel> @this) where TViewModel : class, IWindowViewModel
		{
			// These go into MainDisposable rather than the activation set, so they outlive each
			// activation.
			@this.ViewModel.Close.Subscribe((x) => @this.CloseWindow(false, x)).DisposeWith(@this.MainDisposable);
			@this.ViewModel.Error.Subscribe(@this.ShowError).DisposeWith(@this.MainDisposable);
			@this.ViewModel.HideKeyboard.Subscribe((x) => @this.HideKeyboard()).DisposeWith(@this.MainDisposable);
		}
		public static void DefaultWindowOnWhenActivated<TViewModel>(this IWindow<TViewModel> @this, CompositeDisposable disposables) where TViewModel : class, IWindowViewModel
		{
			@this.OneWayBind(@this.ViewModel, x => x.ToolbarTitle, x => x.ToolbarTitle).DisposeWith(disposables);
			@this.OneWayBind(@this.ViewModel, x => x.ToolbarSubtitle, x => x.ToolbarSubtitle).DisposeWith(disposables);
			@this.OneWayBind(@this.ViewModel, x => x.ToolbarLogo, x => x.ToolbarLogo).DisposeWith(disposables);
			// SkipWhile can drop only a null first value, since from index 1 on its predicate is
			// false. A view model that never sets a resource therefore pushes nothing to the
			// window's ToolbarLogoResource.
			@this.ViewModel.WhenAnyValue(x => x.ToolbarLogoResource).SkipWhile((item, index) => index == 0 && !item.HasValue)
				.BindTo(@this, x => x.ToolbarLogoResource).DisposeWith(disposables);
			@this.OneWayBind(@this.ViewModel, x => x.IsToolbarBackButtonVisible, x => x.IsToolbarBackButtonVisible).DisposeWith(disposables);
		}

		private static void findToolbarTextViews(ViewGroup parent, ref IList<TextView> list)
		{
			if (parent == null)
				return;
			var childCount = parent.ChildCount;
			if (childCount <= 0)
				return;
			for (int i = 0; i < childCount; i++)
			{
				var child = parent.GetChildAt(i);
				if (child == null)
					continue;
				if (child is ViewGroup)
					findToolbarTextViews((ViewGroup)child, ref list);
				if (child is TextView)
					CalveVia.Client.Utilities.AddListItem(ref list, (TextView)child, false);
			}
		}

		private static void updateTextViewTextSize(Toolbar toolbar)
		{
			IList<TextView> list = default;
			findToolbarTextViews(toolbar, ref list);
			if (list == null)
				return;
			foreach (var view in list)
				updateTextViewTextSize(toolbar, view);
		}

		/// <summary>
		/// Manual fit used before Android O. The width tag makes it work at most once per distinct
		/// width, and any exception is swallowed.
		/// </summary>
		private static void updateTextViewTextSize(Toolbar toolbar, TextView view)
		{
			try
			{
				if (view == null || view.Width <= 0)
					return;
				if (view.GetTag(TAG_TEXTVIEW_AUTOSIZE_WIDTH) is Java.Lang.Integer width)
				{
					var intValue = width.IntValue();
					if (intValue == view.Width)
						return;
				}
				view.SetTag(TAG_TEXTVIEW_AUTOSIZE_WIDTH, new Java.Lang.Integer(view.Width));
				if (view.Paint == null)
				{
					setTextViewAutoSize(toolbar, view, false);
					return;
				}
				var sequence = view.TextFormatted;
				// Formatted text that fits, measured without its last character, is left alone;
				// this keeps a span set by an earlier pass.
				if (sequence != null && view.Paint.MeasureText(sequence, 0, sequence.Length() - 1/*ignore last character*/) <= view.Width)
					return;
				var s = view.Text;
				if (view.Paint.MeasureText(s) <= view.Width)
					return;
				var paint = new TextPaint();
				paint.Set(view.Paint);
				paint.TextSize = view.TextSize;
				// Steps down 0.5 px at a time and stops below 5 px; for example, 40 px text that
				// fits only at 36 px takes 8 steps.
				while (paint.MeasureText(s) > view.Width)
				{
					paint.TextSize = paint.TextSize - 0.5f;
					if (paint.TextSize < 5)
						break;
				}
				var spannable = new SpannableString(s);
				spannable.SetSpan(new AbsoluteSizeSpan((int)paint.TextSize), 0, s.Length, 0);
				view.TextFormatted = spannable;
			}
			catch
			{
			}
		}

		/// <summary>
		/// With isFirstTime, this sets up autosizing and stores the starting size, or returns false
		/// if the tag shows this was already done. Otherwise it restores the stored size with
		/// autosize off and turns autosize back on later, keeping a positive uniform step
		/// granularity.
		/// </summary>
		private static bool setTextViewAutoSize(Toolbar toolbar, TextView view, bool isFirstTime)
		{
			if (view == null)
				return false;
			var textSizeNullable = view.GetTag(TAG_TEXTVIEW_AUTOSIZE_TEXTSIZE) as Java.Lang.Integer;
			if (isFirstTime && textSizeNullable != null)
				return false;
			var textSize = (textSizeNullable == null ? view.TextSize : textSizeNullable.IntValue());
			if (isFirstTime)
				setTextViewAutoSize(view, textSize);
			else
			{
				int? granularity = default;
				if (TextViewCompat.GetAutoSizeTextType(view) == TextViewCompat.AutoSizeTextTypeUniform)
				{
					granularity = TextViewCompat.GetAutoSizeStepGranularity(view);
					if (granularity.HasValue && granularity <= 0)
						granularity = default;
				}
				TextViewCompat.SetAutoSizeTextTypeWithDefaults(view, TextViewCompat.AutoSizeTextTypeNone);
				view.SetTextSize(Android.Util.ComplexUnitType.Px, textSize);
				view.ForceLayout();
				view.Invalidate();
				// Posted so the toolbar is re-measured and autosize re-enabled after the queued
				// layout pass.
				view.Post(() =>
				{
					var layoutParams = toolbar?.LayoutParameters;
					toolbar?.Measure(layoutParams != null ? layoutParams.Width : ViewGroup.LayoutParams.MatchParent, layoutParams != null ? layoutParams.Height : ViewGroup.LayoutParams.WrapContent);
					setTextViewAutoSize(view, textSize, granularity);
				});
			}
			if (isFirstTime)
				view.SetTag(TAG_TEXTVIEW_AUTOSIZE_TEXTSIZE, new Java.Lang.Integer((int)textSize));
			return true;
		}

		private static void setTextViewAutoSize(TextView view, float textSize, int? granularity = default)
		{
			// The range runs from half the size up to the full size; 40 px text gives 20 to 40 px.
			ua.com.calvevia.online.ui.Utilities.SetTextViewAutoSize(view, textSize * 0.5f, textSize, granularity, 5f, 2f, 2);
		}

		public static void UpdateToolbarTextViewAutoSize(this IWindow @this)
		{
			var toolbar = @this.Toolbar;
			IList<TextView> list = default;
			findToolbarTextViews(toolbar, ref list);
			if (list == null)
				return;
			foreach (var view in list)
			{
				if (view.Context is IView wView)
					wView.CheckToolbarDefaultTextColor((Color)new Android.Graphics.Color(view.CurrentTextColor));
				
				if (!setTextViewAutoSize(toolbar, view, true))
					continue;
				// From Android O on, only the autosize setup applies; the measuring and layout
				// hook below serve older versions.
				if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
					continue;
				updateTextViewTextSize(toolbar, view);
				if (view.ViewTreeObserver != null)
					view.ViewTreeObserver.GlobalLayout += (o, e) => updateTextViewTextSize(@this.Toolbar);
			}
		}
	}
}
