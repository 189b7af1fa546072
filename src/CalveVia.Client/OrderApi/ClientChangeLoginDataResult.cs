using CalveVia.Client.Services;

namespace CalveVia.Client.OrderApi
{
    public class ClientChangeLoginDataResult : ClientRegisterResult
    {
    }
}
