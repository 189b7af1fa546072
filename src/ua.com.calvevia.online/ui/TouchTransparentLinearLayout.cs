/*
 * A LinearLayout that intercepts every touch event before its children see it, so gestures go to
 * this layout's own touch handling rather than to the child views.
 */
using Android.Content;
using System;
using Android.Views;
using Android.Util;

namespace ua.com.calvevia.online.ui
{
    public class TouchTransparentLinearLayout : Android.Widget.LinearLayout
    {
        public TouchTransparentLinearLayout(Context context) : base(context)
        {
            _init();
        }

        public TouchTransparentLinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _init();
        }

        public TouchTransparentLinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            _init();
        }

        public TouchTransparentLinearLayout(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
            _init();
        }

        protected TouchTransparentLinearLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        private void _init()
        {
            // Lets ancestor views keep intercepting touches that pass through this layout.
            RequestDisallowInterceptTouchEvent(false);
        }

        /// <summary>
        /// Returning true for every event, including ACTION_DOWN, means child views never receive
        /// touch events.
        /// </summary>
        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            return true;
        }
    }
}
