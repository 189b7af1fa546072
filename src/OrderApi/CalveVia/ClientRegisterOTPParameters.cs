/*
 * Adds a DoFinishRegister flag to the register OTP request parameters.
 */
namespace CalveVia.Client.OrderApi.CalveVia
{
    public class ClientRegisterOTPParameters : OrderApi.ClientRegisterOTPParameters
    {
        public bool DoFinishRegister { get; set; }
    }
}
