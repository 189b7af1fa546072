/*
 * Static helpers and View/Context extension methods for everyday Android UI work: hiding the soft
 * keyboard, showing toasts and a translated error dialog, reading colors from the current theme,
 * tinting toolbar icons, and setting visibility, padding, margins and auto-sized text. Theme
 * colors pass along one chain: ColorizeToolbarMenu hands each menu icon to ColorizeToolbarLogo,
 * which asks GetThemeTextColorPrimary, which asks GetThemeColor. The class keeps no state, and
 * most helpers return quietly when the view, activity or context is null.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Support.V4.Graphics.Drawable;
using Android.Support.V4.Widget;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace ua.com.calvevia.online.ui
{
    public static class Utilities
    {
        /// <summary>
        /// Works in two steps: the window's soft-input mode is set to always hidden, and then, only
        /// if some view holds focus, the input method manager is asked to hide the keyboard from
        /// that view's window token.
        /// </summary>
        public static void HideKeyboard(Activity activity)
        {
            activity?.Window?.SetSoftInputMode(SoftInput.StateAlwaysHidden);
            var view = activity?.CurrentFocus;
            if (view != null)
                (activity.GetSystemService(Context.InputMethodService) as InputMethodManager)?.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
        }

        public static void ShowToast(Context context, string text, ToastLength length) => Toast.MakeText(context, text, length).Show();

        /// <summary>
        /// Does nothing without an activity. A null or empty text is shown as the translated
        /// "Unknown error", and the OK handler is empty, so the button only closes the dialog.
        /// </summary>
        public static void ShowError(Activity activity, string text)
        {
            if (activity == null)
                return;
            var translateEngine = CalveVia.Client.App.Current.TranslateEngine;
            new AlertDialog.Builder(activity)
                .SetTitle(translateEngine.GetString("Error"))
                .SetMessage(string.IsNullOrEmpty(text) ? translateEngine.GetString("Unknown error") : text)
                .SetPositiveButton(translateEngine.GetString("OK"), (sender, e) => { })
                .Show();
        }

        /// <summary>
        /// Asks the theme for a single attribute, so index 0 of the typed array is that attribute.
        /// It gives null when the context or theme is missing or when the attribute has no value,
        /// so the 0 passed to GetColor is never returned.
        /// </summary>
        public static Android.Graphics.Color? GetThemeColor(Context context, int attribute)
        {
            var typedArray = context?.Theme?.ObtainStyledAttributes(null, new[] { attribute }, 0, 0);
            if (typedArray == null)
                return null;
            Android.Graphics.Color? color = typedArray.HasValue(0) ? typedArray.GetColor(0, 0) : (Android.Graphics.Color?)null;
            // The color is read before Recycle because a recycled typed array must not be used
            // again.
            typedArray.Recycle();
            return color;
        }

        public static Android.Graphics.Color? GetThemeTextColorPrimary(Context context) => GetThemeColor(context, Android.Resource.Attribute.TextColorPrimary);

        public static Android.Graphics.Color? GetDrawableColor(Drawable drawable) => (drawable as ColorDrawable)?.Color;

        /// <summary>
        /// The drawable is wrapped before tinting, so callers must use the returned object, which
        /// can differ from the one passed in. A null drawable or a missing theme color returns the
        /// input untouched.
        /// </summary>
        public static Drawable ColorizeToolbarLogo(this Context context, Drawable drawable)
        {
            var color = GetThemeTextColorPrimary(context);
            if (drawable == null || color == null)
                return drawable;
            drawable = DrawableCompat.Wrap(drawable);
            DrawableCompat.SetTint(drawable, (CalveVia.Client.Common.Color)color.Value);
            return drawable;
        }

        /// <summary>
        /// A null menu gives a size of 0 and so no iterations. An item without an icon gets its
        /// null icon set back.
        /// </summary>
        public static void ColorizeToolbarMenu(this Context context, IMenu menu)
        {
            for (var i = 0; i < (menu?.Size() ?? 0); i++)
            {
                var item = menu.GetItem(i);
                item.SetIcon(context.ColorizeToolbarLogo(item.Icon));
            }
        }

        /// <summary>
        /// For example, SetViewVisible(false) makes the view Invisible, which keeps its layout
        /// space, while SetViewVisible(false, true) makes it Gone.
        /// </summary>
        public static void SetViewVisible(this View view, bool visible, bool isGone = false)
        {
            if (view != null)
                view.Visibility = visible ? ViewStates.Visible : isGone ? ViewStates.Gone : ViewStates.Invisible;
        }

        public static bool IsViewVisible(this View view) => view != null && view.Visibility == ViewStates.Visible;

        /// <summary>
        /// Each side left null keeps its current padding, so SetViewPadding(top: 8) changes only
        /// the top, to 8 pixels.
        /// </summary>
        public static void SetViewPadding(this View view, int? left = null, int? top = null, int? right = null, int? bottom = null)
            => view?.SetPadding(left ?? view.PaddingLeft, top ?? view.PaddingTop, right ?? view.PaddingRight, bottom ?? view.PaddingBottom);

        public static void SetViewMargin(this View view, int? left = null, int? top = null, int? right = null, int? bottom = null)
        {
            if (!(view?.LayoutParameters is ViewGroup.MarginLayoutParams layoutParams))
                return;
            layoutParams.LeftMargin = left ?? layoutParams.LeftMargin;
            layoutParams.TopMargin = top ?? layoutParams.TopMargin;
            layoutParams.RightMargin = right ?? layoutParams.RightMargin;
            layoutParams.BottomMargin = bottom ?? layoutParams.BottomMargin;
            // Assigning the parameters back makes the view request a new layout, so the changed
            // margins take effect.
            view.LayoutParameters = layoutParams;
        }

        public static void AddRippleEffectToView(this View view)
        {
            if (view != null)
                view.Clickable = true;
        }

        /// <summary>
        /// Sizes are in pixels. Each size is raised to at least minTextSizeLimit and then truncated
        /// to int: min 6.5, max 20.9, limit 8, a null step and a default step of 1.5 give min 8,
        /// max 20 and step 1.
        /// </summary>
        public static void SetTextViewAutoSize(TextView view, float minTextSize, float maxTextSize, int? stepGranularity, float minTextSizeLimit, float defaultStepGranularity, int maxLines)
        {
            if (view == null)
                return;
            view.SetMaxLines(maxLines);
            TextViewCompat.SetAutoSizeTextTypeUniformWithConfiguration(view, (int)Math.Max(minTextSize, minTextSizeLimit), (int)Math.Max(maxTextSize, minTextSizeLimit), stepGranularity ?? (int)defaultStepGranularity, (int)ComplexUnitType.Px);
        }
    }
}
