/*
 * A house exposes only its name, which FilterHouseList splits into digit and letter parts.
 */
namespace CalveVia.Online.Geo
{
    public interface IHouse
    {
        string Name { get; set; }
    }
}
