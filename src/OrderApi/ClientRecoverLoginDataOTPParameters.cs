/*
 * Adds no members of its own. It carries the phone number, OTP and password it inherits.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientRecoverLoginDataOTPParameters : IClientOTPPasswordParameters
    {
    }
}
