
/*
 * An asynchronous result that holds a sequence of points.
 */
namespace CalveVia.Client.OrderApi
{
    public class ClientPlaceListResult : AsyncResult
    {
        public System.Collections.Generic.IEnumerable<Models.Order.Point> PlaceList { get; set; }
    }
}
