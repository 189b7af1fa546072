// The "calvevia" order API (its server side is stubs/Server/Taxi.cs, which describes each call in full):
// POST {ApiUrl}/{call}, a JSON object with lower-case keys; the answer is {success, code, message, ...}, read as the settings
// look-up reads it (keys in any case, values through Json.Utilities). The calls of a logged-in client also carry "phone" and
// "password" (the saved login data). Dates are "dd.MM.yyyy HH:mm:ss", durations seconds.
//   login {phone, password, usepassword} -> {clientid, phone, name}       register {phone} -> {phone}
//   registerotp {phone, otp, password, name, finish} -> {clientid, phone}  recover {phone} -> {phone}
//   recoverotp {phone, otp, password} -> {clientid, phone}                 change {newphone} -> {phone}
//   changeotp {newphone, otp, newpassword} -> {phone}
//   settings -> {contacts: [{name, phone}], payment: {type: "AssetPayments", key, processingid, ...}}
//   calculate ORDER -> {cost, currency}    create ORDER, repeat ORDER + {additionalcost} -> {id, cost, currency, findcartimeout, findcardelay}
//   status {id, additionalcost} -> STATUS (id, cost, servedatetime, cardata, driverphonenumbers, takeoutpassengersdatetime,
//     withpassengersdatetime, arriveddatetime, closeddatetime, closedstatus, driverlatestlocation {latitude, longitude, bearing, datetime})
//   close {id}    rating {id, rating, comment, changed}    orders {offset, limit, open} -> {orders: [{id, created, order, status: STATUS}]}
//   places {limit} -> {places: [point], count, limit}
//   autocomplete {text, streetid, latitude, longitude} -> {places: [address]}    geocode {latitude, longitude} -> {places: [address]}
// ORDER = {points: [{latitude, longitude, id, point}], cartype, parameters, datetime, idletime, notes, payment, order}: "point" and
// "order" are the app's own JSON of the point and the order, given back as they are by orders and places. An address is an Android
// Address in lower-case JSON (thoroughfare, subthoroughfare, featurename, locality, ..., location {latitude, longitude}) with id, streetid, buildingid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalveVia.Client.Common;
using CalveVia.Client.Geo;
using CalveVia.Client.Models.Order;
using CalveVia.Client.Payment.AssetPayments;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GeoAddress = CalveVia.Client.Geo.CalveVia.Address;
using GeoAddressHelper = CalveVia.Client.Geo.CalveVia.AddressHelper;

namespace CalveVia.Client.OrderApi.CalveVia
{
    /// <summary>
    /// The order API client, which makes one JSON POST per call. httpRequest handles transport and
    /// the success/code/message envelope and returns the parsed answer only on success. Each
    /// request family then fills its result type from that answer with the case-insensitive
    /// getters. Login and registration answers update the cached ClientId, the settings answer
    /// updates the configuration's contacts and the Payment property, and a changed login writes
    /// the new phone and password into preferences.
    /// </summary>
    public class OrderApiImplementation : IOrderApi
    {
        private const string DATETIME_FORMAT = "dd.MM.yyyy HH:mm:ss";

        /// <summary>
        /// One client is shared by every instance and call. Its 20-second timeout surfaces as an
        /// OperationCanceledException, which httpRequest turns into an error result.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public override string ProtocolName => "calvevia";

        /// <summary>
        /// Cached from the last answer that carried "clientid"; an answer without it keeps the
        /// previous value.
        /// </summary>
        public int? ClientId { get; private set; }

        /// <summary>
        /// Passwords must be 6 to 32 characters long.
        /// </summary>
        public override uint? MinimumPasswordLength => 6;

        public override uint? MaximumPasswordLength => 32;

        #region network

        /// <summary>
        /// Returns the typed result together with the parsed answer, whose JSON is null on every
        /// failure. Callers check that null, not IsOk, before they read fields.
        /// </summary>
        private async Task<(T result, JObject json)> httpRequest<T>(string call, JObject body, CancellationToken? token, bool isClient = true)
            where T : AsyncResult, new()
        {
            // For client calls the saved credentials are written into the caller's own body
            // object, overwriting any phone or password it already held.
            if (isClient)
            {
                body["phone"] = App.Current.Preferences.PhoneNumber;
                body["password"] = App.Current.Preferences.Password;
            }

            HttpResponseMessage httpResponse;
            string responseString;
            try
            {
                // A trailing slash on ApiUrl is dropped, so an ApiUrl ending in "/api/" and the
                // call "login" give ".../api/login". With a null ApiUrl the address is relative,
                // which this client has no BaseAddress for, so it throws
                // InvalidOperationException, caught below.
                httpResponse = await httpClient.PostAsync($"{ApiUrl?.TrimEnd('/')}/{call}", new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"), token ?? CancellationToken.None);
                responseString = await httpResponse.Content.ReadAsStringAsync();
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException || exception is InvalidOperationException)
            {
                // Transport failures, cancellation and timeouts come back as error results built
                // from the exception's full text and its message, not as exceptions.
                return (AsyncResult.CreateError<T>(null, null, exception.ToString(), true, null, exception.Message), null);
            }

            // A non-2xx answer becomes an error carrying the HTTP status code and reason phrase,
            // and its body is not parsed.
            if (!httpResponse.IsSuccessStatusCode)
                return (AsyncResult.CreateError<T>(null, null, null, true, httpResponse.StatusCode, httpResponse.ReasonPhrase), null);

            bool? successValue = null;
            int? code = null;
            string message = null;
            JObject jsonMain;
            try
            {
                jsonMain = JObject.Parse(responseString);
                // Only the top-level success, code and message keys are read, in any letter case.
                // For example, {"Success": true, "Code": 5} gives a success with CodeString "5"
                // and no message.
                foreach (KeyValuePair<string, JToken> jsonPair in jsonMain)
                {
                    string key = jsonPair.Key.ToLower();
                    if (key.Equals("success"))
                        Json.Utilities.ParseBoolean(jsonPair.Value, ref successValue);
                    else if (key.Equals("code"))
                        Json.Utilities.ParseInteger(jsonPair.Value, ref code);
                    else if (key.Equals("message"))
                        Json.Utilities.ParseString(jsonPair.Value, ref message);
                }
            }
            catch (JsonException exception)
            {
                // Malformed JSON gives a translated parse error with no code.
                return (AsyncResult.CreateError<T>(null, string.Format(App.Current.TranslateEngine.GetString("Parse error: {0}"), exception.Message)), null);
            }

            // A missing or non-true success flag counts as failure even with HTTP 200. The
            // server's code is passed on, and its message only when it is not empty.
            if (successValue != true)
                return (AsyncResult.CreateError<T>(code?.ToString(), string.IsNullOrEmpty(message) ? null : message), null);

            var result = AsyncResult.CreateSuccess<T>();
            result.CodeString = code?.ToString();
            result.Message = message;
            return (result, jsonMain);
        }

        /// <summary>
        /// A case-insensitive lookup on a JObject. A missing key, or a token that is not an object
        /// (null, an array or a plain value), gives null, so the getters below can be chained over
        /// optional sub-objects.
        /// </summary>
        private static JToken get(JToken json, string key) => (json as JObject)?.GetValue(key, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This and the other typed getters return null when the key is missing or Json.Utilities
        /// rejects the token.
        /// </summary>
        private static string getString(JToken json, string key)
        {
            string value = null;
            var token = get(json, key);
            return token != null && Json.Utilities.ParseString(token, ref value) ? value : null;
        }

        private static int? getInteger(JToken json, string key)
        {
            int? value = null;
            var token = get(json, key);
            return token != null && Json.Utilities.ParseInteger(token, ref value) ? value : null;
        }

        private static double? getDouble(JToken json, string key)
        {
            double? value = null;
            var token = get(json, key);
            return token != null && Json.Utilities.ParseDouble(token, ref value) ? value : null;
        }

        private static DateTime? getDateTime(JToken json, string key)
        {
            DateTime? value = null;
            var token = get(json, key);
            return token != null && Json.Utilities.ParseDateTime(token, ref value) ? value : null;
        }

        /// <summary>
        /// Reads a number of seconds, fractions allowed: 90 gives 1 min 30 s, and 2.5 gives 2.5 s.
        /// </summary>
        private static TimeSpan? getSeconds(JToken json, string key) =>
            getDouble(json, key) is double seconds ? TimeSpan.FromSeconds(seconds) : (TimeSpan?)null;

        #endregion

        #region settings request

        public override async Task<AsyncResult> Settings(CancellationToken? token)
        {
            // Sent as a client call, with the saved credentials in an otherwise empty body.
            var (result, json) = await httpRequest<AsyncResult>("settings", new JObject(), token);
            if (json == null)
                return result;

            // ContactList is replaced only when "contacts" is an array; otherwise the previous
            // list stays. A missing name or phone becomes null.
            if (get(json, "contacts") is JArray contacts)
                App.Current.Configuration.ContactList = contacts.Select(contact => new Models.Contact { Name = getString(contact, "name"), PhoneNumber = getString(contact, "phone") }).ToList();

            var payment = new PaymentImplementation();
            var paymentSettings = get(json, "payment");
            // Payment is set only when the type matches PaymentImplementation's name and its
            // settings parse. Any other answer, including one with no payment object, sets it to
            // null.
            Payment = getString(paymentSettings, "type") == PaymentImplementation.TypeStringName && payment.ParseSettings(paymentSettings) ? payment : null;
            return result;
        }

        #endregion

        #region login & register requests

        /// <summary>
        /// isClient defaults to false because the login and registration bodies carry their own
        /// phone and password, which the saved credentials would otherwise overwrite. Only the
        /// change calls pass true.
        /// </summary>
        private async Task<T> clientRequest<T>(string call, JObject body, CancellationToken? token, bool isClient = false)
            where T : ClientRegisterResult, new()
        {
            var (result, json) = await httpRequest<T>(call, body, token, isClient);
            if (json != null)
            {
                result.PhoneNumber = getString(json, "phone");
                // ClientId keeps its old value when the answer has no clientid.
                ClientId = getInteger(json, "clientid") ?? ClientId;
            }
            return result;
        }

        public override bool InsureClientLoginParameters(ref OrderApi.ClientLoginParameters parameters)
        {
            // A missing parameter object is replaced by this implementation's own type, seeded
            // with the cached ClientId, or 0 before any login; parameters that are present are
            // kept. Both Insure methods always return true.
            parameters = parameters ?? new ClientLoginParameters { ClientId = ClientId ?? 0 };
            return true;
        }

        public override bool InsureClientRegisterOTPParameters(ref OrderApi.ClientRegisterOTPParameters parameters)
        {
            parameters = parameters ?? new ClientRegisterOTPParameters();
            return true;
        }

        public override async Task<ClientLoginResult> ClientLogin(OrderApi.ClientLoginParameters parameters, CancellationToken? token)
        {
            // usepassword defaults to true when the parameters are not this implementation's own
            // type.
            var result = await clientRequest<ClientLoginResultImplementation>("login", new JObject
            {
                ["phone"] = parameters?.PhoneNumber,
                ["password"] = parameters?.Password,
                ["usepassword"] = (parameters as ClientLoginParameters)?.DoUsePassword ?? true
            }, token);
            // clientRequest has just refreshed ClientId from this answer, or kept the earlier
            // value if the answer had none.
            if (result.IsOk)
                result.ClientId = ClientId;
            return result;
        }

        public override Task<ClientRegisterResult> ClientRegister(ClientRegisterParameters parameters, CancellationToken? token) =>
            clientRequest<ClientRegisterResult>("register", new JObject { ["phone"] = parameters?.PhoneNumber }, token);

        public override async Task<ClientRegisterOTPResult> ClientRegisterOTP(OrderApi.ClientRegisterOTPParameters parameters, CancellationToken? token)
        {
            // finish defaults to false when the parameters are not this implementation's own type.
            var result = await clientRequest<ClientRegisterOTPResultImplementation>("registerotp", new JObject
            {
                ["phone"] = parameters?.PhoneNumber,
                ["otp"] = parameters?.OTP,
                ["password"] = parameters?.Password,
                ["name"] = parameters?.Name,
                ["finish"] = (parameters as ClientRegisterOTPParameters)?.DoFinishRegister ?? false
            }, token);
            if (result.IsOk)
                result.ClientId = ClientId;
            return result;
        }

        public override Task<ClientRecoverLoginDataResult> ClientRecoverLoginData(ClientRecoverLoginDataParameters parameters, CancellationToken? token) =>
            clientRequest<ClientRecoverLoginDataResult>("recover", new JObject { ["phone"] = parameters?.PhoneNumber }, token);

        public override async Task<ClientRecoverLoginDataOTPResult> ClientRecoverLoginDataOTP(ClientRecoverLoginDataOTPParameters parameters, CancellationToken? token)
        {
            var result = await clientRequest<ClientRecoverLoginDataOTPResultImplementation>("recoverotp", new JObject
            {
                ["phone"] = parameters?.PhoneNumber,
                ["otp"] = parameters?.OTP,
                ["password"] = parameters?.Password
            }, token);
            if (result.IsOk)
                result.ClientId = ClientId;
            return result;
        }

        /// <summary>
        /// Changing login data is a client call: the saved phone and password authenticate it, and
        /// the new phone goes in "newphone".
        /// </summary>
        public override Task<ClientChangeLoginDataResult> ClientChangeLoginData(ClientChangeLoginDataParameters parameters, CancellationToken? token) =>
            clientRequest<ClientChangeLoginDataResult>("change", new JObject { ["newphone"] = parameters?.PhoneNumber }, token, true);

        public override async Task<ClientChangeLoginDataOTPResult> ClientChangeLoginDataOTP(ClientChangeLoginDataOTPParameters parameters, CancellationToken? token)
        {
            var result = await clientRequest<ClientChangeLoginDataOTPResult>("changeotp", new JObject
            {
                ["newphone"] = parameters?.PhoneNumber,
                ["otp"] = parameters?.OTP,
                ["newpassword"] = parameters?.Password
            }, token, true);
            if (result.IsOk)
            {
                // Preferences change only after success, so the OTP request itself was
                // authenticated with the old credentials. The saved phone becomes the one the
                // server sent back, and an empty new password leaves the saved password as it was.
                App.Current.Preferences.PhoneNumber = result.PhoneNumber;
                if (!string.IsNullOrEmpty(parameters?.Password))
                    App.Current.Preferences.Password = parameters.Password;
            }
            return result;
        }

        #endregion

        #region order requests

        private static JObject serialize(Models.Order.Order order)
        {
            var points = new JArray();
            foreach (var point in order.PointList)
            {
                object serializeObject = null;
                // The return value is ignored: a point that produced nothing still appears, as an
                // object that holds only "point".
                point.Serialize(ref serializeObject, true);
                var json = serializeObject as JObject ?? new JObject();
                // JObject.FromObject follows Point's opt-in attributes, so this holds Id, Place,
                // BuildingPlace, Section and the explicit Location.
                json["point"] = JObject.FromObject(point);
                points.Add(json);
            }

            JObject payment = null;
            // Without a payment, the key is sent as JSON null.
            order.Payment?.Serialize(ref payment);

            // A null car type, key or datetime is also sent as JSON null. The datetime uses the
            // invariant culture, so its separators do not follow the device locale.
            return new JObject
            {
                ["points"] = points,
                ["cartype"] = order.CarType?.Key?.ToString(),
                ["parameters"] = new JArray(order.ParameterSet.Select(parameter => parameter.ToString())),
                ["datetime"] = order.Datetime?.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture),
                ["idletime"] = order.IdleTime,
                ["notes"] = order.Notes,
                ["payment"] = payment,
                ["order"] = JObject.FromObject(order)
            };
        }

        /// <summary>
        /// Copies the answer into the result according to the result's runtime type: cost and
        /// currency always, the creation fields for OrderCreateResult, and the tracking fields for
        /// OrderStatusResult. Error results arrive with null JSON and are returned unchanged.
        /// </summary>
        private static T fill<T>(T result, JObject json) where T : OrderResult
        {
            if (json == null)
                return result;

            result.Cost = getDouble(json, "cost");
            result.Currency = getString(json, "currency");
            if (result is OrderCreateResult createResult)
            {
                createResult.Id = getString(json, "id");
                createResult.FindCarTimeout = getSeconds(json, "findcartimeout");
                createResult.FindCarDelay = getSeconds(json, "findcardelay");
            }
            if (result is OrderStatusResult statusResult)
            {
                // The integer code is cast straight to OrderStatus; a missing code stays null.
                statusResult.ClosedStatus = (OrderStatus?)getInteger(json, "closedstatus");
                statusResult.CarData = getString(json, "cardata");
                // Each phone token is taken in its string form; if there is no array, the list
                // stays null.
                statusResult.DriverPhoneNumbers = (get(json, "driverphonenumbers") as JArray)?.Select(phone => phone.ToString()).ToList();
                statusResult.ServeDateTime = getDateTime(json, "servedatetime");
                statusResult.TakeOutPassengersDateTime = getDateTime(json, "takeoutpassengersdatetime");
                statusResult.WithPassengersDateTime = getDateTime(json, "withpassengersdatetime");
                statusResult.ArrivedDateTime = getDateTime(json, "arriveddatetime");
                statusResult.ClosedDateTime = getDateTime(json, "closeddatetime");
                var location = get(json, "driverlatestlocation");
                // The driver location is set only when both coordinates parse; bearing and time
                // are optional.
                if (getDouble(location, "latitude") is double latitude && getDouble(location, "longitude") is double longitude)
                    statusResult.DriverLatestLocation = new DriverLocation(latitude, longitude)
                    {
                        Bearing = (float?)getDouble(location, "bearing"),
                        Datetime = getDateTime(location, "datetime")
                    };
            }
            return result;
        }

        private async Task<T> orderRequest<T>(string call, JObject body, CancellationToken? token) where T : OrderResult, new()
        {
            var (result, json) = await httpRequest<T>(call, body, token);
            return fill(result, json);
        }

        public override Task<OrderResult> Calculate(Models.Order.Order order, CancellationToken? token) =>
            orderRequest<OrderResult>("calculate", serialize(order), token);

        public override Task<OrderCreateResult> Create(Models.Order.Order order, CancellationToken? token) =>
            orderRequest<OrderCreateResult>("create", serialize(order), token);

        /// <summary>
        /// The same body as create, plus "additionalcost"; a null amount is sent as JSON null.
        /// </summary>
        public override Task<OrderCreateResult> Repeat(Models.Order.Order order, double? additionalCost, CancellationToken? token)
        {
            var body = serialize(order);
            body["additionalcost"] = additionalCost;
            return orderRequest<OrderCreateResult>("repeat", body, token);
        }

        /// <summary>
        /// Only the order id and the additional cost are sent; a null order sends a null id.
        /// </summary>
        public override Task<OrderStatusResult> Status(Models.Order.Order order, double? additionalCost, CancellationToken? token) =>
            orderRequest<OrderStatusResult>("status", new JObject { ["id"] = order?.Id, ["additionalcost"] = additionalCost }, token);

        /// <summary>
        /// Close and rating answers carry nothing beyond the envelope, so only the result is
        /// returned.
        /// </summary>
        public override async Task<AsyncResult> Close(Models.Order.Order order, CancellationToken? token) =>
            (await httpRequest<AsyncResult>("close", new JObject { ["id"] = order?.Id }, token)).result;

        public override async Task<AsyncResult> SendRating(Models.Order.Order order, float rating, string comment, bool wasChanged, CancellationToken? token) =>
            (await httpRequest<AsyncResult>("rating", new JObject { ["id"] = order?.Id, ["rating"] = rating, ["comment"] = comment, ["changed"] = wasChanged }, token)).result;

        #endregion

        #region client history requests

        public override async Task<ClientOrderListResult> GetOrderList(int offset, int limit, bool? isOnlyOpen, CancellationToken? token)
        {
            // Offset and limit are sent as given, and a null isOnlyOpen is sent as JSON null.
            var (result, json) = await httpRequest<ClientOrderListResult>("orders", new JObject { ["offset"] = offset, ["limit"] = limit, ["open"] = isOnlyOpen }, token);
            if (json != null)
                result.OrderList = (get(json, "orders") as JArray ?? new JArray()).Select(item =>
                {
                    // The item's own stored order JSON is rebuilt as the list item, or an empty
                    // item is used when there is none. Then the id, creation time and status from
                    // the answer are laid over it.
                    var order = (get(item, "order") as JObject)?.ToObject<ClientOrderListResultItem>() ?? new ClientOrderListResultItem();
                    order.Id = getString(item, "id");
                    order.CreatedDatetime = getDateTime(item, "created");
                    // Status fields are filled into a new success result, so an item's status is
                    // null only when its answer has no status object.
                    order.StatusResult = get(item, "status") is JObject status ? fill(AsyncResult.CreateSuccess<OrderStatusResult>(), status) : null;
                    return order;
                }).ToList();
            return result;
        }

        public override async Task<ClientPlaceListResult> GetPopularPlaceList(int limit, CancellationToken? token)
        {
            var (result, json) = await httpRequest<ClientPlaceListResult>("places", new JObject { ["limit"] = limit }, token);
            // Missing "places" gives an empty list. Each place is read as a Point and copied into
            // a new one with only Place and BuildingPlace. The copy therefore takes a new Id from
            // the sequence (Point equality is by Id) and drops the stored Section and explicit
            // Location.
            if (json != null)
                result.PlaceList = (get(json, "places") as JArray ?? new JArray())
                    .Select(item => item.ToObject<Point>())
                    .Select(point => new Point { Place = point.Place, BuildingPlace = point.BuildingPlace })
                    .ToList();
            return result;
        }

        #endregion

        #region address engine

        public Task<EngineSuggestionListAsyncResult> GetAutocompleteSuggestionListAsync(string text, Point parentPoint, ILocationPosition orderLocation, CancellationToken? token)
        {
            var parentPlace = parentPoint?.Place;
            // The street id comes from the first address helper of the parent's place and is sent
            // as "streetid"; it is null when there is no such helper.
            var streetId = parentPlace?.NativePlaceList.OfType<GeoAddressHelper>().FirstOrDefault()?.Address?.StreetId;
            var body = new JObject { ["text"] = text, ["streetid"] = streetId };
            // Coordinates are added only for an order location that is present and valid.
            if (orderLocation != null && orderLocation.IsValid)
            {
                body["latitude"] = orderLocation.Latitude;
                body["longitude"] = orderLocation.Longitude;
            }
            // Results are nested under the parent place only when a street id was found; otherwise
            // they become top-level places.
            return getSuggestionList("autocomplete", body, streetId == null ? null : parentPlace, token);
        }

        /// <summary>
        /// A null position sends null coordinates instead of failing in the app.
        /// </summary>
        public Task<EngineSuggestionListAsyncResult> GetSuggestionListFromPositionAsync(ILocationPosition position, CancellationToken? token) =>
            getSuggestionList("geocode", new JObject { ["latitude"] = position?.Latitude, ["longitude"] = position?.Longitude }, null, token);

        private async Task<EngineSuggestionListAsyncResult> getSuggestionList(string call, JObject body, Place parentPlace, CancellationToken? token)
        {
            // Address calls are sent without the saved credentials.
            var (result, json) = await httpRequest<EngineSuggestionListAsyncResult>(call, body, token, false);
            if (json != null)
                result.SuggestionList = (get(json, "places") as JArray ?? new JArray()).Select(item =>
                {
                    // Each address becomes a place wrapped in its helper. Under a parent it
                    // becomes the point's building place, and the parent stays as its street
                    // place.
                    var place = Place.Create(new GeoAddressHelper(item.ToObject<GeoAddress>()));
                    return parentPlace == null ? new Point { Place = place } : new Point { Place = parentPlace, BuildingPlace = place };
                }).ToList();
            return result;
        }

        #endregion
    }
}
