/*
 * Order result extended with the created order's Id and two optional TimeSpan values for car
 * search. OptIn serialization writes only the members marked JsonProperty.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    [JsonObject(MemberSerialization.OptIn)]
    public class OrderCreateResult : OrderResult {
        [JsonProperty]
        public string Id { get; set; }

        [JsonProperty]
        public TimeSpan? FindCarTimeout { get; set; }

        [JsonProperty]
        public TimeSpan? FindCarDelay { get; set; }
    }
}
