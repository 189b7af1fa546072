/*
 * Declares a geographic position with settable latitude and longitude and a read-only validity
 * flag.
 */
namespace CalveVia.Client.Common
{
    public interface ILocationPosition
    {
        double Latitude { get; set; }

        double Longitude { get; set; }

        bool IsValid { get; }
    }
}
