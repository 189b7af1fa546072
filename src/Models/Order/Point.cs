/*
 * A route point of an order. It holds a place, an optional building place under it, a section and
 * an optional explicit location, and equality is defined by its integer Id. When a building place
 * is set, it is the details place, and the street place is passed to it as parent for text,
 * location, details and serialization. The text is built from street-level and house-level parts,
 * depending on whether the point is shown under a parent.
 */
using System.Threading;
using System.Threading.Tasks;
using CalveVia.Client.Common;
using CalveVia.Client.Geo;
using Newtonsoft.Json;

namespace CalveVia.Client.Models.Order
{
	[JsonObject(MemberSerialization.OptIn)]
	public class Point
	{
		/// <summary>
		/// A shared counter that gives each point created without a source the next Id, starting at
		/// 0.
		/// </summary>
		static int idSequence = 0;

		/// <summary>
		/// Goes through the copy constructor with null, so the point takes a new Id.
		/// </summary>
		public Point() : this((Point)null) {}
		public Point(int id)
		{
			Id = id;
		}
		/// <summary>
		/// A copy keeps the source's Id, so it equals the source.
		/// </summary>
		public Point(Point source)
		{
			if(source == null)
				Id = idSequence++;
			else
				Set(source);
		}
		public void Set(Point source)
		{
			if(source == null)
				return;

			Id = source.Id;
			Place = source.Place;
			BuildingPlace = source.BuildingPlace;
			Section = source.Section;
			LocationPrivate = source.LocationPrivate;
		}
		[JsonProperty]
		int Id { get; set; }

		[JsonProperty, JsonConverter(typeof(PlaceJsonConverter))]
		public Place Place { get; set; }

		[JsonProperty, JsonConverter(typeof(PlaceJsonConverter))]
		public Place BuildingPlace { get; set; }

		public Place DetailsPlace => BuildingPlace ?? Place;

		/// <summary>
		/// A building place makes a point with a street place count as both street and building,
		/// whatever the street place's own flags say.
		/// </summary>
		public bool IsStreet => Place != null && (Place.IsStreet || BuildingPlace != null);
		public bool IsBuilding => Place != null && (BuildingPlace != null || Place.IsBuilding);

		[JsonProperty]
		public string Section { get; set; }

		/// <summary>
		/// Equality and the hash code depend only on Id; places and location are ignored. Objects
		/// that are not points fall back to reference equality.
		/// </summary>
		public override bool Equals(object other)
		{
			if(!(other is Point op))
				return base.Equals(other);
			return Id == op.Id;
		}
		public override int GetHashCode()
		{
			return Id;
		}

		public bool IsValid => Place != null;

		public bool IsDetailsPlaceValid => DetailsPlace?.IsValid == true;

		public ILocationPosition Location
		{
			get
			{
				// An explicit location wins over the details place's location; the result is null
				// when neither exists.
				if(LocationPrivate != null)
					return LocationPrivate;
				var p = DetailsPlace;
				if(p?.Location != null)
					return p.Location;
				return null;
			}
			// Stored as a Common.Location. Any other ILocationPosition is converted into a new
			// one, and null clears it.
			set => LocationPrivate = value == null ? null : value as Common.Location ?? new Common.Location(value);
		}
		[JsonProperty(PropertyName = "Location")]
		public Common.Location LocationPrivate { get; set; }

		private string GetPrimaryText(bool? isExplicit = null)
			=> DetailsPlace?.GetPrimaryText(isExplicit, BuildingPlace == null ? null : Place);
		private string GetSecondaryText(bool? isExplicit = null)
			=> DetailsPlace?.GetSecondaryText(isExplicit, BuildingPlace == null ? null : Place);

		public string GetText(bool isPrimary, bool isAddress, bool hasParent)
		{
			if(!IsValid)
				return null;
			// Here false asks the place for its street part and true for its house part. Primary
			// text without a parent gives street and house. Primary text with a parent gives the
			// house only for a building. Secondary text without a parent gives only the place's
			// secondary text. Secondary text with a parent puts the street (and the house part
			// when the point is not a building) before it. isAddress asks for the full secondary
			// text instead of the explicit one.
			return Geo.Utilities.AddressJoin
			(
				(!hasParent == isPrimary) ? GetPrimaryText((bool?)false) : null,
				((IsBuilding || !hasParent) == isPrimary) ? GetPrimaryText((bool?)true) : null,
				!isPrimary ? GetSecondaryText(isAddress ? null : (bool?)true) : null
			);
		}
		public string GetPrimaryText(bool hasParent = false)
			=> GetText(true, false, hasParent);
		public string GetSecondaryText(bool hasParent = false)
			=> GetText(false, false, hasParent);
		public string GetAddress(bool hasParent)
			=> GetText(false, true, hasParent);

		public Task<AsyncResult> GetLocationAsync(CancellationToken? token = null)
			=> DetailsPlace?.GetLocationAsync(BuildingPlace == null ? null : Place, token);

		public bool HasDetails => DetailsPlace?.HasDetails == true;

		public Task<AsyncResult> GetDetailsAsync(CancellationToken? token = null)
			=> DetailsPlace?.GetDetailsAsync(BuildingPlace == null ? null : Place, token);

		public bool Serialize(ref object serializeObject, bool isCreate)
		{
			var p = DetailsPlace;
			if(p == null)
				return false;
			var l = Location;
			// The coordinates are still written when the place cannot serialize itself, as long as
			// a location exists.
			if(p.Serialize(ref serializeObject, isCreate, BuildingPlace == null ? null : Place) || l != null)
			{
				if(l != null)
				{
					var json = serializeObject as Newtonsoft.Json.Linq.JObject;
					// If serializeObject already holds something that is not a JObject,
					// coordinates cannot be added, so the whole call returns false.
					if(json == null && serializeObject != null)
						return false;
					Json.Utilities.FillObject(ref json, "longitude", l.Longitude);
					Json.Utilities.FillObject(ref json, "latitude", l.Latitude);
					serializeObject = json;
				}
				return true;
			}
			return false;
		}
	}
}
