/*
 * Creates T on the first read of Instance that finds the field null, then keeps returning that
 * stored object.
 */
namespace CalveVia.Client
{
    public class SingletonContainer<T> where T : new()
    {
        private static T instance;

        public static T Instance => instance == null ? (instance = new T()) : instance;
    }
}
