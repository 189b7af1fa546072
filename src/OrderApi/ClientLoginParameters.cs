/*
 * Adds no members of its own. It carries the phone number and password it inherits.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientLoginParameters : IClientPasswordParameters
    {
    }
}
