// Stand-in for the taxi company's back end: the "calvevia" order API as the app's
// CalveVia.Client.OrderApi.CalveVia.OrderApiImplementation speaks it, over state kept in memory
// and the places, cars, tariff and contacts of data.json.
//
// POST <base>/api/<call>, a JSON object with lower-case keys; the answer is {success, code, message, ...}.
// Calls marked * are of a logged-in client: they carry "phone" and "password".
// Dates are "dd.MM.yyyy HH:mm:ss" (local time); durations are seconds; phones match on their last 9 digits.
//   login        {phone, password, usepassword}                 -> {clientid, phone, name}
//                usepassword=false logs in a client whose registration is not finished (no password yet)
//   register     {phone}                                        -> {phone}; an SMS with the code
//   registerotp  {phone, otp, password, name, finish}           -> {clientid, phone}; finish=true: no otp, for a
//                client without a password (the app's "finish registration")
//   recover      {phone}                                        -> {phone}; an SMS with the code
//   recoverotp   {phone, otp, password}                         -> {clientid, phone}
//   change*      {newphone}                                     -> {phone}; an SMS with the code to newphone
//   changeotp*   {newphone, otp, newpassword}                   -> {phone}
//   settings*    {}                                             -> {contacts:[{name, phone}], payment:{type:"AssetPayments",
//                key, processingid, defaultcurrency, transactioncallbackurl, transactionrequesturl, testtransactionamount,
//                testtransactioncustominfo}}
//   calculate*   ORDER                                          -> {cost, currency}
//   create*      ORDER                                          -> {id, cost, currency, findcartimeout, findcardelay}
//   repeat*      ORDER + {additionalcost}                       -> as create, the cost raised by additionalcost
//   status*      {id, additionalcost}                           -> STATUS
//   close*       {id}                                           -> {}
//   rating*      {id, rating, comment, changed}                 -> {}
//   orders*      {offset, limit, open (true|false|null)}        -> {orders:[{id, created, order, status: STATUS}]} newest first
//   places*      {limit}                                        -> {places:[point], count, limit}: the client's own stops, most used first
//   autocomplete {text, streetid, latitude, longitude}          -> {places:[ADDRESS]}: streets and named buildings whose name
//                holds text, nearest first; with streetid, the houses of that street whose number starts with text
//   geocode      {latitude, longitude}                          -> {places:[ADDRESS]}: the nearest building (within 3 km)
// ORDER = {points:[{latitude, longitude, id, point}], cartype, parameters:[name], datetime, idletime, notes, payment, order}
//   ("point" and "order" are the app's own JSON of the point and the order: kept and given back as they are)
// STATUS = {id, cost, currency, findcartimeout, findcardelay, servedatetime, cardata, driverphonenumbers:[..],
//   takeoutpassengersdatetime, withpassengersdatetime, arriveddatetime, closeddatetime, closedstatus (OrderStatus number),
//   driverlatestlocation:{latitude, longitude, bearing, datetime}}
// ADDRESS = the fields of an Android Address in lower case (thoroughfare, subthoroughfare, featurename, sublocality, locality,
//   adminarea, countryname, countrycode, postalcode, addresslines, location:{latitude, longitude}) and id, streetid, buildingid.
//
// An order: the search for a car starts at once (or 15 min before its datetime) and takes 10 s; the nearest free car of the
// fleet takes it, drives to the first stop (30 km/h), waits 60 s, drives the route through the stops, and the order is
// done. With no free car the order closes as NoCar 120 s after the search started. TimeScale multiplies every duration;
// FreeCars limits how many cars may be busy at once (0: no car is ever free); a driver's latest location is Lag seconds old;
// the call named Failing answers {success: false, code: 1, message: "Service unavailable"}.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Server;

public sealed class Taxi
{
	public double TimeScale = 1;
	public int FreeCars;
	public double Lag;
	public int Contacts = int.MaxValue;
	public string Failing;
	public readonly Dictionary<string, string> Sms = new();
	public readonly JObject Data;
	public readonly List<Place> Places = new();
	readonly List<Car> cars = new();
	readonly List<User> users = new();
	readonly List<Order> orders = new();
	readonly Dictionary<string, string> otps = new();
	const double Search = 10, Timeout = 120, Wait = 60, Speed = 30 / 3.6;

	public Taxi(JObject data)
	{
		Data = data;
		var streets = (JArray)data["streets"];
		for (int s = 0; s < streets.Count; s++)
		{
			var street = streets[s];
			var houses = ((JArray)street["houses"]).Select((h, i) => new Place
			{
				Id = (s + 1) * 100 + i + 1, StreetId = s + 1, Street = (string)street["name"], House = (string)h[0],
				Lat = (double)h[1], Lng = (double)h[2], Name = (string)h.ElementAtOrDefault(3),
				District = (string)street["district"], City = (string)street["city"] ?? (string)data["city"],
				Region = (string)street["region"] ?? (string)data["region"], Postal = (string)street["postal"]
			}).ToList();
			var middle = houses[houses.Count / 2];
			Places.Add(new Place
			{
				Id = s + 1, StreetId = s + 1, Street = middle.Street, Lat = middle.Lat, Lng = middle.Lng,
				District = middle.District, City = middle.City, Region = middle.Region, Postal = middle.Postal
			});
			Places.AddRange(houses);
		}
		foreach (var c in data["cars"])
			cars.Add(new Car { Name = (string)c["car"], Phone = (string)c["phone"], At = ((double)c["at"][0], (double)c["at"][1]) });
		FreeCars = cars.Count;
	}

	public JObject Call(string call, JObject b, string baseUrl)
	{
		try
		{
			var r = new JObject { ["success"] = true, ["code"] = 0, ["message"] = "" };
			if (call == Failing) throw new Fail(1, "Service unavailable");
			User u = null;
			if (call is "settings" or "change" or "changeotp" or "calculate" or "create" or "repeat" or "status" or "close" or "rating" or "orders" or "places")
				u = Find((string)b["phone"]) is User a && a.Password != null && a.Password == (string)b["password"] ? a : throw new Fail(2, "Wrong phone number or password");
			var now = DateTime.Now;
			switch (call)
			{
				case "login":
					u = Find((string)b["phone"]) ?? throw new Fail(3, "The phone number is not registered");
					if ((bool?)b["usepassword"] == false ? u.Password != null : u.Password == null || u.Password != (string)b["password"])
						throw new Fail(2, u.Password == null ? "The registration is not finished" : "Wrong phone number or password");
					return Client(r, u);
				case "register":
					u = Find(Phone(b["phone"])) ?? Add(new User { Phone = (string)b["phone"] });
					if (u.Password != null) throw new Fail(5, "The phone number is already registered");
					return Otp(r, "register", u.Phone);
				case "registerotp":
					u = Find((string)b["phone"]) ?? throw new Fail(3, "The phone number is not registered");
					if (u.Password != null) throw new Fail(5, "The phone number is already registered");
					if ((bool?)b["finish"] != true) CheckOtp("register", u.Phone, b);
					u.Name = Text(b, "name", "Name");
					u.Password = Text(b, "password", "Password");
					return Client(r, u);
				case "recover":
					u = Find(Phone(b["phone"])) ?? throw new Fail(3, "The phone number is not registered");
					return Otp(r, "recover", u.Phone);
				case "recoverotp":
					u = Find((string)b["phone"]) ?? throw new Fail(3, "The phone number is not registered");
					CheckOtp("recover", u.Phone, b);
					u.Password = Text(b, "password", "Password");
					return Client(r, u);
				case "change":
					if (Find(Phone(b["newphone"])) != null) throw new Fail(5, "The phone number is already registered");
					return Otp(r, "change" + u.Id, (string)b["newphone"]);
				case "changeotp":
					CheckOtp("change" + u.Id, (string)b["newphone"], b);
					u.Phone = (string)b["newphone"];
					u.Password = (string)b["newpassword"] is { Length: > 0 } p ? p : u.Password;
					r["phone"] = u.Phone;
					return r;
				case "settings":
					r["contacts"] = new JArray(Data["contacts"].Take(Contacts));
					var pay = (JObject)Data["assetpayments"].DeepClone();
					pay["type"] = "AssetPayments";
					pay["transactioncallbackurl"] = baseUrl + "/assetpayments/callback";
					pay["transactionrequesturl"] = baseUrl + "/assetpayments/status";
					r["payment"] = pay;
					return r;
				case "calculate":
					r["cost"] = New(u, b, now).Cost;
					r["currency"] = Data["tariff"]["currency"];
					return r;
				case "create":
				case "repeat":
					var o = New(u, b, now);
					o.Cost = Math.Max(o.Cost + ((double?)b["additionalcost"] ?? 0), (double)Data["tariff"]["base"]);
					o.Id = orders.Count + 1;
					orders.Add(o);
					return Status(r, o, now);
				case "status":
					o = Get(u, b, now);
					o.Cost += (double?)b["additionalcost"] ?? 0;
					return Status(r, o, now);
				case "close":
					o = Get(u, b, now);
					if (o.Closed == null) Close(o, now, 2);
					return r;
				case "rating":
					o = Get(u, b, now);
					o.Rating = new JObject { ["rating"] = b["rating"], ["comment"] = b["comment"], ["changed"] = b["changed"] };
					return r;
				case "orders":
					var open = (bool?)b["open"];
					r["orders"] = new JArray(orders.Where(x => x.User == u).Reverse().Where(x => { Advance(x, now); return open == null || open == (x.Closed == null); })
						.Skip((int?)b["offset"] ?? 0).Take((int?)b["limit"] ?? 10)
						.Select(x => new JObject { ["id"] = x.Id.ToString(), ["created"] = Date(x.Created), ["order"] = x.Wire["order"], ["status"] = Status(new JObject(), x, now) }));
					return r;
				case "places":
					var limit = (int?)b["limit"] ?? 10;
					var places = orders.Where(x => x.User == u).Reverse().SelectMany(x => x.Wire["points"]).Where(p => p["point"] is JObject)
						.GroupBy(p => (string)p["id"] ?? $"{(double)p["latitude"]:F4},{(double)p["longitude"]:F4}")
						.OrderByDescending(g => g.Count()).Take(limit).Select(g => g.First()["point"]).ToList();
					r["places"] = new JArray(places);
					r["count"] = places.Count;
					r["limit"] = limit;
					return r;
				case "autocomplete":
					var text = ((string)b["text"] ?? "").Trim();
					var street = (int?)b["streetid"];
					var at = (lat: (double?)b["latitude"] ?? 0, lng: (double?)b["longitude"] ?? 0);
					r["places"] = new JArray((street != null
						? Places.Where(p => p.StreetId == street && p.House != null && p.House.StartsWith(text, StringComparison.OrdinalIgnoreCase))
						: Places.Where(p => text.Length > 1 && ((p.House == null ? p.Street : p.Name)?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false))
							.OrderBy(p => at.lat == 0 ? 0 : Meters(at, (p.Lat, p.Lng))))
						.Take(10).Select(Address));
					return r;
				case "geocode":
					r["places"] = new JArray(Nearest((double)b["latitude"], (double)b["longitude"]) is Place n ? new[] { Address(n) } : new JObject[0]);
					return r;
			}
			throw new Fail(1, "Unknown call: " + call);
		}
		catch (Fail e)
		{
			return new JObject { ["success"] = false, ["code"] = e.Code, ["message"] = e.Message };
		}
		catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or NullReferenceException)
		{
			return new JObject { ["success"] = false, ["code"] = 1, ["message"] = "Invalid request: " + e.Message };
		}
	}

	// the rating the client gave order id
	public JObject Rating(int id) => orders.FirstOrDefault(x => x.Id == id)?.Rating;

	// a building within 3 km of the position, the nearest
	public Place Nearest(double lat, double lng) =>
		Places.Where(p => p.House != null).OrderBy(p => Meters((lat, lng), (p.Lat, p.Lng))).FirstOrDefault(p => Meters((lat, lng), (p.Lat, p.Lng)) < 3000);

	User Find(string phone) => phone == null ? null : users.FirstOrDefault(x => Key(x.Phone) == Key(phone));

	User Add(User u)
	{
		u.Id = users.Count + 1;
		users.Add(u);
		return u;
	}

	public static string Key(string phone)
	{
		var d = new string(phone.Where(char.IsDigit).ToArray());
		return d.Length > 9 ? d[^9..] : d;
	}

	static string Phone(JToken t) =>
		(string)t is string p && p.Count(char.IsDigit) is >= 9 and <= 15 ? p.Trim() : throw new Fail(1, "Invalid phone number");

	static string Text(JObject b, string key, string name) =>
		((string)b[key])?.Trim() is { Length: > 0 } s ? s : throw new Fail(1, name + " is empty");

	static JObject Client(JObject r, User u)
	{
		r["clientid"] = u.Id;
		r["phone"] = u.Phone;
		r["name"] = u.Name;
		return r;
	}

	JObject Otp(JObject r, string purpose, string phone)
	{
		var code = Random.Shared.Next(1000, 10000).ToString();
		otps[purpose + Key(phone)] = code;
		Sms[Key(phone)] = $"CalveVia code: {code}";
		Console.WriteLine($"SMS to {phone}: CalveVia code: {code}");
		r["phone"] = phone;
		return r;
	}

	void CheckOtp(string purpose, string phone, JObject b)
	{
		if (!otps.TryGetValue(purpose + Key(phone), out var code) || code != ((string)b["otp"])?.Trim())
			throw new Fail(4, "Wrong confirmation code");
		otps.Remove(purpose + Key(phone));
	}

	Order New(User u, JObject b, DateTime now)
	{
		var stops = b["points"].Select((p, i) => ((double?)p["latitude"] ?? throw new Fail(1, $"Route point {i + 1} has no location"), (double)p["longitude"])).ToList();
		var parameters = b["parameters"]?.Select(p => (string)p).ToList() ?? new List<string>();
		if (stops.Count < (parameters.Contains("ViaCity") ? 1 : 2)) throw new Fail(1, "The route needs at least two points");
		var t = Data["tariff"];
		var trip = Length(Route(stops));
		var at = DateTime.TryParseExact((string)b["datetime"], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : now;
		return new Order
		{
			User = u, Wire = b, Stops = stops, Created = now, Trip = Math.Max(trip / Speed, 60),
			Delay = Math.Max(0, Math.Round((at - now).TotalSeconds) - 900),
			Cost = Math.Round((double)t["base"] + trip / 1000 * ((double?)t["km"][(string)b["cartype"] ?? ""] ?? (double)t["km"]["Standard"])
				+ parameters.Sum(p => (double?)t["services"][p] ?? 0) + ((int?)b["idletime"] ?? 0) * (double)t["idleminute"])
		};
	}

	Order Get(User u, JObject b, DateTime now)
	{
		var o = orders.FirstOrDefault(x => x.User == u && x.Id.ToString() == (string)b["id"]) ?? throw new Fail(3, "Order not found");
		Advance(o, now);
		return o;
	}

	DateTime At(DateTime t, double seconds) => t.AddSeconds(seconds * TimeScale);

	// the order's progress up to now
	void Advance(Order o, DateTime now)
	{
		if (o.Closed != null) return;
		var searchFrom = o.Created.AddSeconds(o.Delay);
		if (o.Car == null)
		{
			if (now >= At(searchFrom, Search) && cars.Count(c => c.Order != null) < FreeCars
				&& cars.Where(c => c.Order == null).MinBy(c => Meters(c.At, o.Stops[0])) is Car car)
			{
				o.Car = car;
				car.Order = o;
				o.Found = now;
				o.Approach = Route(new[] { car.At, o.Stops[0] });
				o.Arrive = At(now, Math.Max(Length(o.Approach) / Speed, 30));
				o.Serve = At(o.Arrive, Wait);
				o.End = At(o.Serve, o.Trip);
			}
			else if (now >= At(searchFrom, Timeout))
				Close(o, At(searchFrom, Timeout), 1);
		}
		else if (now >= o.End)
			Close(o, o.End, 0);
	}

	void Close(Order o, DateTime t, int status)
	{
		o.Closed = t;
		o.ClosedStatus = status;
		if (o.Car?.Order == o)
		{
			o.Car.At = Position(o, t);
			o.Car.Order = null;
		}
	}

	(double, double) Position(Order o, DateTime t) =>
		t < o.Arrive ? Along(o.Approach, (t - o.Found.Value) / (o.Arrive - o.Found.Value))
		: t < o.Serve ? o.Stops[0]
		: Along(Route(o.Stops), Math.Min(1, (t - o.Serve) / (o.End - o.Serve)));

	JObject Status(JObject r, Order o, DateTime now)
	{
		r["id"] = o.Id.ToString();
		r["cost"] = o.Cost;
		r["currency"] = Data["tariff"]["currency"];
		r["findcartimeout"] = Timeout * TimeScale;
		r["findcardelay"] = o.Delay;
		if (o.Car != null)
		{
			var t = o.Closed ?? now;
			r["servedatetime"] = Date(o.Serve);
			r["cardata"] = o.Car.Name;
			r["driverphonenumbers"] = new JArray(o.Car.Phone);
			if (t >= o.Arrive) r["takeoutpassengersdatetime"] = Date(o.Arrive);
			if (t >= o.Serve) r["withpassengersdatetime"] = Date(o.Serve);
			if (t >= o.End) r["arriveddatetime"] = Date(o.End);
			if (o.Closed == null)
			{
				var seen = now.AddSeconds(-Lag);
				var (lat, lng) = Position(o, seen);
				var (lat2, lng2) = Position(o, seen.AddSeconds(TimeScale));
				r["driverlatestlocation"] = new JObject { ["latitude"] = lat, ["longitude"] = lng, ["datetime"] = Date(seen) };
				if ((lat, lng) != (lat2, lng2)) r["driverlatestlocation"]["bearing"] = Bearing((lat, lng), (lat2, lng2));
			}
		}
		if (o.Closed != null)
		{
			r["closeddatetime"] = Date(o.Closed.Value);
			r["closedstatus"] = o.ClosedStatus;
		}
		return r;
	}

	public static string Date(DateTime t) => t.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);

	public JObject Address(Place p) => new()
	{
		["id"] = (p.House == null ? "S" : "B") + p.Id, ["streetid"] = p.StreetId, ["buildingid"] = p.House == null ? null : p.Id,
		["thoroughfare"] = p.Street, ["subthoroughfare"] = p.House, ["featurename"] = p.Name ?? p.House ?? p.Street,
		["sublocality"] = p.District, ["locality"] = p.City, ["adminarea"] = p.Region, ["countryname"] = Data["country"],
		["countrycode"] = Data["countrycode"], ["postalcode"] = p.Postal, ["addresslines"] = new JArray(Formatted(p)),
		["location"] = new JObject { ["latitude"] = p.Lat, ["longitude"] = p.Lng }
	};

	public string Formatted(Place p) => string.Join(", ", new[] { p.Name, p.Street, p.House, p.City, (string)Data["country"], p.Postal }.Where(s => s != null));

	// a drive between stops: along the parallel of the one, then along the meridian of the next
	public static List<(double, double)> Route(IList<(double lat, double lng)> stops)
	{
		var r = new List<(double, double)> { stops[0] };
		for (int i = 1; i < stops.Count; i++)
			r.AddRange(new[] { (stops[i - 1].lat, stops[i].lng), stops[i] });
		return r;
	}

	public static double Length(List<(double, double)> route) => route.Zip(route.Skip(1), Meters).Sum();

	static (double, double) Along(List<(double lat, double lng)> route, double fraction)
	{
		var left = Length(route) * Math.Max(0, fraction);
		for (int i = 1; i < route.Count; i++)
		{
			var m = Meters(route[i - 1], route[i]);
			if (left <= m && m > 0)
				return (route[i - 1].lat + (route[i].lat - route[i - 1].lat) * left / m, route[i - 1].lng + (route[i].lng - route[i - 1].lng) * left / m);
			left -= m;
		}
		return route[^1];
	}

	public static double Meters((double lat, double lng) a, (double lat, double lng) b)
	{
		double r = Math.PI / 180, dlat = (b.lat - a.lat) * r, dlng = (b.lng - a.lng) * r;
		var h = Math.Pow(Math.Sin(dlat / 2), 2) + Math.Cos(a.lat * r) * Math.Cos(b.lat * r) * Math.Pow(Math.Sin(dlng / 2), 2);
		return 2 * 6371000 * Math.Asin(Math.Sqrt(h));
	}

	static double Bearing((double lat, double lng) a, (double lat, double lng) b)
	{
		double r = Math.PI / 180, dlng = (b.lng - a.lng) * r;
		var y = Math.Sin(dlng) * Math.Cos(b.lat * r);
		var x = Math.Cos(a.lat * r) * Math.Sin(b.lat * r) - Math.Sin(a.lat * r) * Math.Cos(b.lat * r) * Math.Cos(dlng);
		return Math.Round((Math.Atan2(y, x) / r + 360) % 360, 1);
	}

	class Fail(int code, string message) : Exception(message)
	{
		public int Code = code;
	}

	class User
	{
		public int Id;
		public string Phone, Password, Name;
	}

	class Car
	{
		public string Name, Phone;
		public (double, double) At;
		public Order Order;
	}

	class Order
	{
		public int Id, ClosedStatus;
		public User User;
		public JObject Wire, Rating;
		public List<(double, double)> Stops, Approach;
		public double Cost, Delay, Trip;
		public DateTime Created, Arrive, Serve, End;
		public DateTime? Found, Closed;
		public Car Car;
	}
}

public class Place
{
	public int Id, StreetId;
	public string Street, House, Name, District, City, Region, Postal;
	public double Lat, Lng;
}
