/*
 * Order status snapshot that adds the closing status, car data, driver phone numbers, several
 * timestamps and the driver's latest location to a created order, plus derived flags for running,
 * closed and closed-as-done. It implements Android's IParcelable by writing itself as one JSON
 * string into the Parcel and reading that string back. Any member that Json.NET does not serialize
 * is therefore lost across a parcel.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    [JsonObject(MemberSerialization.OptIn)]
    public class OrderStatusResult : OrderCreateResult, IParcelable {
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
        /// The order counts as running as soon as ServeDateTime has a value.
        /// </summary>
        public bool IsRun => ServeDateTime != null;

        public bool IsClosed => ClosedDateTime != null;

        /// <summary>
        /// True only when ClosedDateTime is set and the status is Done or DoneRehandling. A null
        /// ClosedStatus maps to Unknown, so a closed order without a status gives false.
        /// </summary>
        public bool IsClosedDone => IsClosed
            && (ClosedStatus.GetValueOrDefault(OrderStatus.Unknown) is OrderStatus status)
            && (status == OrderStatus.Done
                || status == OrderStatus.DoneRehandling);

        public OrderStatusResult() {}

        /// <summary>
        /// Fills this instance from the JSON string in the parcel; a null parcel leaves every
        /// member at its default.
        /// </summary>
        public OrderStatusResult(Parcel p)
            : base() {
            if (p != null) {
                JsonConvert.PopulateObject(p.ReadString(), this);
            }
        }

        /// <summary>
        /// Android looks up a static CREATOR field on Parcelable types; ExportField publishes this
        /// method's result under that name.
        /// </summary>
        [Java.Interop.ExportField("CREATOR")]
        public static OrderStatusResultCreator InitializeCreator() => new OrderStatusResultCreator();

        public class OrderStatusResultCreator : Java.Lang.Object, IParcelableCreator {
            public Java.Lang.Object CreateFromParcel(Parcel source) {
                // Reads the same single JSON string that WriteToParcel writes.
                return JsonConvert.DeserializeObject<OrderStatusResult>(source.ReadString());
            }

            public Java.Lang.Object[] NewArray(int size) {
                return new OrderStatusResult[size];
            }
        }

        public int DescribeContents() => 0;

        /// <summary>
        /// Writes the whole object as one JSON string, so the constructor and the creator must read
        /// exactly one string back.
        /// </summary>
        public void WriteToParcel(Parcel dest, [GeneratedEnum] ParcelableWriteFlags flags) {
            dest.WriteString(JsonConvert.SerializeObject(this));
        }
    }
}
