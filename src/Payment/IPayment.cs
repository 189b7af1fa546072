/*
 * Defines the contract a payment provider fulfils: parse its settings from JSON and add a card
 * asynchronously, returning the added method in an AddCardResult.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalveVia.Client.Models.Payment;

namespace CalveVia.Client.Payment {

	[JsonObject(MemberSerialization.OptIn)]
	public class AddCardResult : AsyncResult {
		[JsonProperty]
		public Method Card { get; set; }
	}


	public abstract class IPayment {

		public abstract Task<AddCardResult> AddCard(CancellationToken? token);

		public abstract bool ParseSettings(JToken jToken);

	}
}
