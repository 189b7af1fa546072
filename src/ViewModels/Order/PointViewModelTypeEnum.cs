/*
 * Lists the contexts a point view model can appear in, from search to the order creation form.
 */
namespace CalveVia.Client.ViewModels.Order
{
    public enum PointViewModelTypeEnum
    {
        Search,
        PopularPlaces,
        Order,
        OrderList,
        OrderSingleLine,
        OrderDetail,
        ItemForStatusView,
        ItemForCreateForm
    }
}
