/*
 * Extends AsyncResult with a phone number and is the base of the login, registration, change and
 * recovery results.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientRegisterResult : AsyncResult
    {
        public string PhoneNumber { get; set; }
    }
}
