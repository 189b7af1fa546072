/*
 * OTP recovery result that carries an optional client id next to the inherited phone number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi.CalveVia {
    public class ClientRecoverLoginDataOTPResultImplementation : ClientRecoverLoginDataOTPResult {
        public int? ClientId { get; set; }
    }
}
