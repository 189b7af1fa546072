/*
 * A card payment method for AssetPayments whose card details come from a StatusCard: the masked
 * card number is read from it, Parse loads it from a JSON object or a JSON string, and Serialize
 * nests it inside the base output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using CalveVia.Client.Json;
using CalveVia.Client.Models.Payment;

namespace CalveVia.Client.Payment.AssetPayments {
	#region ORDER

	/// <summary>
	/// Card payment method of AssetPayments
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class OrderPaymentModeCard : MethodCard {
		public const string TypeStringName = "AssetPayments";


		public OrderPaymentModeCard() : base() {
		}

		public OrderPaymentModeCard(StatusCard status) {
			Status = status;
		}

		protected override string TypeString => TypeStringName;

		// Json Property leave blank, Not serializable in class
		public override string Number {
			get {
				return Status?.CardMask;
			}
			// Assignments are discarded; the number always follows Status.
			set { }
		}

		[JsonProperty]
		public StatusCard Status {
			get;
			set;
		}



		public override bool Parse(JToken jToken) {
			if (jToken == null)
				return false;

			if (jToken.Type == JTokenType.Object) {
				foreach (var jTokenValue in (JObject)jToken) {
					// Keys are lowercased, so "Status" or "STATUS" also match; a status object
					// that converts to a non-null StatusCard ends parsing with true.
					var childKey = jTokenValue.Key.ToLower();

					if (childKey.Equals("status")) {
						if (jTokenValue.Value.Type == JTokenType.Object) {
							try {
								this.Status = jTokenValue.Value.ToObject<StatusCard>();
								if (this.Status != null)
									return true;
							} catch (Exception) {
							}
						}
					}
				}



			} else if (jToken.Type == JTokenType.String) {
				try {
					var data = default(String);
					// A string token is treated as JSON text and parsed again as an object; any
					// exception yields false.
					if (Json.Utilities.ParseString(jToken, ref data))
						return Parse(JObject.Parse(data));
				} catch (Exception) {
				}
			}
			return false;
		}

		public override bool Serialize(ref JObject serializeObject) {

			if (!base.Serialize(ref serializeObject) || serializeObject == null)
				return false;

			var statusCard = this.Status;
			if (statusCard != null) {
				var jObjectCard = JObject.FromObject(statusCard);
				if (jObjectCard != null) {
					var jObjectData = default(JObject);
					// The output shape is data.status holding the card object; without a Status
					// the base output is still accepted as true.
					Json.Utilities.FillObject(ref jObjectData, "status", jObjectCard);
					Json.Utilities.FillObject(ref serializeObject, "data", jObjectData);
				}
			}

			return true;

		}

        #endregion
    }
}
