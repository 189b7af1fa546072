/*
 * Adds nothing to the OTP registration result; the CalveVia subclass adds a client id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi {
    public class ClientRecoverLoginDataOTPResult : ClientRegisterOTPResult {
    }
}
