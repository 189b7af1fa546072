/*
 * Payment response model: a payment token with its expiry, an HTML iframe form, a 3DS redirect
 * URL, the transaction state both as text and as a TransactionState code, and an optional
 * transaction id.
 */
using System;
using CalveVia.Online.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

#pragma warning disable IDE1006

namespace CalveVia.Online.Payment.AssetPayments {
    public class PaymentResponse : Payment.BaseResponse {
        public string PaymentToken { get; set; }

        public DateTime? PaymentTokenExpireDate { get; set; }

        public string HtmlIframeForm { get; set; }

        public string RedirectUrl3DS { get; set; }

        public string TransactionState { get; set; }

        public TransactionState? TransactionStateCode { get; set; }

        public int? TransactionId { get; set; }
    }
}
