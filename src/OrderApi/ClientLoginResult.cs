/*
 * Extends the phone-number result with a client name that subclasses may override.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientLoginResult : ClientRegisterResult
    {
        public virtual string ClientName { get; set; }
    }
}
