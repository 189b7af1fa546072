/*
 * Keeps settings in the app-private shared preferences file "Settings", writing every value as its
 * ToString text and reading it back as a string cast to T.
 */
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
            => (T)(object)sharedPreferences.GetString(key, defaultValue as string);

        /// <summary>
        /// Commit writes the edit synchronously, and its bool result reports whether the write
        /// succeeded; PlatformRemove relies on the same behaviour.
        /// </summary>
        protected override bool PlatformSet<T>(string key, T value)
            => sharedPreferences.Edit().PutString(key, value?.ToString()).Commit();

        protected override bool PlatformRemove(string key) => sharedPreferences.Edit().Remove(key).Commit();
    }
}
