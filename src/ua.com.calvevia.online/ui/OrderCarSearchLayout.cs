/*
 * Draws a circular progress ring around the layout's children, inside the padding area, with the
 * ring's thickness taken from the smallest padding. A coloured arc of SweepAngle degrees begins at
 * StartAngle, and the rest of the circle is painted in the stroke colour; each part is either
 * solid or a radial gradient across the ring's thickness. Once construction finishes, every
 * background setter is routed into a fill colour that OnDraw paints as an oval behind the ring,
 * while the view's own background stays transparent. Each property setter calls Invalidate only
 * when a stored value changes, so OnDraw always repaints from the current fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Support.V4.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace ua.com.calvevia.online.ui
{
    /// <summary>
    /// OrderCarSearchLayout class.
    /// </summary>
    public class OrderCarSearchLayout : LinearLayout
    {
        /// <summary>
        /// Signed degrees in (-360, 360), or exactly 360 for a full circle; a negative value makes
        /// the arc run backwards from startAngle.
        /// </summary>
        private float sweepAngle;
        /// <summary>
        /// Degrees as Canvas measures them, clockwise from the 3 o'clock position, so -90 begins at
        /// the top.
        /// </summary>
        private float startAngle = -90;
        private Color strokeColor = Color.Black;
        /// <summary>
        /// Both gradient fields start out set, so the rest of the ring is drawn as a grey-to-black
        /// gradient until StrokeColor is assigned.
        /// </summary>
        private Color? strokeColorGradientStart = Color.Argb(255, 121, 119, 120);
        private Color? strokeColorGradientEnd = Color.Black;
        private Color sweepColor = Color.Orange;
        /// <summary>
        /// Null until SetSweepColorGradientStart is called; _init may replace sweepColor with the
        /// theme accent.
        /// </summary>
        private Color? sweepColorGradientStart;
        private Color? sweepColorGradientEnd;
        private Color backgroundColor = Color.Transparent;
        /// <summary>
        /// False while the constructors run; once _init sets it, background setters update
        /// backgroundColor instead of the base view background.
        /// </summary>
        private bool isBackgroundSet;

        /// <summary>
        /// OrderCarSearchLayout constructor.
        /// </summary>
        /// <param name="context">Context.</param>
        public OrderCarSearchLayout(Context context) 
            : base(context) 
        {
            _init(null);
        }

        /// <summary>
        /// OrderCarSearchLayout constructor.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="attrs">AttributeSet.</param>
        public OrderCarSearchLayout(Context context, IAttributeSet attrs) 
            : base(context, attrs) 
        { 
            _init(attrs);
        }

        /// <summary>
        /// OrderCarSearchLayout constructor.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="attrs">AttributeSet.</param>
        /// <param name="defStyleAttr">DefStyleAttr.</param>
        public OrderCarSearchLayout(Context context, IAttributeSet attrs, int defStyleAttr) 
            : base(context, attrs, defStyleAttr) 
        { 
            _init(attrs);
        }

        /// <summary>
        /// OrderCarSearchLayout constructor.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="attrs">AttributeSet.</param>
        /// <param name="defStyleAttr">DefStyleAttr.</param>
        /// <param name="defStyleRes">DefStyleRes.</param>
        public OrderCarSearchLayout(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) 
            : base(context, attrs, defStyleAttr, defStyleRes) 
        { 
            _init(attrs);
        }

        /// <summary>
        /// OrderCarSearchLayout constructor.
        /// </summary>
        /// <param name="javaReference">JavaReference.</param>
        /// <param name="transfer">Transfer.</param>
        protected OrderCarSearchLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) 
            : base(javaReference, transfer) 
        { 
        }

        /// <summary>
        /// Start angle.
        /// </summary>
        public float StartAngle
        {
            // For a negative sweep, the drawn start is moved back so the arc can be drawn with a
            // positive length: start -90 with sweep -30 gives a drawn start of -120 and length 30,
            // ending at the stored start.
            private get => sweepAngle < 0 ? startAngle + sweepAngle : startAngle;
            set 
            {
                if (setStartAngle(value))
                    Invalidate();
            }
        }

        private bool setStartAngle(float value)
        {
            // The C# remainder keeps the sign, so 450 becomes 90 and -450 becomes -90.
            value = value % 360;

            if (startAngle != value)
            {
                startAngle = value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sweep angle.
        /// </summary>
        public float SweepAngle
        {
            get => Math.Abs(sweepAngle);
            set
            {
                if (setSweepAngle(value))
                    Invalidate();
            }
        }

        private bool setSweepAngle(float value)
        {
            // Any magnitude of a full turn or more, in either direction, is stored as +360;
            // smaller values keep their sign.
            if (value >= 360 || value <= -360)
                value = 360;
            else
                value %= 360;

            if (sweepAngle != value)
            {
                sweepAngle = value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the angles.
        /// </summary>
        /// <param name="startAngle">Start angle.</param>
        /// <param name="sweepAngle">Sweep angle.</param>
        public void SetAngles(float startAngle, float sweepAngle)
        {
            var isChanged = setStartAngle(startAngle);
            // The non-short-circuit |= makes both setters run, and Invalidate below fires once if
            // either value changed.
            isChanged |= setSweepAngle(sweepAngle);

            if (isChanged)
                Invalidate();
        }

        /// <summary>
        /// Stroke color.
        /// </summary>
        public Color StrokeColor
        {
            private get => strokeColor;
            set
            {
                // Assigning a solid colour always drops an active gradient, even when the colour
                // matches the stored one.
                if (IsStrokeColorGradient || strokeColor != value)
                {
                    strokeColor = value;
                    strokeColorGradientStart = null;
                    strokeColorGradientEnd = null;

                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Sets the stroke gradient colors.
        /// </summary>
        /// <param name="colorStart">Color start.</param>
        /// <param name="colorEnd">Color end.</param>
        public void SetStrokeColorGradientStart(Color colorStart, Color colorEnd)
        {
            // The !IsStrokeColorGradient test comes first, so .Value is never read from a null
            // field.
            if (!IsStrokeColorGradient || strokeColorGradientStart.Value != colorStart || strokeColorGradientEnd.Value != colorEnd)
            {
                strokeColorGradientStart = colorStart;
                strokeColorGradientEnd = colorEnd;

                Invalidate();
            }
        }

        /// <summary>
        /// The gradient takes precedence over strokeColor only while both ends are non-null; OnDraw
        /// checks this before using the solid colour.
        /// </summary>
        private bool IsStrokeColorGradient => strokeColorGradientStart != null && strokeColorGradientEnd != null;

        /// <summary>
        /// Sweep color.
        /// </summary>
        public Color SweepColor
        {
            private get => sweepColor;
            set
            {
                if (IsSweepColorGradient || sweepColor != value)
                {
                    sweepColor = value;
                    sweepColorGradientStart = null;
                    sweepColorGradientEnd = null;

                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Sets the sweep gradient colors.
        /// </summary>
        /// <param name="colorStart">Color start.</param>
        /// <param name="colorEnd">Color end.</param>
        public void SetSweepColorGradientStart(Color colorStart, Color colorEnd)
        {
            // Same ordering as the stroke version: .Value is read only once both ends are known to
            // be set.
            if (!IsSweepColorGradient || sweepColorGradientStart.Value != colorStart || sweepColorGradientEnd.Value != colorEnd)
            {
                sweepColorGradientStart = colorStart;
                sweepColorGradientEnd = colorEnd;

                Invalidate();
            }
        }

        private bool IsSweepColorGradient => sweepColorGradientStart != null && sweepColorGradientEnd != null;

        /// <summary>
        /// Solid color.
        /// </summary>
        public Color BackgroundColor
        {
            private get => backgroundColor;
            set
            {
                if (backgroundColor != value)
                {
                    backgroundColor = value;
                    Invalidate();
                }
            }
        }

        private void _init(IAttributeSet attrs)
        {
            // Captures any colour the inflated background carried, before it is cleared.
            var bkgColor = Utilities.GetDrawableColor(Background);

            // isBackgroundSet is still false here, so this call reaches the base view and replaces
            // the real background with transparent; the captured colour then moves into
            // backgroundColor for OnDraw.
            SetBackgroundColor(Color.Transparent);
            if (bkgColor != null)
                backgroundColor = bkgColor.Value;
            // From here on, SetBackgroundColor, SetBackgroundDrawable, SetBackgroundResource and
            // the Background setter all redirect to BackgroundColor.
            isBackgroundSet = true;

            // When the theme defines an accent colour, it becomes the default sweep colour;
            // otherwise orange stays.
            var clr = Utilities.GetThemeColor(Context, Android.Resource.Attribute.ColorAccent);
            if (clr != null)
                sweepColor = clr.Value;
        }

        /// <summary>
        /// SetBackgroundColor(Color color).
        /// </summary>
        /// <param name="color">Color.</param>
        public override void SetBackgroundColor(Color color)
        {
            if (isBackgroundSet)
            {
                BackgroundColor = color;
            }
            else
                base.SetBackgroundColor(color);
        }

        private void setBackgroundDrawable(Drawable background)
        {
            var bkgColor = Utilities.GetDrawableColor(background);

            // A drawable from which no colour is obtained falls back to White, not Transparent, so
            // a fill oval is still drawn.
            BackgroundColor = bkgColor != null ? bkgColor.Value : Color.White;
        }

        /// <summary>
        /// Sets the background drawable.
        /// </summary>
        /// <param name="background">Background.</param>
        [Obsolete]
        public override void SetBackgroundDrawable(Drawable background)
        {
            if (isBackgroundSet)
            {
                setBackgroundDrawable(background);
            }
            else
                base.SetBackgroundDrawable(background);
        }

        /// <summary>
        /// Sets the background resource.
        /// </summary>
        /// <param name="resid">Resource id.</param>
        public override void SetBackgroundResource(int resid)
        {
            if (isBackgroundSet)
            {
                // A zero resource id or a missing Context passes null, leaving the result to
                // GetDrawableColor and the White fallback.
                setBackgroundDrawable(Context != null && resid != 0 ? ContextCompat.GetDrawable(Context, resid) : null);
            }
            else
                base.SetBackgroundResource(resid);
        }

        /// <summary>
        /// Background.
        /// </summary>
        public override Drawable Background
        {
            // Reads the base background, which is transparent after _init; the colour actually in
            // use lives in backgroundColor.
            get => base.Background;
            set
            {
                if (isBackgroundSet)
                {
                    setBackgroundDrawable(value);
                }
                else
                    base.Background = value;
            }
        }

        /// <summary>
        /// Builds a radial gradient centred in the view whose colour changes only across the ring's
        /// thickness. With width 200, height 100 and strokeWidth 10, min is 100 and the radius is
        /// 50. Stops 0, 0.78, 0.8 and 1 keep everything within radius 39 transparent, then run from
        /// colorStart at radius 40 (the ring's inner edge) to colorEnd at 50 (its outer edge).
        /// </summary>
        private Shader getStrokeGradient(int width, int height, int strokeWidth, Color colorStart, Color colorEnd)
        {
            var min = Math.Min(width, height);
            IList<Color> colors = null;
            IList<float> stops = null;

            CalveVia.Client.Utilities.AddListItem(ref colors, Color.Transparent, false);
            CalveVia.Client.Utilities.AddListItem(ref stops, 0f, false);
            CalveVia.Client.Utilities.AddListItem(ref colors, Color.Transparent, false);
            CalveVia.Client.Utilities.AddListItem(ref stops, 1f - 2f * (strokeWidth + 1) / min, false);
            CalveVia.Client.Utilities.AddListItem(ref colors, colorStart, false);
            CalveVia.Client.Utilities.AddListItem(ref stops, 1f - 2f * strokeWidth / min, false);
            CalveVia.Client.Utilities.AddListItem(ref colors, colorEnd, false);
            CalveVia.Client.Utilities.AddListItem(ref stops, 1f, false);

            // Colours are converted to ARGB ints because RadialGradient takes int arrays; Mirror
            // reflects the pattern past the radius along the longer side of a non-square view.
            return new RadialGradient(width / 2f, height / 2f, min / 2f, colors.Select(c => c.ToArgb()).ToArray(), stops.ToArray(), Shader.TileMode.Mirror);
        }

        /// <summary>
        /// OnDraw(Canvas canvas).
        /// </summary>
        /// <param name="canvas">Canvas.</param>
        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            var width = MeasuredWidth;
            var height = MeasuredHeight;

            if (width <= 0 || height <= 0)
                return;

            // The ring's thickness is the smallest of the four paddings, using start/end when
            // padding is relative, so children laid out inside the padding stay clear of the ring;
            // paddings 12, 10, 12, 16 give 10.
            var strokeWidth = Math.Min(Math.Min(Math.Min(IsPaddingRelative ? PaddingStart : PaddingLeft, PaddingTop), IsPaddingRelative ? PaddingEnd : PaddingRight), PaddingBottom);

            // With no padding on some side there is no room for a ring, so nothing more is drawn.
            if (strokeWidth <= 0)
                return;

            var halfStrokeWidth = strokeWidth / 2f;
            // The stroke is centred on this oval, so insetting it by half the stroke keeps the
            // whole ring inside the view.
            var rect = new RectF(halfStrokeWidth, halfStrokeWidth, width - halfStrokeWidth, height - halfStrokeWidth);

            var paint = new Paint();
            paint.StrokeWidth = strokeWidth;
            paint.AntiAlias = true;

            var color = BackgroundColor;
            if (color != Color.Transparent)
            {
                paint.SetStyle(Paint.Style.Fill);
                paint.Color = color;
                // Insetting by halfStrokeWidth - 1 lets the fill reach one pixel under the ring's
                // inner edge, so no gap shows: with strokeWidth 10 the fill starts 9 px from the
                // edge, while the ring's inner edge is at 10.
                var diff = halfStrokeWidth - 1;
                canvas.DrawOval(rect.Left + diff, rect.Top + diff, rect.Right - diff, rect.Bottom - diff, paint);
            }

            var startAngle = StartAngle;
            var sweepAngle = SweepAngle;

            paint.SetStyle(Paint.Style.Stroke);

            // The remaining part is the circle not covered by the sweep: it starts where the sweep
            // ends and covers 360 - sweepAngle degrees, or the whole oval when the sweep is 0.
            if (sweepAngle < 360)
            {
                if (IsStrokeColorGradient)
                {
                    // The assignments leave color Transparent if either end is transparent, which
                    // sets no shader and skips drawing below; otherwise color holds the end colour
                    // and the shader supplies the paint.
                    if ((color = strokeColorGradientStart.Value) != Color.Transparent && (color = strokeColorGradientEnd.Value) != Color.Transparent)
                    {
                        paint.SetShader(getStrokeGradient(width, height, strokeWidth, strokeColorGradientStart.Value, strokeColorGradientEnd.Value));
                    }
                }
                else
                {
                    // The shader is cleared because a shader overrides Paint.Color.
                    paint.SetShader(null);
                    paint.Color = color = StrokeColor;
                }

                if (color != Color.Transparent)
                {
                    if (sweepAngle <= 0)
                        canvas.DrawOval(rect, paint);
                    else
                        canvas.DrawArc(rect, startAngle + sweepAngle, 360 - sweepAngle, false, paint);
                }
            }

            // The sweep is drawn after the remaining arc so it lies on top; it reuses the same
            // Paint, so the shader is set or cleared again here.
            if (sweepAngle > 0)
            {
                if (IsSweepColorGradient)
                {
                    if ((color = sweepColorGradientStart.Value) != Color.Transparent && (color = sweepColorGradientEnd.Value) != Color.Transparent)
                    {
                        paint.SetShader(getStrokeGradient(width, height, strokeWidth, sweepColorGradientStart.Value, sweepColorGradientEnd.Value));
                    }
                }
                else
                {
                    paint.SetShader(null);
                    paint.Color = color = SweepColor;
                }

                if (color != Color.Transparent)
                {
                    // SweepAngle is 360 only for a full turn, which is drawn as a complete oval
                    // rather than a 360-degree arc.
                    if (sweepAngle >= 360)
                        canvas.DrawOval(rect, paint);
                    else
                        canvas.DrawArc(rect, startAngle, sweepAngle, false, paint);
                }
            }
        }
    }
}
