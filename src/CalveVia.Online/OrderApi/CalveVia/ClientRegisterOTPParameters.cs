/*
 * OTP registration parameters with an added DoFinishRegister flag, which is false unless set.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi.CalveVia {
    public class ClientRegisterOTPParameters : OrderApi.ClientRegisterOTPParameters {
        public bool DoFinishRegister { get; set; }
    }
}
