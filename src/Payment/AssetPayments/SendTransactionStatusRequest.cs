/*
 * Defines the transaction status request, which splits its data into payment, order, card,
 * customer and address groups. Because it derives from BaseRequest, it can be passed to the
 * httpRequest overload that POSTs a JSON body with nulls omitted. Each group and value may be
 * null.
 */
using System;

namespace CalveVia.Client.Payment.AssetPayments
{
    /// <summary>
    /// The outcome of one operation: its type, identifiers, signature, status and error details.
    /// </summary>
    public class StatusPayment
    {
        public string OperationType { get; set; }
        public TransactionType? OperationTypeCode { get; set; }
        public int? TransactionId { get; set; }
        public int? PaymentSystemId { get; set; }
        public DateTime? TransactionDate { get; set; }
        public string TerminalId { get; set; }
        public string BankOrderId { get; set; }
        public string Eci { get; set; }
        public string Rrn { get; set; }
        public string Signature { get; set; }
        /// <summary>
        /// The status comes both as text and as the StatusCode enum value.
        /// </summary>
        public string Status { get; set; }
        public TransactionState? StatusCode { get; set; }
        public int? ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public bool? IsRedirect3DS { get; set; }
    }
    /// <summary>
    /// Order identity, custom info, amounts with their currencies, the fee and the credited amount.
    /// </summary>
    public class StatusOrder
    {
        public string OrderId { get; set; }
        public string CustomInfo { get; set; }
        public decimal? Amount { get; set; }
        public string Currency { get; set; }
        public decimal? AltAmount { get; set; }
        public string AltCurrency { get; set; }
        public decimal? Fee { get; set; }
        public decimal? CreditAmount { get; set; }
    }
    /// <summary>
    /// Card holder, BIN, brand, type, level, bank, country, token and masked number.
    /// </summary>
    public class StatusCard
    {
        public string NameOnCard { get; set; }
        public string CardBin { get; set; }
        public string CardBrand { get; set; }
        public string CardType { get; set; }
        public string CardLevel { get; set; }
        public string CardBank { get; set; }
        public string CardCountry { get; set; }
        public string PaymentToken { get; set; }
        public string CardMask { get; set; }
    }
    public class StatusCustomer
    {
        public string CustomerId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }
    public class StatusAddress
    {
        public string Address { get; set; }
        public string City { get; set; }
        public string Zone { get; set; }
        public string Country { get; set; }
        public string Zip { get; set; }
    }
    /// <summary>
    /// Each of the five groups is a separate nested object.
    /// </summary>
    public class SendTransactionStatusRequest : BaseRequest
    {
        public StatusPayment Payment { get; set; }
        public StatusOrder Order { get; set; }
        public StatusCard Card { get; set; }
        public StatusCustomer Customer { get; set; }
        public StatusAddress Address { get; set; }
    }
}
