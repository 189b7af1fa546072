/*
 * The abstract root that holds the phone number shared by every client parameter type.
 */
namespace CalveVia.Client.OrderApi
{
    public abstract class IClientParameters
    {
        public string PhoneNumber { get; set; }
    }
}
