/*
 * Extends the shared login parameters with a client id and a DoUsePassword flag that defaults to
 * true.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi.CalveVia {
    public class ClientLoginParameters : OrderApi.ClientLoginParameters {
        public int ClientId { get; set; }

        public bool DoUsePassword { get; set; } = true;
    }
}
