/*
 * Looks up translated strings for the app's current language from an Android string-array
 * resource. GetString and GetPluralString both go through getTranslations. That method rebuilds a
 * key-to-translation dictionary whenever App.Current.CurrentLanguageCode differs from the code it
 * was last built for, and otherwise reuses it.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace CalveVia.Client.Translate
{
    public class Engine : IEngine
    {
        private readonly Context context;
        private string languageCode;
        private IDictionary<string, string> translations;

        public Engine(Context context)
        {
            this.context = context;
        }

        public string GetString(string key, string context = null)
        {
            var table = getTranslations();
            // A "context|key" entry wins over a plain "key". With a null context the first lookup
            // is "|key". A null or unmatched key is returned unchanged.
            if (key != null && (table.TryGetValue(context + "|" + key, out var value) || table.TryGetValue(key, out value)))
                return value;
            return key;
        }

        /// <summary>
        /// Quantity is ignored, so plural lookups return exactly what GetString returns.
        /// </summary>
        public string GetPluralString(string key, int quantity, string context = null) => GetString(key, context);

        // items of the "translations" array of the current language: "key|translation" or "context|key|translation"
        private IDictionary<string, string> getTranslations()
        {
            var code = App.Current.CurrentLanguageCode;
            if (translations == null || languageCode != code)
            {
                languageCode = code;
                translations = new Dictionary<string, string>();
                // Resources are read through a configuration context for the language code, so the
                // array comes from that locale's resources rather than the device's.
                foreach (var item in context.CreateConfigurationContext(new Android.Content.Res.Configuration { Locale = new Java.Util.Locale(code) }).Resources.GetStringArray(Resource.Array.translations))
                {
                    // The last '|' splits key from text, so "ctx|key|text" is stored under
                    // "ctx|key". Items with no '|', or with '|' only at position 0, are skipped,
                    // and a later duplicate key overwrites an earlier one.
                    var separator = item.LastIndexOf('|');
                    if (separator > 0)
                        translations[item.Substring(0, separator)] = item.Substring(separator + 1);
                }
            }
            return translations;
        }
    }
}
