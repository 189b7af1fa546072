/*
 * Platform helpers behind IAppUtilities: toasts, hiding the keyboard, using the process-wide Java
 * locale as the language code, drawing order point markers, and exit handling. Toasts use the
 * current platform context when there is one and the context passed in otherwise.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using CalveVia.Client.Views;
using ua.com.calvevia.online;

namespace CalveVia.Client
{
    public class AppUtilities : IAppUtilities
    {
        private readonly Context context;

        public AppUtilities(Context context)
        {
            this.context = context;
        }

        public void ShowToast(string text, bool isShort = true)
            => Toast.MakeText(PlatformUtilities.Context ?? context, text, isShort ? ToastLength.Short : ToastLength.Long).Show();

        public void HideKeyboard() => ua.com.calvevia.online.ui.Utilities.HideKeyboard(PlatformUtilities.Activity);

        public string DefaultLanguageCode => App.Current.Configuration.DefaultLanguage;

        public string LanguageCode
        {
            // Reads and writes Java's default locale, so a change applies to the whole process.
            // Null or empty values are ignored.
            get => Java.Util.Locale.Default.Language;
            set
            {
                if (!string.IsNullOrEmpty(value))
                    Java.Util.Locale.Default = new Java.Util.Locale(value);
            }
        }

        public Bitmap GetOrderPointMarkerImage(int index, Common.Color backgroundColor, Common.Color fontColor)
        {
            // Draws a filled circle the size of the marker dimension, with a letter taken from the
            // index: 0 gives "A" and 2 gives "C". The text is half the marker size, with its
            // baseline at 70% of the height. For a 48-pixel marker that is 24-pixel text on
            // baseline 33.6, centred by its measured width.
            var size = (int)context.Resources.GetDimension(Resource.Dimension.markerSize);
            var bitmap = Bitmap.CreateBitmap(size, size, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            var paint = new Paint { AntiAlias = true, Color = backgroundColor };
            canvas.DrawOval(0, 0, size, size, paint);
            var text = ((char)('A' + index)).ToString();
            paint.Color = fontColor;
            paint.TextSize = size / 2f;
            canvas.DrawText(text, (size - paint.MeasureText(text)) / 2f, size * 0.7f, paint);
            return bitmap;
        }

        public bool IsExited { get; set; }

        public void Exit(Activity activity)
        {
            // The flag is set before the activity is asked to leave. An IView runs its own Exit,
            // any other activity is finished, and a null activity only sets the flag.
            IsExited = true;
            if (activity is IView view)
                view.Exit();
            else
                activity?.Finish();
        }

        public string VersionName => typeof(App).Assembly.GetName().Version.ToString();

        public string PlatformName => "Android";
    }
}
