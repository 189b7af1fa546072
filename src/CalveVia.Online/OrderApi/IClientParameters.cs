/*
 * Abstract root of the client parameter types, holding the phone number that every derived type
 * inherits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    public abstract class IClientParameters {
        public string PhoneNumber { get; set; }
    }
}
