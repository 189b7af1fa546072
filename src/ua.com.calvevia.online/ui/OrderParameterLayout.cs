/*
 * Shows a horizontal row of tinted icons, one for each order parameter that ParameterViewModel
 * maps to a non-zero image resource. Refresh walks the parameters, reusing the ImageView children
 * in order and adding new ones when there are too few. It then hides any leftover ImageViews, so
 * children are never removed. The tint colour comes from the tintColor layout attribute and
 * defaults to black.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using CalveVia.Client.Models.Order;
using CalveVia.Client.ViewModels.Order;

namespace ua.com.calvevia.online.ui
{
    /// <summary>
    /// OrderParameterLayout class.
    /// </summary>
    public class OrderParameterLayout : LinearLayout
    {
        /// <summary>
        /// Kept so the parameterless Refresh can redraw the last order; calling Refresh with a
        /// parameter list alone does not change it.
        /// </summary>
        private Order _order;
        private Color tintColor = Color.Black;

        /// <summary>
        /// OrderParameterLayout constructor.
        /// </summary>
        /// <param name="context">Context.</param>
        public OrderParameterLayout(Context context) : base(context) { _init(null); }

        /// <summary>
        /// OrderParameterLayout constructor.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="attrs">AttributeSet.</param>
        public OrderParameterLayout(Context context, IAttributeSet attrs) : base(context, attrs) { _init(attrs); }

        /// <summary>
        /// OrderParameterLayout constructor.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="attrs">AttributeSet.</param>
        /// <param name="defStyleAttr">DefStyleAttr.</param>
        public OrderParameterLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { _init(attrs); }

        /// <summary>
        /// OrderParameterLayout constructor.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="attrs">AttributeSet.</param>
        /// <param name="defStyleAttr">DefStyleAttr.</param>
        /// <param name="defStyleRes">DefStyleRes.</param>
        public OrderParameterLayout(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) { _init(attrs); }

        /// <summary>
        /// OrderParameterLayout constructor.
        /// </summary>
        /// <param name="javaReference">JavaReference.</param>
        /// <param name="transfer">Transfer.</param>
        protected OrderParameterLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        private void _init(IAttributeSet attrs) {
            Orientation = Orientation.Horizontal;

            if (attrs != null)
            {
                // The typed array is recycled in the finally block even if reading it fails.
                var ta = Context.Theme.ObtainStyledAttributes(attrs, Resource.Styleable.OrderParameterLayout, 0, 0);
                if (ta != null)
                {
                    try
                    {
                        if (ta.HasValue(Resource.Styleable.OrderParameterLayout_tintColor))
                            tintColor = ta.GetColor(Resource.Styleable.OrderParameterLayout_tintColor, (int)Color.Black);
                    }
                    finally
                    {
                        ta.Recycle();
                    }
                }
            }

            // No order exists yet, so this hides any ImageViews already present and returns false.
            Refresh();
        }

        public bool Refresh()
        {
            return Refresh(_order);
        }

        public bool Refresh(Order order)
        {
            _order = order;
            return Refresh(order?.ParameterSet);
        }

        /// <summary>
        /// Returns true when at least one icon is shown. Parameters without an image are skipped
        /// and use no ImageView: with three parameters where the second has no image, ImageViews 0
        /// and 1 show icons and any from index 2 on are hidden.
        /// </summary>
        public bool Refresh(IEnumerable<Parameter> parameterSet)
        {
            ImageView iv;
            int count = 0;

            if (parameterSet != null)
            {
                int res;

                foreach (var p in parameterSet)
                    if ((res = ParameterViewModel.GetImageResource(p)) != 0 && (iv = getImageView(count, true)) != null)
                    {
                        Utilities.SetViewVisible(iv, true, true);
                        // The tint is set through ImageViewCompat so it applies on older platform
                        // versions too.
                        ImageViewCompat.SetImageTintList(iv, ColorStateList.ValueOf(tintColor));
                        if (iv != null)
                            iv.SetImageResource(res);
                        count++;
                    }
            }

            // ChildCount is an upper bound: getImageView counts only ImageView children and
            // returns null past the last one, so non-image children are left alone.
            int cnt = ChildCount;

            for (int i = count; i < cnt; i++)
                if ((iv = getImageView(i, false)) != null)
                        Utilities.SetViewVisible(iv, false, true);

            return count > 0;
        }

        /// <summary>
        /// The index counts ImageView children only, skipping other child views. When no ImageView
        /// exists at that index and doInsure is true, a new one is appended; otherwise null is
        /// returned.
        /// </summary>
        private ImageView getImageView(int index, bool doInsure)
        {
            var cnt = ChildCount;
            var pos = 0;
            ImageView iv;

            for (int i = 0; i < cnt; i++)
            {
                if ((iv = GetChildAt(i) as ImageView) != null)
                {
                    if (pos == index)
                        return iv;

                    pos++;
                }
            }

            if (doInsure)
            {
                // Before Lollipop an AppCompatImageView is created, which works with the
                // ImageViewCompat tinting used in Refresh.
                iv = Build.VERSION.SdkInt < BuildVersionCodes.Lollipop ?
                    new AppCompatImageView(Context) as ImageView
                : 
                    new ImageView(Context);

                // Every icon except the first gets a 4 dp left gap, converted to pixels using the
                // display density.
                iv.SetPadding(pos > 0 ? (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 4, Context.Resources.DisplayMetrics) : 0, 0, 0, 0);
                // Icons fill the row's height and take only the width their scaled image needs;
                // FitCenter and adjusted bounds keep the aspect ratio.
                var lp = new LayoutParams(LayoutParams.WrapContent, LayoutParams.MatchParent);
                lp.Gravity = GravityFlags.Center;
                iv.SetScaleType(ImageView.ScaleType.FitCenter);
                iv.SetAdjustViewBounds(true);
                AddView(iv, lp);

                return iv;
            }

            return null;
        }
    }
}
