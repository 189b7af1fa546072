using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalveVia.Online.Payment.AssetPayments
{
    /// <summary>
    /// Тип комиссии сборов модуля
    /// </summary>
    public enum AssetTaxType
    {
        /// <summary>
        /// Процент от транзакции
        /// </summary>
        Percent,

        /// <summary>
        /// Фиксированная сумма в валюте данного магазина
        /// </summary>
        Amount,
    }
}
