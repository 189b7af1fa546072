/*
 * Carries the outcome of a point view: the chosen point, its index in the route and flags about
 * how it was chosen, plus notes. Opt-in serialization writes only members marked with
 * JsonProperty.
 */
using CalveVia.Client.Models.Order;
using Newtonsoft.Json;

namespace CalveVia.Client.Views.Order
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PointViewResult
    {
        [JsonProperty]
        public Point Point { get; set; }
        
        [JsonProperty]
        public int PointIndex { get; set; }
        
        [JsonProperty]
        public bool IsFallthrough { get; set; }
        
        [JsonProperty]
        public bool IsViaCity { get; set; }
        
        [JsonProperty]
        public bool HasParent { get; set; }
        
        [JsonProperty]
        public bool IsSearch { get; set; }
        
        [JsonProperty]
        public string Notes { get; set; }
    }
}
