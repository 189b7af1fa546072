/*
 * A plain data holder for a contact's name and phone number.
 */
namespace CalveVia.Client.Models
{
    public class Contact
    {
        public string Name { get; set; }

        public string PhoneNumber { get; set; }
    }
}
