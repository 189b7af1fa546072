/*
 * Base of the login, register, recover and change results; it adds a phone number to AsyncResult.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    public class ClientRegisterResult : AsyncResult {
        public string PhoneNumber { get; set; }
    }
}
