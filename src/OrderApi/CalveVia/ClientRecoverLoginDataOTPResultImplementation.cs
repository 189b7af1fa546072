/*
 * Extends the recover-login-data OTP result with an optional client id.
 */
namespace CalveVia.Client.OrderApi.CalveVia
{
    public class ClientRecoverLoginDataOTPResultImplementation : ClientRecoverLoginDataOTPResult
    {
        public int? ClientId { get; set; }
    }
}
