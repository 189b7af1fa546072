/*
 * Result of a place-list request: an async result plus an enumerable of order points.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    public class ClientPlaceListResult : AsyncResult {
        public IEnumerable<OrderPoint> PlaceList { get; set; }
    }
}
