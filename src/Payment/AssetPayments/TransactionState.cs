/*
 * Both enums repeat the CalveVia.Online transaction state and type members, name for name and in
 * the same order, so their implicit numeric values agree.
 */
using System;

namespace CalveVia.Client.Payment.AssetPayments
{
	public enum TransactionState
	{
		Pending,
		Approved,
		Declined,
		Processing,
		Authorized,
		Refunded,
		Voided,
		Chargeback
	}

	public enum TransactionType
	{
		Sale,		
		Token,
		Void,
		Refund,
		Authorization,
		Capture,
		State,
		Invoice,
		Report,
		Reccurent,
		P2P
	}	
}
