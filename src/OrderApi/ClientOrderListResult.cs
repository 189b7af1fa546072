/*
 * An asynchronous result that holds a sequence of order list items.
 */
using Object = Java.Lang.Object;
using System;

namespace CalveVia.Client.OrderApi
{
    public class ClientOrderListResult : AsyncResult
    {
        public System.Collections.Generic.IEnumerable<ClientOrderListResultItem> OrderList { get; set; }
    }
}
