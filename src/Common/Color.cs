/*
 * Stores a color as one packed 32-bit ARGB integer and converts it implicitly to and from
 * Android.Graphics.Color and int. The byte channels are read back by shifting and masking that
 * integer.
 */
namespace CalveVia.Client.Common
{
    public class Color
    {
        public int ARGB { get; private set; }

        /// <summary>
        /// Alpha is the top byte, and a right shift of a negative int carries the sign bit, so the
        /// 0xFF mask is what keeps only the 8 alpha bits.
        /// </summary>
        public byte A => (byte)((ARGB >> 24) & 0xFF);
        public byte R => (byte)((ARGB >> 16) & 0xFF);
        public byte G => (byte)((ARGB >> 8) & 0xFF);
        public byte B => (byte)((ARGB) & 0xFF);

        public Color(int argb)
        {
            ARGB = argb;
        }

        public Color(byte r, byte g, byte b)
            : this((byte)255, r, g, b)
        {
        }

        public Color(byte a, byte r, byte g, byte b)
            : this((int)a, (int)r, (int)g, (int)b)
        {
        }

        /// <summary>
        /// Each component is masked to 8 bits before shifting, so an out-of-range int wraps instead
        /// of spilling into its neighbour. For example, r = 300 is stored as 44 (300 &amp; 0xFF).
        /// </summary>
        public Color(int a, int r, int g, int b)
            : this((((a & 0xFF) << 24) | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF)))
        {
        }

        public Color(Android.Graphics.Color source)
            : this(source.ToArgb())
        {
        }

        public static implicit operator Android.Graphics.Color(Color source)
        {
            // A null Color converts to Transparent instead of throwing.
            return source == null ? Android.Graphics.Color.Transparent : new Android.Graphics.Color(source.ARGB);
        }

        public static implicit operator Color(Android.Graphics.Color source)
        {
            return new Color(source);
        }

        public static implicit operator int(Color source)
        {
            return source == null ? 0 : source.ARGB;
        }
        public static implicit operator Color(int source)
        {
            return Color.FromARGB(source);
        }

        public static Color FromARGB(int argb)
        {
            return new Color(argb);
        }

        public static Color FromRGB(int rgb)
        {
            // -16777216 is 0xFF000000, so the OR forces full alpha over the given bits. For
            // example, 0x336699 becomes 0xFF336699.
            return new Color(-16777216 | rgb);
        }
    }
}
