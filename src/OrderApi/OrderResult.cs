/*
 * Adds order cost and currency to the common async result; under opt-in, only marked properties
 * are serialized.
 */
using Newtonsoft.Json;

namespace CalveVia.Client.OrderApi
{
    [JsonObject(MemberSerialization.OptIn)]
    public class OrderResult : AsyncResult
    {
        [JsonProperty]
        public double? Cost { get; set; }

        [JsonProperty]
        public string Currency { get; set; }
    }
}
