/*
 * Async result that adds a nullable cost and a currency string. OptIn serialization means only
 * members marked JsonProperty are written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    [JsonObject(MemberSerialization.OptIn)]
    public class OrderResult : AsyncResult {
        [JsonProperty]
        public double? Cost { get; set; }

        [JsonProperty]
        public string Currency { get; set; }
    }
}
