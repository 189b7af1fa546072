// Local replacement of the CalveVia taxi company's servers, ASP.NET Core on 127.0.0.1, state in memory.
// It stands in for:
//  - the settings look-up: GET /widget/online_order/taxi_service_settings.php?id=N&protocol=calvevia
//    -> {success, code, message, url}, url = this server's order API, <base>/api (the app's string resource settingsUrl)
//  - the "calvevia" order API: POST <base>/api/<call> (Taxi.cs says what it answers)
//  - the Google Maps web API that the GoogleApi stand-in asks: GET /maps/api/geocode/json?latlng=LAT,LNG or ?address=TEXT,
//    /maps/api/place/details/json?placeid=ID, /maps/api/directions/json?origin=LAT,LNG&destination=LAT,LNG (key required)
//  - AssetPayments, as a billing stand-in: POST /assetpayments/api/payment/create (the app's string resource assetPaymentsUrl),
//    its card form GET /assetpayments/form/ID, the transaction status GET /assetpayments/status?transactionId=ID
//    (the order API settings' TransactionRequestURL). A transaction is declined (StatusCode 2) unless a test approves it.
// Test-only switches (no part of the app calls them):
//  POST /test/settings?timescale=X&cars=N&contacts=C&lag=S&fail=CALL   every duration of an order times X; at most N cars busy
//                                           (0: every order NoCar); the order API settings give the first C contacts of data.json;
//                                           the drivers' latest locations are S seconds old; the order API's CALL answers an error
//  POST /test/approve?transactionId=ID&card=NUMBER   approve a card transaction (the latest one without transactionId)
//  POST /test/status?transactionId=ID&code=C          until a card is approved, the transaction's status is StatusCode C
//                                           (0 Pending, 3 Processing), or its status request answers HTTP status C (>= 400)
//  GET  /test/sms?phone=P                   the last SMS (confirmation code) sent to P; SMS are also written to the console
// Start: dotnet run --project stubs/Server -- [--urls http://127.0.0.1:5080] [--timescale X]
// In-process: using var server = Server.Host.Start(); server.Url is the base URL (a free loopback port), server.Taxi the state.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Server;

public sealed class Host : IDisposable
{
	readonly WebApplication app;
	public string Url { get; }
	public Taxi Taxi { get; }
	readonly List<JObject> payments = new();

	Host(string[] args, int? port)
	{
		var builder = WebApplication.CreateBuilder(args);
		builder.Logging.ClearProviders();
		if (port != null || builder.Configuration["urls"] == null) builder.WebHost.UseUrls($"http://127.0.0.1:{port ?? 5080}");
		using (var data = typeof(Host).Assembly.GetManifestResourceStream("data.json"))
			Taxi = new Taxi(JObject.Parse(new StreamReader(data).ReadToEnd()));
		if (double.TryParse(builder.Configuration["timescale"], CultureInfo.InvariantCulture, out var scale)) Taxi.TimeScale = scale;
		app = builder.Build();
		Map();
		app.Start();
		Url = app.Urls.First().TrimEnd('/');
	}

	public static Host Start(int port = 0) => new(Array.Empty<string>(), port);

	public void Dispose() => app.StopAsync().GetAwaiter().GetResult();

	public static void Main(string[] args)
	{
		var host = new Host(args, null);
		Console.WriteLine("CalveVia server at " + host.Url);
		host.app.WaitForShutdown();
	}

	static IResult Json(JToken j) => Results.Content(j.ToString(Newtonsoft.Json.Formatting.None), "application/json");

	static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";

	static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);

	static async Task<JObject> Body(HttpRequest r) =>
		await new StreamReader(r.Body).ReadToEndAsync() is { Length: > 0 } s ? JObject.Parse(s) : new JObject();

	void Map()
	{
		app.MapGet("/widget/online_order/taxi_service_settings.php", (HttpRequest r, string id, string protocol) =>
			Json(!int.TryParse(id, out _) ? new JObject { ["success"] = false, ["code"] = 1, ["message"] = "Unknown taxi service" }
				: protocol != "calvevia" ? new JObject { ["success"] = false, ["code"] = 2, ["message"] = "Unknown protocol" }
				: new JObject { ["success"] = true, ["code"] = 0, ["message"] = "", ["url"] = Base(r) + "/api" }));

		app.MapPost("/api/{call}", async (HttpRequest r, string call) =>
		{
			var body = await Body(r);
			lock (Taxi) return Json(Taxi.Call(call, body, Base(r)));
		});

		// Google Maps web API
		app.MapGet("/maps/api/{**path}", (HttpRequest r, string path) =>
		{
			var q = r.Query;
			// Any non-empty key passes here, while Google answers REQUEST_DENIED for a key it does
			// not know.
			if (string.IsNullOrEmpty(q["key"]))
				return Json(new JObject { ["status"] = "REQUEST_DENIED", ["error_message"] = "You must use an API key to authenticate each request to Google Maps Platform APIs." });
			try
			{
				lock (Taxi)
					switch (path)
					{
						case "geocode/json" when q.ContainsKey("address"):
							// the places each word of the address begins a word of
							var words = q["address"].ToString().Split(' ', ',').Where(w => w.Length > 0).ToList();
							// Each word must begin a word of the formatted address, and results
							// come in list order, at most 10. Google's geocoder also matches
							// looser text and ranks its results.
							var found = new JArray(Taxi.Places.Where(p => words.All(w => Taxi.Formatted(p).Split(' ', ',')
								.Any(x => x.StartsWith(w, StringComparison.OrdinalIgnoreCase)))).Take(10).Select(Google));
							return Json(new JObject { ["status"] = found.Count > 0 ? "OK" : "ZERO_RESULTS", ["results"] = found });
						case "geocode/json":
							var ll = q["latlng"].ToString().Split(',');
							// A position more than 3 km from every building answers ZERO_RESULTS
							// here, where Google would still give the nearest address.
							var near = Taxi.Nearest(Number(ll[0]), Number(ll[1]));
							if (near == null) return Json(new JObject { ["status"] = "ZERO_RESULTS", ["results"] = new JArray() });
							return Json(new JObject { ["status"] = "OK", ["results"] = new JArray(Google(near), Google(Taxi.Places.First(p => p.Id == near.StreetId))) });
						case "place/details/json":
							// Place ids here are S for a street or B for a building, followed by a
							// number, unlike Google's long opaque ids.
							var place = Taxi.Places.FirstOrDefault(p => (p.House == null ? "S" : "B") + p.Id == q["placeid"]);
							if (place == null) return Json(new JObject { ["status"] = "NOT_FOUND" });
							var result = Google(place);
							result["name"] = place.Name ?? (place.House == null ? place.Street : $"{place.Street}, {place.House}");
							return Json(new JObject { ["status"] = "OK", ["result"] = result });
						case "directions/json":
							var stops = new[] { q["origin"], q["destination"] }.Select(s => s.ToString().Split(',')).Select(s => (Number(s[0]), Number(s[1]))).ToList();
							// Between each pair of stops the route is an L of straight lines, not
							// a road, and the status is always OK. Google answers ZERO_RESULTS
							// where no road joins the stops.
							var route = Taxi.Route(stops);
							var steps = route.Zip(route.Skip(1), (a, b) => new List<(double, double)> { a, b }).Select(Step);
							var leg = Step(route);
							leg["steps"] = new JArray(steps);
							return Json(new JObject { ["status"] = "OK", ["routes"] = new JArray(new JObject { ["summary"] = "", ["legs"] = new JArray(leg), ["overview_polyline"] = leg["polyline"] }) });
					}
			}
			catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
			{
				return Json(new JObject { ["status"] = "INVALID_REQUEST", ["error_message"] = "Invalid request: " + e.Message });
			}
			return Results.NotFound();
		});

		// AssetPayments, billing stand-in
		app.MapPost("/assetpayments/api/payment/create", async (HttpRequest r) =>
		{
			var b = await Body(r);
			var conf = Taxi.Data["assetpayments"];
			if ((string)b["AssetPaymentsKey"] != (string)conf["key"] || (int?)b["ProcessingId"] != (int)conf["processingid"])
				return Json(new JObject { ["IsExternalError"] = false, ["ErrorCode"] = 401, ["ResponseMessage"] = "Invalid merchant key or processing" });
			if (!((double?)b["Amount"] > 0) || string.IsNullOrEmpty((string)b["Currency"]))
				return Json(new JObject { ["IsExternalError"] = false, ["ErrorCode"] = 400, ["ResponseMessage"] = "Invalid amount or currency" });
			int id;
			lock (payments)
			{
				id = 1000 + payments.Count + 1;
				payments.Add(new JObject { ["id"] = id, ["request"] = b, ["date"] = DateTime.Now });
			}
			return Json(new JObject
			{
				["TransactionId"] = id, ["TransactionState"] = "Pending", ["TransactionStateCode"] = 0, ["PaymentToken"] = Guid.NewGuid().ToString("N"),
				["HtmlIframeForm"] = "<script>var QuickForm={addEventHelper:function(e,n,f){e.addEventListener(n,f)}};</script>"
					+ $"<iframe src=\"{Base(r)}/assetpayments/form/{id}\" style=\"width:100%;height:400px;border:0\"></iframe>"
			});
		});

		app.MapGet("/assetpayments/form/{id:int}", (int id) => Payment(id) is JObject t ? Results.Content(
			$"<!DOCTYPE html><html><body><form id=\"f\"><p>{t["request"]["Amount"]} {t["request"]["Currency"]}: {t["request"]["CustomMerchantInfo"]}</p>"
			+ "<input name=\"card\" placeholder=\"Card number\" required><input name=\"exp\" placeholder=\"MM/YY\" required><input name=\"cvv\" placeholder=\"CVV\" required>"
			+ "<button>Pay</button><button type=\"button\" onclick=\"parent.postMessage(JSON.stringify({action:'close_form'}),'*')\">Close</button></form>"
			+ $"<script>f.onsubmit=function(e){{e.preventDefault();top.location={Newtonsoft.Json.JsonConvert.ToString((string)t["request"]["ReturnUrl"] + "?result=success")}}}</script></body></html>",
			"text/html") : Results.NotFound());

		app.MapGet("/assetpayments/status", (int transactionId) =>
		{
			if (Payment(transactionId) is not JObject t) return Results.NotFound();
			var rq = t["request"];
			var ok = t["card"] != null;
			var code = ok ? 1 : (int?)t["status"] ?? 2;
			if (code >= 400) return Results.StatusCode(code);
			return Json(new JObject
			{
				["Payment"] = new JObject
				{
					["TransactionId"] = transactionId, ["OperationType"] = "Sale", ["TransactionDate"] = t["date"], ["Status"] = new[] { "Pending", "Approved", "Declined", "Processing" }[code],
					["StatusCode"] = code, ["ErrorCode"] = code == 2 ? 5 : 0, ["ErrorDescription"] = code == 2 ? "Declined by the issuer" : null, ["IsRedirect3DS"] = false
				},
				["Order"] = new JObject { ["OrderId"] = transactionId.ToString(), ["Amount"] = rq["Amount"], ["Currency"] = rq["Currency"], ["CustomInfo"] = rq["CustomMerchantInfo"] },
				["Card"] = t["card"],
				["Customer"] = new JObject { ["CustomerId"] = rq["MerchantInternalUserId"], ["FirstName"] = rq["FirstName"], ["Phone"] = rq["Phone"], ["Email"] = rq["Email"] }
			});
		});

		// test-only switches
		app.MapPost("/test/settings", (double? timescale, int? cars, int? contacts, double? lag, string fail) =>
		{
			lock (Taxi)
			{
				Taxi.TimeScale = timescale ?? Taxi.TimeScale;
				Taxi.FreeCars = cars ?? Taxi.FreeCars;
				Taxi.Contacts = contacts ?? Taxi.Contacts;
				Taxi.Lag = lag ?? Taxi.Lag;
				Taxi.Failing = fail ?? Taxi.Failing;
				return Json(new JObject { ["timescale"] = Taxi.TimeScale, ["cars"] = Taxi.FreeCars, ["contacts"] = Taxi.Contacts, ["lag"] = Taxi.Lag, ["fail"] = Taxi.Failing });
			}
		});

		app.MapPost("/test/approve", (int? transactionId, string card) =>
		{
			lock (payments)
			{
				var t = Transaction(transactionId);
				if (t == null) return Results.NotFound();
				card = new string((card ?? "4111111111111111").Where(char.IsDigit).ToArray());
				t["card"] = new JObject
				{
					["CardBin"] = card[..6], ["CardMask"] = card[..6] + new string('*', card.Length - 10) + card[^4..],
					["CardBrand"] = card[0] == '5' ? "MasterCard" : "Visa", ["PaymentToken"] = Guid.NewGuid().ToString("N")
				};
				return Json(t["card"]);
			}
		});

		app.MapPost("/test/status", (int? transactionId, int code) =>
		{
			lock (payments)
			{
				var t = Transaction(transactionId);
				if (t == null) return Results.NotFound();
				t["status"] = code;
				return Json(t);
			}
		});

		app.MapGet("/test/sms", (string phone) =>
		{
			lock (Taxi) return Taxi.Sms.TryGetValue(Taxi.Key(phone), out var text) ? Results.Text(text) : Results.NotFound();
		});
	}

	JObject Payment(int id)
	{
		lock (payments) return payments.FirstOrDefault(p => (int)p["id"] == id);
	}

	// the transaction a test switch names, else the latest one
	JObject Transaction(int? id) => id == null ? payments.LastOrDefault() : Payment(id.Value);

	JObject Google(Place p)
	{
		var components = new JArray();
		void Add(string name, string shortName, params string[] types)
		{
			if (name != null) components.Add(new JObject { ["long_name"] = name, ["short_name"] = shortName ?? name, ["types"] = new JArray(types) });
		}
		Add(p.House, null, "street_number");
		Add(p.Street, null, "route");
		Add(p.District, null, "political", "sublocality", "sublocality_level_1");
		Add(p.City, null, "locality", "political");
		Add(p.Region, null, "administrative_area_level_1", "political");
		Add((string)Taxi.Data["country"], (string)Taxi.Data["countrycode"], "country", "political");
		Add(p.Postal, null, "postal_code");
		return new JObject
		{
			["place_id"] = (p.House == null ? "S" : "B") + p.Id, ["formatted_address"] = Taxi.Formatted(p), ["address_components"] = components,
			["geometry"] = new JObject { ["location"] = new JObject { ["lat"] = p.Lat, ["lng"] = p.Lng }, ["location_type"] = "ROOFTOP" },
			["types"] = p.House == null ? new JArray("route") : p.Name == null ? new JArray("street_address") : new JArray("establishment", "point_of_interest")
		};
	}

	// a leg or step of a route: its ends, length, time at 30 km/h and encoded polyline
	static JObject Step(List<(double lat, double lng)> line)
	{
		var meters = Taxi.Length(line);
		JObject Point((double lat, double lng) p) => new() { ["lat"] = p.lat, ["lng"] = p.lng };
		var points = new System.Text.StringBuilder();
		long lat0 = 0, lng0 = 0;
		void Encode(long v)
		{
			for (v = v < 0 ? ~(v << 1) : v << 1; v >= 0x20; v >>= 5) points.Append((char)((0x20 | (v & 0x1f)) + 63));
			points.Append((char)(v + 63));
		}
		foreach (var (lat, lng) in line)
		{
			long a = (long)Math.Round(lat * 1e5), b = (long)Math.Round(lng * 1e5);
			Encode(a - lat0);
			Encode(b - lng0);
			(lat0, lng0) = (a, b);
		}
		return new JObject
		{
			["start_location"] = Point(line[0]), ["end_location"] = Point(line[^1]), ["travel_mode"] = "DRIVING",
			["distance"] = new JObject { ["value"] = (long)meters, ["text"] = $"{meters / 1000:0.0} km" },
			["duration"] = new JObject { ["value"] = (long)(meters / (30 / 3.6)), ["text"] = $"{Math.Ceiling(meters / 500):0} mins" },
			["polyline"] = new JObject { ["points"] = points.ToString() }
		};
	}
}
