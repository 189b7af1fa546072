/*
 * An abstract class. It adds a Password to the phone number and OTP it inherits.
 */
namespace CalveVia.Client.OrderApi
{
    public abstract class IClientOTPPasswordParameters : IClientOTPParameters
    {
        public string Password { get; set; }
    }
}
