/*
 * Abstract parameters that hold phone number, OTP and password together, through two levels of
 * inheritance.
 */
namespace CalveVia.Online.OrderApi {
    public abstract class IClientOTPPasswordParameters : IClientOTPParameters {
        public string Password { get; set; }
    }
}
