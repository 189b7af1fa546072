/*
 * Makes an Android context resolve resources in the language code stored in the app's preferences,
 * and also sets that code as the process default locale. Wrap writes the locale into the context's
 * configuration. From API 17 it builds a new context from that configuration, and from API 24 it
 * also sets the default locale list. Older versions go through UpdateConfiguration, which pushes
 * Locale.Default into the existing resources.
 */
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using CalveVia.Client;
using Java.Util;

namespace ua.com.calvevia.online
{
    public class ContextWrapper : Android.Content.ContextWrapper
    {
        public ContextWrapper(Context @base) : base(@base)
        {
        }

        public static ContextWrapper Wrap(Context context)
        {
            // A null context yields null instead of a wrapper.
            if (context == null)
                return null;
            string languageCode = CalveVia.Client.App.Current?.Preferences?.LanguageCode;
            // A missing or empty code, including when App.Current or its Preferences is null,
            // leaves the context unlocalized but still wrapped.
            if (!string.IsNullOrEmpty(languageCode))
            {
                Locale locale = new Locale(languageCode);
                Locale.Default = locale;
                var resources = context.Resources;
                var configuration = resources.Configuration;
                configuration.Locale = locale;
                if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
                {
                    configuration.SetLocale(locale);
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
                    {
                        LocaleList localeList = new LocaleList(locale);
                        LocaleList.Default = localeList;
                        configuration.Locales = localeList;
                    }
                    // The new configuration context becomes the wrapper's base, so resources
                    // resolved through it use the chosen locale.
                    context = context.CreateConfigurationContext(configuration);
                }
                else
                    UpdateConfiguration(context);
            }

            return new ContextWrapper(context);
        }

        public static void UpdateConfiguration(Context context, Configuration configuration = null)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
                return;
            if (context == null)
                return;
            var resources = context.Resources;
            if (resources == null)
                return;
            if(configuration == null)
                configuration = resources.Configuration;
            if (configuration == null)
                return;
            // Reads Locale.Default rather than the stored code, so Wrap must assign the default
            // before calling here; this method does nothing from API 17 on.
            configuration.Locale = Locale.Default;
            resources.UpdateConfiguration(configuration, resources.DisplayMetrics);
        }
    }
}
