using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalveVia.Online.Payment.AssetPayments
{
    /// <summary>
    /// Values follow declaration order: Pending is 0 and the default, and Chargeback is 7. Approved
    /// (1) and Authorized (4) share the same description but remain different values and never
    /// compare equal.
    /// </summary>
    public enum TransactionState
    {
        /// <summary>
        /// Платеж создан, но не оплачен
        /// </summary>
        Pending,

        /// <summary>
        /// Платеж создан, и средства зарезервированы. Средства будут списаны с платежного счета покупателя, когда будет выполнен захват (capture) транзакции
        /// </summary>
        Approved,

        /// <summary>
        /// Транзакция отклонена
        /// </summary>
        Declined,

        /// <summary>
        /// Транзакция в процессе обработки
        /// </summary>
        Processing,

        /// <summary>
        /// Платеж создан, и средства зарезервированы. Средства будут списаны с платежного счета покупателя, когда будет выполнен захват (capture) транзакции
        /// </summary>
        Authorized,

        /// <summary>
        /// Транзакция была возвратной (refund)
        /// </summary>
        Refunded,

        /// <summary>
        /// Транзакция была отменена (void)
        /// </summary>
        Voided,

        /// <summary>
        /// Транзакция была отклонена банком, возвращен заказчику
        /// </summary>
        Chargeback,
    }
}
