/*
 * Extends the phone, OTP and password parameters with a Name value.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientRegisterOTPParameters : IClientOTPPasswordParameters
    {
        public string Name { get; set; }
    }
}
