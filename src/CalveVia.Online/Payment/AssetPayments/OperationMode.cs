/*
 * Lists four payment operation modes, numbered 0 to 3 implicitly in the order they are declared.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalveVia.Online.Payment.AssetPayments
{
    public enum OperationMode
    {
        Host,

        Iframe,

        Redirect,

        Direct,
    }
}
