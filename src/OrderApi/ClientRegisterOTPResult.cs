
/*
 * Adds no members of its own. It is the phone-number result that the recover OTP result reuses.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientRegisterOTPResult : ClientRegisterResult
    {
    }
}
