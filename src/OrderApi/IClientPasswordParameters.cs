/*
 * An abstract class. It adds a Password to the phone number, with no OTP.
 */
namespace CalveVia.Client.OrderApi
{
    public abstract class IClientPasswordParameters : IClientParameters
    {
        public string Password { get; set; }
    }
}
