/*
 * Named integer request codes for views; PaymentMethod has the value 1.
 */
namespace CalveVia.Client.Views
{
    public enum ViewsRequestCodeEnum
    {
        PaymentMethod = 1
    }
}
