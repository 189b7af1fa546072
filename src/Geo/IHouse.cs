/*
 * Declares a minimal contract exposing one settable Name string.
 */
namespace CalveVia.Client.Geo
{
    public interface IHouse
    {
        string Name { get; set; }
    }
}
