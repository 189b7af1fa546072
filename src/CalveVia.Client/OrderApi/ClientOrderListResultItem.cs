namespace CalveVia.Client.OrderApi
{
    public class ClientOrderListResultItem : CalveVia.Client.Models.Order.Order
    {
        public OrderStatusResult StatusResult { get; set; }
    }
}
