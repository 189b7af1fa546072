/*
 * Holds an order status snapshot that extends the create result with the closing status, car and
 * driver data, stage timestamps and the latest driver location. The timestamps drive computed
 * flags, which are not serialized under opt-in.
 */
using CalveVia.Client.Models.Order;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CalveVia.Client.OrderApi
{
    [JsonObject(MemberSerialization.OptIn)]
    public class OrderStatusResult : OrderCreateResult
    {
        [JsonProperty]
        public OrderStatus? ClosedStatus { get; set; }

        [JsonProperty]
        public string CarData { get; set; }

        [JsonProperty]
        public IEnumerable<string> DriverPhoneNumbers { get; set; }

        [JsonProperty]
        public DateTime? ServeDateTime { get; set; }

        [JsonProperty]
        public DateTime? ClosedDateTime { get; set; }

        [JsonProperty]
        public DateTime? TakeOutPassengersDateTime { get; set; }

        [JsonProperty]
        public DateTime? WithPassengersDateTime { get; set; }

        [JsonProperty]
        public DateTime? ArrivedDateTime { get; set; }

        [JsonProperty]
        public DriverLocation DriverLatestLocation { get; set; }

        /// <summary>
        /// A set ServeDateTime marks the order as running, whatever its other fields hold.
        /// </summary>
        public bool IsRun => ServeDateTime != null;

        public bool IsClosed => ClosedDateTime != null;

        /// <summary>
        /// True only when ClosedDateTime is set and ClosedStatus is Done or DoneRehandling. A Done
        /// status without a close time yields false, because the null status matches neither value.
        /// </summary>
        public bool IsClosedDone
        {
            get
            {
                var status = IsClosed ? ClosedStatus : null;
                return status == OrderStatus.Done || status == OrderStatus.DoneRehandling;
            }
        }
    }
}
