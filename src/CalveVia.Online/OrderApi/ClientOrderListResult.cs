/*
 * Result of an order-list request: an async result plus an enumerable of order entries, each
 * paired with a status.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    public class ClientOrderListResult : AsyncResult {
        public IEnumerable<ClientOrderListResultItem> OrderList { get; set; }
    }
}
