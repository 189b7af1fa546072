/*
 * Looks up translated strings by key, optionally by context or plural quantity.
 */
namespace CalveVia.Client.Translate
{
    public interface IEngine
    {
        string GetString(string key, string context = null);

        string GetPluralString(string key, int quantity, string context = null);
    }
}
