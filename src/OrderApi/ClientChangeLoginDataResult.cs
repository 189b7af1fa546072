
/*
 * Adds no members of its own. It is an asynchronous result carrying the inherited phone number.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientChangeLoginDataResult : ClientRegisterResult
    {
    }
}
