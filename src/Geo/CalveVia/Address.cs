using System;
using Android.Content.Res;
using Android.Locations;
using Java.Util;
using CalveVia.Client.Json;
using Newtonsoft.Json;

namespace CalveVia.Client.Geo.CalveVia
{
	/// <summary>
	/// Address wrapper class
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class Address : AddressSerializable
	{
		public Address()
			: this((Locale)null)
		{
		}

		/// <summary>
		/// Used by JSON deserialization as well; a null locale falls back to Locale.Default, so the
		/// base never receives null.
		/// </summary>
		[JsonConstructor]
		public Address(Locale locale)
			: base(locale == null ? Locale.Default : locale)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Address"/> class
		/// </summary>
		/// <param name="source">Source (<see langword="null" /> is allowed as the value).</param>
		public Address(Address source)
			: base(source)
		{
			// With a null source this still runs and resets every id field to null.
			Set(source);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Address"/> class
		/// </summary>
		/// <param name="source">Source (<see langword="null" /> is allowed as the value).</param>
		public Address(Android.Locations.Address source)
			: this(source == null ? Locale.Default : source.Locale)
		{
			// A null source leaves only the default locale and no copied fields.
			if (source != null)
				Set(source);
		}

		/// <summary>
		/// Set current instance
		/// </summary>
		/// <param name="source">Source (<see langword="null" /> is allowed as the value).</param>
		public void Set(Address source)
		{
			// Copies the shared address fields through the interface overload, then the ids this
			// subclass adds.
			Set((IAddress)source);

			// A null source clears the ids rather than keeping the previous values.
			Id = source?.Id;
			SettlementId = source?.SettlementId;
			SettlementExternalId = source?.SettlementExternalId;
			StreetId = source?.StreetId;
			StreetExternalId = source?.StreetExternalId;
			BuildingId = source?.BuildingId;
			BuildingExternalId = source?.BuildingExternalId;
		}

		/// <summary>
		/// Gets or sets id (<see langword="null" /> is allowed as the value).
		/// </summary>
		[JsonProperty]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets settlement id (<see langword="null" /> is allowed as the value).
		/// </summary>
		[JsonProperty]
		public int? SettlementId { get; set; }

		/// <summary>
		/// Gets or sets settlement external id (<see langword="null" /> is allowed as the value).
		/// </summary>
		[JsonProperty]
		public string SettlementExternalId { get; set; }

		/// <summary>
		/// Gets or sets street id (<see langword="null" /> is allowed as the value).
		/// </summary>
		[JsonProperty]
		public int? StreetId { get; set; }

		/// <summary>
		/// Gets or sets street external id (<see langword="null" /> is allowed as the value).
		/// </summary>
		[JsonProperty]
		public string StreetExternalId { get; set; }

		/// <summary>
		/// Gets or sets building id (<see langword="null" /> is allowed as the value).
		/// </summary>
		[JsonProperty]
		public int? BuildingId { get; set; }

		/// <summary>
		/// Gets or sets building external id (<see langword="null" /> is allowed as the value).
		/// </summary>
		[JsonProperty]
		public string BuildingExternalId { get; set; }
	}

	/// <summary>
	/// Address helper class
	/// </summary>
	public class AddressHelper : IAddressHelper<Address>
	{
		public const string TypeStringName = "CalveVia.Address";

		/// <summary>
		/// Main constructor
		/// </summary>
		public AddressHelper()
			: this((Address)null)
		{
		}

		/// <summary>
		/// Main constructor
		/// </summary>
		/// <param name="place">The address that is held.</param>
		public AddressHelper(Address place)
			: base(place)
		{
		}

		public AddressHelper(Android.Locations.Address place)
			: this(place == null ? null : new Address(place))
		{
		}

		public Address Address
		{
			get { return Object; }
		}

		protected override string TypeString
		{
			get { return TypeStringName; }
			// Assignments are ignored, so this helper always reports TypeStringName.
			set { }
		}

		public override bool Serialize(ref object serializeObject, bool isCreate, Place parentPlace, out bool result)
		{
			bool isModified = base.Serialize(ref serializeObject, isCreate, parentPlace, out result);

			// The id is written only when creating and only if the address has a non-empty id.
			if (place != null && !string.IsNullOrEmpty(place.Id) && isCreate)
			{
				var jObj = serializeObject as Newtonsoft.Json.Linq.JObject;
				bool isCreateJObj = jObj == null;

				// Writes into an existing JObject, or starts a new one when nothing was serialized
				// yet.
				if (!isCreateJObj || serializeObject == null)
				{
					Json.Utilities.FillObject(ref jObj, "id", place.Id);

					result = isModified = true;
				}

				// jObj is passed by ref above, so the object it holds now is stored back here.
				if (isCreateJObj)
					serializeObject = jObj;
			}

			return isModified;
		}
	}

	/// <summary>
	/// Singleton engine that gets address suggestions from the order API.
	/// </summary>
	public class Engine : SingletonContainer<Engine>, IEngine
	{
		private Client.OrderApi.CalveVia.OrderApiImplementation OrderApiInstance
		{
			// Null when there is no current app or configuration, or the order API is another
			// implementation.
			get { return App.Current?.Configuration?.OrderApi as Client.OrderApi.CalveVia.OrderApiImplementation; }
		}

		public System.Threading.Tasks.Task<EngineSuggestionListAsyncResult> GetAutocompleteSuggestionListAsync(string text, Client.Models.Order.Point parentPoint, Client.Common.ILocationPosition orderLocation, System.Threading.CancellationToken? token)
		{
			// Returns a null task, not a failed one, when the order API is unavailable.
			return OrderApiInstance?.GetAutocompleteSuggestionListAsync(text, parentPoint, orderLocation, token);
		}

		public System.Threading.Tasks.Task<EngineSuggestionListAsyncResult> GetSuggestionListFromPositionAsync(Client.Common.ILocationPosition position, System.Threading.CancellationToken? token)
		{
			return OrderApiInstance?.GetSuggestionListFromPositionAsync(position, token);
		}
	}
}
