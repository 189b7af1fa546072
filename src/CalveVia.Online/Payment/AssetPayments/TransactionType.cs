using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalveVia.Online.Payment.AssetPayments
{
    /// <summary>
    /// Тип платезной транзакции 
    /// </summary>
    public enum TransactionType
    {
        /// <summary>
        /// Транзакция продажи (т.е. списания с карты пользователя)
        /// </summary>
        Sale,

        /// <summary>
        /// Транзакция токенизации карты пользователя
        /// </summary>
        Token,

        /// <summary>
        /// Транзакция отмены авторизации
        /// </summary>
        Void,

        /// <summary>
        /// Транзакция возвратного платежа
        /// </summary>
        Refund,

        /// <summary>
        /// Транзакция холдирования баланса карты пользователя
        /// </summary>
        Authorization,

        /// <summary>
        /// Транзакция списания с холдированного баланса
        /// </summary>
        Capture,

        /// <summary>
        /// Транзакция запроса статуса транзакции
        /// </summary>
        State,

        /// <summary>
        /// Транзакция запроса статуса инвойса
        /// </summary>
        Invoice,

        /// <summary>
        /// Транзакция отчета по транзакциям
        /// </summary>
        Report,

        /// <summary>
        /// Транзакция рекуррентного платежа
        /// </summary>
        Reccurent,

        /// <summary>
        /// Транзакция списания с договора между карточными счетами
        /// </summary>
        P2P,
    }
}
