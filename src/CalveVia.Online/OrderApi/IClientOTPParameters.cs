/*
 * Abstract parameters that add an OTP string to the phone number held by the client parameter
 * base.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    public abstract class IClientOTPParameters : IClientParameters {
        public string OTP { get; set; }
    }
}
