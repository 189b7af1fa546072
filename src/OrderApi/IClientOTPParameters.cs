/*
 * An abstract class despite its prefix. It adds an OTP string to the phone number.
 */
namespace CalveVia.Client.OrderApi
{
    public abstract class IClientOTPParameters : IClientParameters
    {
        public string OTP { get; set; }
    }
}
