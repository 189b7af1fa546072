/*
 * Declares Android platform helpers: toasts, keyboard hiding, language codes, numbered order-point
 * marker bitmaps in two colors, exit handling, and version and platform names.
 */
namespace CalveVia.Client
{
    public interface IAppUtilities
    {
        void ShowToast(string text, bool isShort = true);

        void HideKeyboard();

        string DefaultLanguageCode { get; }

        string LanguageCode { get; set; }

        Android.Graphics.Bitmap GetOrderPointMarkerImage(int index, Common.Color backgroundColor, Common.Color fontColor);

        bool IsExited { get; set; }

        void Exit(Android.App.Activity activity);

        string VersionName { get; }

        string PlatformName { get; }
    }
}
