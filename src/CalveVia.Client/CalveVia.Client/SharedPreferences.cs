using Android.Content;

namespace CalveVia.Client
{
    public class Preferences : IPreferences
    {
        private readonly ISharedPreferences sharedPreferences;

        public Preferences(Context context)
        {
            sharedPreferences = context.GetSharedPreferences("Settings", FileCreationMode.Private);
        }

        protected override bool PlatformContains(string key) => sharedPreferences.Contains(key);

        protected override T PlatformGet<T>(string key, T defaultValue = default(T))
        {
            object value;
            if (typeof(T) == typeof(int))
                value = sharedPreferences.GetInt(key, (int)(object)defaultValue);
            else if (typeof(T) == typeof(bool))
                value = sharedPreferences.GetBoolean(key, (bool)(object)defaultValue);
            else
                value = sharedPreferences.GetString(key, (string)(object)defaultValue);
            return (T)value;
        }

        protected override bool PlatformSet<T>(string key, T value)
        {
            var editor = sharedPreferences.Edit();
            if (value is int intValue)
                editor.PutInt(key, intValue);
            else if (value is bool boolValue)
                editor.PutBoolean(key, boolValue);
            else
                editor.PutString(key, value?.ToString());
            return editor.Commit();
        }

        protected override bool PlatformRemove(string key) => sharedPreferences.Edit().Remove(key).Commit();
    }
}
