using CalveVia.Client.Services;

namespace CalveVia.Client.OrderApi
{
    public class ClientRegisterOTPResult : ClientRegisterResult
    {
    }
}
