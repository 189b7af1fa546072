/*
 * Login result that adds an optional client id, which stays null when not set.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalveVia.Online.Json;

namespace CalveVia.Online.OrderApi.CalveVia {
    public class ClientLoginResultImplementation : ClientLoginResult {
        public int? ClientId { get; set; }
    }
}
