/*
 * Custom Android widgets. They include a linear-layout button exposing its icon and text children
 * by platform ids, an edit text with static hint helpers that accept null, and a text view with a
 * stroke flag.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace ua.com.calvevia.online.ui
{
    public class ImageButton : LinearLayout
    {
        public ImageButton(Context context) : base(context) { }

        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

        protected ImageButton(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>
        /// Looked up on every read, so it is null until the layout holds a child with the Icon id.
        /// </summary>
        public ImageView ImageView => FindViewById<ImageView>(Android.Resource.Id.Icon);

        public TextView TextView => FindViewById<TextView>(Android.Resource.Id.Text1);

        /// <summary>
        /// Delegates to the extension method of the same name on the given view.
        /// </summary>
        public static void AddRippleEffectToView(View view) => view.AddRippleEffectToView();
    }

    public class AutofitHintEditText : EditText
    {
        public AutofitHintEditText(Context context) : base(context) { }

        public AutofitHintEditText(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public static void SetEditTextHint(EditText editText, string hint)
        {
            // A null edit text is ignored here, and GetEditTextHint likewise returns null for it.
            if (editText != null)
                editText.Hint = hint;
        }

        public static string GetEditTextHint(EditText editText) => editText?.Hint;
    }

    public class PointTextView : TextView
    {
        public PointTextView(Context context) : base(context) { }

        public PointTextView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public bool HasTextColorStroke { get; set; } = true;
    }
}
