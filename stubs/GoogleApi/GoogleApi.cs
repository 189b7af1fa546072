// Stand-in for the GoogleApi NuGet package (a client of the Google Maps web API), which is not served here:
// only the members the app calls (WebEngine.cs, MapViewViewModel.cs), in the package's namespaces.
// Each query is an HTTP GET of HttpEngine.BaseUrl + the real path (/maps/api/geocode/json, /maps/api/place/details/json,
// /maps/api/directions/json) with the real query parameters, answered by the local Server (stubs/Server) in the
// real JSON. HttpEngine.BaseUrl is the environment variable GOOGLEAPI_URL, else the Server's own default address.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GoogleApi.Entities;
using GoogleApi.Entities.Common;
using GoogleApi.Entities.Common.Enums;
using GoogleApi.Entities.Common.Enums.Extensions;
using GoogleApi.Entities.Maps.Common.Enums;
using GoogleApi.Entities.Maps.Directions.Request;
using GoogleApi.Entities.Maps.Directions.Response;
using GoogleApi.Entities.Maps.Geocoding;
using GoogleApi.Entities.Maps.Geocoding.Location.Request;
using GoogleApi.Entities.Places.Details.Request;
using GoogleApi.Entities.Places.Details.Request.Enums;
using GoogleApi.Entities.Places.Details.Response;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GoogleApi
{
	/// <summary>
	/// Every engine's QueryAsync builds its URL from the request's Path and Query pairs plus the
	/// key. Pairs whose value is null are dropped, and the rest are escaped and joined with
	/// "&amp;". The JSON reply is read with snake_case property names and an enum converter. That
	/// converter strips underscores and matches names case-insensitively, and any string it cannot
	/// match reads as the enum's zero value (Undefined for Status, Unknown for the component and
	/// location types). Place-details fields go out as the names of the set FieldTypes flags,
	/// joined with commas. A step's polyline is decoded again on each read of Line.
	/// </summary>
	public static class GoogleMaps
	{
		public static HttpEngine<LocationGeocodeRequest, GeocodeResponse> LocationGeocode { get; } = new();
		public static HttpEngine<Entities.Maps.Geocoding.Address.Request.AddressGeocodeRequest, GeocodeResponse> AddressGeocode { get; } = new();
		public static HttpEngine<DirectionsRequest, DirectionsResponse> Directions { get; } = new();
	}

	public static class GooglePlaces
	{
		public static HttpEngine<PlacesDetailsRequest, PlacesDetailsResponse> Details { get; } = new();
	}

	public class HttpEngine
	{
		public static string BaseUrl = Environment.GetEnvironmentVariable("GOOGLEAPI_URL") ?? "http://127.0.0.1:5080";

		protected static readonly HttpClient Client = new();

		protected static readonly JsonSerializerSettings Settings = new()
		{
			ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
			Converters = { new EnumConverter() }
		};

		// Google's enum strings ("ZERO_RESULTS", "administrative_area_level_1") to the members (ZeroResults, AdministrativeAreaLevel1)
		class EnumConverter : JsonConverter
		{
			public override bool CanConvert(Type type) => type.IsEnum;

			public override object ReadJson(JsonReader reader, Type type, object value, JsonSerializer serializer) =>
				Enum.TryParse(type, ((string)reader.Value)?.Replace("_", ""), true, out var e) ? e : Activator.CreateInstance(type);

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
		}
	}

	public class HttpEngine<TRequest, TResponse> : HttpEngine where TRequest : BaseRequest where TResponse : BaseResponse
	{
		public async Task<TResponse> QueryAsync(TRequest request, CancellationToken cancellationToken = default)
		{
			var query = request.Query().Append(("key", request.Key)).Where(p => p.Item2 != null).Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2));
			var json = await Client.GetStringAsync($"{BaseUrl.TrimEnd('/')}/maps/api/{request.Path}?{string.Join("&", query)}", cancellationToken);
			return JsonConvert.DeserializeObject<TResponse>(json, Settings);
		}
	}
}

namespace GoogleApi.Entities
{
	public abstract class BaseRequest
	{
		public string Key { get; set; }

		internal abstract string Path { get; }

		internal abstract IEnumerable<(string, string)> Query();
	}

	public abstract class BaseResponse
	{
		public Status Status { get; set; }

		public string ErrorMessage { get; set; }
	}
}

namespace GoogleApi.Entities.Common
{
	public class Location
	{
		[JsonConstructor]
		Location() { }

		public Location(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		[JsonProperty("lat")]
		public double Latitude { get; set; }

		[JsonProperty("lng")]
		public double Longitude { get; set; }

		public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Latitude},{Longitude}");
	}

	public class Geometry
	{
		public Location Location { get; set; }
	}

	public class AddressComponent
	{
		public string LongName { get; set; }

		public string ShortName { get; set; }

		public IEnumerable<AddressComponentType> Types { get; set; }
	}
}

namespace GoogleApi.Entities.Common.Enums
{
	public enum Status { Undefined, Ok, ZeroResults, OverQueryLimit, RequestDenied, InvalidRequest, UnknownError, NotFound }

	public enum Language { English, Russian, Ukrainian, Azerbaijani }

	public enum AddressComponentType
	{
		Unknown, StreetNumber, Route, Political, Sublocality, SublocalityLevel1, Locality, AdministrativeAreaLevel1, Country, PostalCode
	}

	public enum PlaceLocationType { Unknown, StreetAddress, Route, Establishment, PointOfInterest }
}

namespace GoogleApi.Entities.Common.Enums.Extensions
{
	public static class LanguageExtension
	{
		public static string ToCode(this Language language) => language switch
		{
			Language.Russian => "ru", Language.Ukrainian => "uk", Language.Azerbaijani => "az", _ => "en"
		};
	}
}

namespace GoogleApi.Entities.Maps.Geocoding
{
	public class GeocodeResponse : BaseResponse
	{
		public IEnumerable<Common.Result> Results { get; set; }
	}
}

namespace GoogleApi.Entities.Maps.Geocoding.Common
{
	public class Result
	{
		public string PlaceId { get; set; }

		public string FormattedAddress { get; set; }

		public IEnumerable<AddressComponent> AddressComponents { get; set; }

		public Geometry Geometry { get; set; }

		public IEnumerable<PlaceLocationType> Types { get; set; }
	}
}

namespace GoogleApi.Entities.Maps.Geocoding.Location.Request
{
	public class LocationGeocodeRequest : BaseRequest
	{
		public Entities.Common.Location Location { get; set; }

		public Language? Language { get; set; }

		internal override string Path => "geocode/json";

		internal override IEnumerable<(string, string)> Query() => new[] { ("latlng", Location?.ToString()), ("language", Language?.ToCode()) };
	}
}

namespace GoogleApi.Entities.Maps.Geocoding.Address.Request
{
	public class AddressGeocodeRequest : BaseRequest
	{
		public string Address { get; set; }

		public Language? Language { get; set; }

		internal override string Path => "geocode/json";

		internal override IEnumerable<(string, string)> Query() => new[] { ("address", Address), ("language", Language?.ToCode()) };
	}
}

namespace GoogleApi.Entities.Places.Details.Request.Enums
{
	[Flags]
	public enum FieldTypes { formatted_address = 1, address_component = 2, geometry = 4, name = 8, type = 16 }
}

namespace GoogleApi.Entities.Places.Details.Request
{
	public class PlacesDetailsRequest : BaseRequest
	{
		public string PlaceId { get; set; }

		public FieldTypes Fields { get; set; }

		public Language? Language { get; set; }

		internal override string Path => "place/details/json";

		internal override IEnumerable<(string, string)> Query() => new[]
		{
			("placeid", PlaceId), ("fields", string.Join(",", Enum.GetValues<FieldTypes>().Where(f => Fields.HasFlag(f)))), ("language", Language?.ToCode())
		};
	}
}

namespace GoogleApi.Entities.Places.Details.Response
{
	public class PlacesDetailsResponse : BaseResponse
	{
		public DetailsResult Result { get; set; }
	}

	public class DetailsResult : Maps.Geocoding.Common.Result
	{
		public string Name { get; set; }
	}
}

namespace GoogleApi.Entities.Maps.Common.Enums
{
	public enum TravelMode { Driving }

	public enum Units { Metric }
}

namespace GoogleApi.Entities.Maps.Directions.Request
{
	public class DirectionsRequest : BaseRequest
	{
		public Location Origin { get; set; }

		public Location Destination { get; set; }

		public bool Alternatives { get; set; }

		public bool OptimizeWaypoints { get; set; }

		public TravelMode TravelMode { get; set; }

		public Units Units { get; set; }

		internal override string Path => "directions/json";

		internal override IEnumerable<(string, string)> Query() => new[]
		{
			("origin", Origin?.ToString()), ("destination", Destination?.ToString()), ("alternatives", Alternatives ? "true" : "false"),
			("mode", TravelMode.ToString().ToLowerInvariant()), ("units", Units.ToString().ToLowerInvariant())
		};
	}
}

namespace GoogleApi.Entities.Maps.Directions.Response
{
	public class DirectionsResponse : BaseResponse
	{
		public IEnumerable<Route> Routes { get; set; }
	}

	public class Route
	{
		public IEnumerable<Leg> Legs { get; set; }
	}

	public class Leg
	{
		public IEnumerable<Step> Steps { get; set; }
	}

	public class Step
	{
		[JsonProperty("polyline")]
		public OverviewPolyline PolyLine { get; set; }
	}

	public class OverviewPolyline
	{
		public string Points { get; set; }

		// the points of the encoded polyline (Google's polyline algorithm)
		public IEnumerable<Location> Line
		{
			get
			{
				var line = new List<Location>();
				int i = 0;
				long lat = 0, lng = 0;
				long next()
				{
					long v = 0;
					int shift = 0, b;
					do
					{
						b = Points[i++] - 63;
						v |= (long)(b & 0x1f) << shift;
						shift += 5;
					} while (b >= 0x20);
					return (v & 1) != 0 ? ~(v >> 1) : v >> 1;
				}
				while (Points != null && i < Points.Length)
				{
					lat += next();
					lng += next();
					line.Add(new Location(lat / 1e5, lng / 1e5));
				}
				return line;
			}
		}
	}
}
