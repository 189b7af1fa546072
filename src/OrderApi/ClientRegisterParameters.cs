/*
 * Adds no members of its own. It carries only the phone number inherited from IClientParameters.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientRegisterParameters : IClientParameters
    {
    }
}
