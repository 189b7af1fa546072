/*
 * Plain property bags for AssetPayments calls with no logic; requests share an IP address from
 * BaseRequest, responses report external errors, an optional code and a message, and nullable
 * fields let unset values stay null.
 */
namespace CalveVia.Client.Payment.AssetPayments {
	#region Base

	public class BaseRequest {
		public string IpAddress { get; set; }
	}

	public class BaseResponse {
		public bool IsExternalError { get; set; }
		public int? ErrorCode { get; set; }
		public string ResponseMessage { get; set; }
	}
	#endregion

	public class PaymentActionRequest : BaseRequest {
		public decimal? Amount { get; set; }
		public decimal? AltAmount { get; set; }
		public string Currency { get; set; }
		public string AltCurrency { get; set; }
		public string AssetPaymentsKey { get; set; }
		public int? TransactionId { get; set; }
		public string Signature { get; set; }
		public bool? SendCallback { get; set; }
	}



}
