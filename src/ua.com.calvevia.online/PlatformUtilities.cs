/*
 * Finds an Activity or Context from any object, falling back to global sources when the object
 * yields none. GetObject returns the object if it already is the requested type, or else searches
 * the base contexts of ContextWrapper layers. Failing that, a non-null level picks the next source
 * and recurses with the level raised by one: current activity, then application context, then
 * Android's application context, then the client app, and null past level 3. The two properties
 * start this chain from null.
 */
using System.Reflection;
using Android.App;
using Android.Content;
using Plugin.CurrentActivity;

namespace ua.com.calvevia.online
{
    public static class PlatformUtilities
    {
        public static Activity Activity => GetObject<Activity>(null, 0);
        public static Context Context => GetObject<Context>(null, 0);

        public static T GetObject<T>(this object o, int? level = 0) where T: class
        {
            if(o != null)
            {
                if (o is T)
                    return o as T;
                if(o is Android.Content.ContextWrapper)
                {
                    var result = GetObject<T>((o as Android.Content.ContextWrapper).BaseContext, level);
                    if (result != null)
                        return result;
                }
            }
            // A null level stops after the object and its base contexts, with no fallback.
            if(level != null)
            {
                switch (level.Value)
                {
                    case 0:
                        try
                        {
                            return GetObject<T>(CrossCurrentActivity.Current.Activity, level + 1);
                        }
                        catch { }
                        break;
                    case 1:
                        try
                        {
                            // When T is Context or derives from it, null is passed so the chain
                            // moves on, because the Context property would restart this same
                            // search. Other types take that context's ApplicationContext.
                            return GetObject<T>(typeof(Context).IsAssignableFrom(typeof(T)) ? null : Context.ApplicationContext, level + 1);
                        }
                        catch { }
                        break;
                    case 2:
                        try
                        {
                            return GetObject<T>(Android.App.Application.Context, level + 1);
                        }
                        catch { }
                        break;
                    case 3:
                        try
                        {
                            return GetObject<T>(CalveVia.Client.App.Current as Android.App.Application , level + 1);
                        }
                        catch { }
                        break;
                }    
            }
            return null;
        }

        public static Activity GetActivity(this object o, int? level = 0)
        {
            return GetObject<Activity>(o, level);
        }

        public static Context GetContext(this object o, int? level = 0)
        {
            return GetObject<Context>(o, level);
        }
    }
}
