/*
 * Extends the register OTP result with an optional client id.
 */
namespace CalveVia.Client.OrderApi.CalveVia
{
    public class ClientRegisterOTPResultImplementation : ClientRegisterOTPResult
    {
        public int? ClientId { get; set; }
    }
}
