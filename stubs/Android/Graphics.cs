// Stand-in for Android.Graphics and Android.Graphics.Drawables: colours, paints, rects and bitmaps as plain values;
// a canvas that draws nothing; drawables that only remember their resource id (or colour).
using System;
using Android.Content;

namespace Android.Graphics
{
	public struct Color : IEquatable<Color>
	{
		readonly int argb;
		public Color(int argb) { this.argb = argb; }

		public static Color Argb(int alpha, int red, int green, int blue) => new Color((alpha << 24) | (red << 16) | (green << 8) | blue);
		public int ToArgb() => argb;

		public static Color Transparent => new Color(0);
		public static Color Black => new Color(unchecked((int)0xff000000));
		public static Color White => new Color(unchecked((int)0xffffffff));
		public static Color Red => new Color(unchecked((int)0xffff0000));
		public static Color Orange => new Color(unchecked((int)0xffffa500));

		public static implicit operator int(Color c) => c.argb;
		public static bool operator ==(Color a, Color b) => a.argb == b.argb;
		public static bool operator !=(Color a, Color b) => a.argb != b.argb;
		public bool Equals(Color other) => argb == other.argb;
		public override bool Equals(object obj) => obj is Color c && c.argb == argb;
		public override int GetHashCode() => argb;
		public override string ToString() => $"#{argb:x8}";
	}

	public class Paint : Java.Lang.Object
	{
		public float TextSize { get; set; } = 12;
		public Color Color { get; set; }
		public bool AntiAlias { get; set; }
		public float StrokeWidth { get; set; }
		public Align TextAlign { get; set; }

		/// <summary>
		/// The width is a fixed half of TextSize per character, for example 5 characters at 12 give
		/// 30, not the font's metrics.
		/// </summary>
		public float MeasureText(string text) => (text?.Length ?? 0) * TextSize * 0.5f;
		public float MeasureText(Java.Lang.ICharSequence text, int start, int end) => Math.Max(0, end - start) * TextSize * 0.5f;
		/// <summary>
		/// Only Right and Bottom are set, so Left and Top keep their old values and the box lies
		/// below the baseline, unlike Android, which measures glyphs with Top above it.
		/// </summary>
		public void GetTextBounds(string text, int start, int end, Rect bounds) { bounds.Right = (int)MeasureText(text.Substring(start, end - start)); bounds.Bottom = (int)TextSize; }
		public void Set(Paint src) { TextSize = src.TextSize; Color = src.Color; AntiAlias = src.AntiAlias; StrokeWidth = src.StrokeWidth; TextAlign = src.TextAlign; }
		public Shader SetShader(Shader shader) => shader;
		public void SetStyle(Style style) { }
		public Typeface SetTypeface(Typeface typeface) => typeface;

		public sealed class Style : Java.Lang.Object
		{
			public static Style Fill { get; } = new Style();
			public static Style Stroke { get; } = new Style();
		}

		public sealed class Align : Java.Lang.Object
		{
			public static Align Left { get; } = new Align();
		}
	}

	public sealed class Typeface : Java.Lang.Object
	{
		public static Typeface DefaultBold { get; } = new Typeface();
	}

	public class Shader : Java.Lang.Object
	{
		public sealed class TileMode : Java.Lang.Object
		{
			public static TileMode Mirror { get; } = new TileMode();
		}
	}

	public class RadialGradient : Shader
	{
		public RadialGradient(float centerX, float centerY, float radius, int[] colors, float[] stops, TileMode tileMode) { }
	}

	public sealed class Rect : Java.Lang.Object
	{
		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }
		public int Width() => Right - Left;
		public int Height() => Bottom - Top;
	}

	public sealed class RectF : Java.Lang.Object
	{
		public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public float Left { get; }
		public float Top { get; }
		public float Right { get; }
		public float Bottom { get; }
	}

	public sealed class Bitmap : Java.Lang.Object
	{
		Bitmap() { }
		/// <summary>
		/// The size and config are ignored, and the bitmap holds no pixels.
		/// </summary>
		public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap();

		public sealed class Config : Java.Lang.Object
		{
			public static Config Argb8888 { get; } = new Config();
		}
	}

	public class Canvas : Java.Lang.Object
	{
		public Canvas(Bitmap bitmap) { }
		public void DrawOval(RectF oval, Paint paint) { }
		public void DrawOval(float left, float top, float right, float bottom, Paint paint) { }
		public void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint) { }
		public void DrawRect(RectF rect, Paint paint) { }
		public void DrawText(string text, float x, float y, Paint paint) { }
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object
	{
		internal int ResourceId;
		public Drawable Mutate() => this;
		public void SetBounds(int left, int top, int right, int bottom) { }
		public void Draw(Canvas canvas) { }
	}

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable(Android.Content.Res.Resources resources, Bitmap bitmap) { }
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Color color) { Color = color; }
		public Color Color { get; }
	}
}
