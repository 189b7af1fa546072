/*
 * Describes a created order, adding the order id and the optional car search timeout and delay to
 * the cost and currency.
 */
using Newtonsoft.Json;
using System;

namespace CalveVia.Client.OrderApi
{
    [JsonObject(MemberSerialization.OptIn)]
    public class OrderCreateResult : OrderResult
    {
        [JsonProperty]
        public string Id { get; set; }

        [JsonProperty]
        public TimeSpan? FindCarTimeout { get; set; }

        [JsonProperty]
        public TimeSpan? FindCarDelay { get; set; }
    }
}
