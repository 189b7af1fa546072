/*
 * Extends the shared login result type with an optional client id.
 */
namespace CalveVia.Client.OrderApi.CalveVia
{
    public class ClientLoginResultImplementation : ClientLoginResult
    {
        public int? ClientId { get; set; }
    }
}
