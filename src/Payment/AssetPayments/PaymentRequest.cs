/*
 * Defines the payment request sent to AssetPayments, its product line items and the response.
 * Every value is nullable, so a member that was never set is distinguishable from zero, false or
 * an empty string.
 */
using System;
using System.Collections.Generic;

namespace CalveVia.Client.Payment.AssetPayments
{
    /// <summary>
    /// A single product line, with quantity, price and tax as optional decimals.
    /// </summary>
    public class Product
    {
        public string ProductSku { get; set; }
        public string ProductName { get; set; }
        public string ImageUrl { get; set; }
        public decimal? ProductItemsNum { get; set; }
        public decimal? ProductPrice { get; set; }
        public decimal? Tax { get; set; }
        public AssetTaxType? TaxType { get; set; }
    }
    /// <summary>
    /// Extends PaymentActionRequest with processing, customer, address, card, token and product
    /// details.
    /// </summary>
    public class PaymentRequest : PaymentActionRequest
    {
        public int? ProcessingId { get; set; }
        public int? TemplateId { get; set; }
        public OperationMode? OperationMode { get; set; }
        public TransactionType? TransactionType { get; set; }
        public string MerchantInternalUserId { get; set; }
        public string MerchantInternalOrderId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string Zone { get; set; }
        public int? CountryId { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string State { get; set; }
        public string ZIP { get; set; }
        public string CountryIso { get; set; }
        public bool? ConvertText { get; set; }
        public string StatusUrl { get; set; }
        public string ReturnUrl { get; set; }
        public string DynamicDescriptor { get; set; }
        public string CustomMerchantInfo { get; set; }
        public string Lang { get; set; }
        public string CardNumber { get; set; }
        public string Cvv { get; set; }
        public string ExpiredMonth { get; set; }
        public string ExpiredYear { get; set; }
        public string NameOnCard { get; set; }
        public bool? CreateToken { get; set; }
        public string CardToken { get; set; }
        public List<Product> Products { get; set; }
    }
    /// <summary>
    /// Extends BaseResponse with the payment token, its expiry, an iframe form, a 3DS redirect URL
    /// and the transaction identity.
    /// </summary>
    public class PaymentResponse : BaseResponse
    {
        public string PaymentToken { get; set; }

        public DateTime? PaymentTokenExpireDate { get; set; }
        public string HtmlIframeForm { get; set; }
        public string RedirectUrl3DS { get; set; }

        /// <summary>
        /// The transaction state arrives both as text and as the TransactionState code below.
        /// </summary>
        public string TransactionState { get; set; }

        public TransactionState? TransactionStateCode { get; set; }

        public int? TransactionId { get; set; }
    }
}
