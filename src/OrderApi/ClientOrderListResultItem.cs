/*
 * Each item is a full Order that also carries its status result.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientOrderListResultItem : global::CalveVia.Client.Models.Order.Order
    {
        public OrderStatusResult StatusResult { get; set; }
    }
}
