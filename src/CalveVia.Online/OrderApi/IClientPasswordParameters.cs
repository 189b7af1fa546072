/*
 * Abstract parameters with phone number and password; the login parameters derive from this class.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    public abstract class IClientPasswordParameters : IClientParameters {
        public string Password { get; set; }
    }
}
