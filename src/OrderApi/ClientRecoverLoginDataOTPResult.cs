/*
 * Adds no members of its own. It reaches the phone-number result through ClientRegisterOTPResult.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientRecoverLoginDataOTPResult : ClientRegisterOTPResult
    {
    }
}
