using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalveVia.Online
{
    /// <summary>
    /// Numbers 0–8 are explicit; giving a new member an existing number would make it an alias.
    /// </summary>
    public enum OrderParameter
    {
        Conditioner = 0,
        Baggage = 1,
        Animal = 2,
        Check = 3,
        Courier = 4,
        NonCash = 5,

        /// <summary>
        /// Почасовая перевозка
        /// </summary>
        ByHour = 6,

        /// <summary>
        /// Межгород
        /// </summary>
        ViaCity = 7,

        /// <summary>
        /// Терминал
        /// </summary>
        Terminal = 8
    }
}
