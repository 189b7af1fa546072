using System.Collections.Generic;
using System.IO;
using Android.Content;
using Newtonsoft.Json;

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
            if (key != null && table != null && (table.TryGetValue(context == null ? key : context + "|" + key, out var value) || table.TryGetValue(key, out value)))
                return value;
            return key;
        }

        public string GetPluralString(string key, int quantity, string context = null) => GetString(key, context);

        private IDictionary<string, string> getTranslations()
        {
            var code = App.Current.CurrentLanguageCode;
            if (translations == null || languageCode != code)
            {
                languageCode = code;
                using (var reader = new StreamReader(ua.com.calvevia.online.ContextWrapper.Wrap(this.context).Resources.OpenRawResource(Resource.Raw.translations)))
                    translations = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
            }
            return translations;
        }
    }
}
