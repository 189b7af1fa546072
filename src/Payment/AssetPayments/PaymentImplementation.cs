/*
 * Implements IPayment for AssetPayments in three parts: it reads gateway settings from JSON, asks
 * the user to approve a test authorization before collecting card details, and provides
 * JSON-over-HTTP helpers. ParseSettings fills the Key, ProcessingId, currency, URL and
 * test-transaction properties, and AddCard later uses TestTransactionAmount and DefaultCurrency in
 * its confirmation text. AddCard turns Android callbacks into a Task by sharing one
 * TaskCompletionSource among the dialog buttons, a dismiss listener and the card-entry screen.
 * Every path completes it through TrySet methods, so the first path to finish decides the result.
 * The httpRequest pair returns a tuple whose first item is null when no error occurred.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Threading;

using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using System.Linq;
using Plugin.CurrentActivity;

using Android.App;
using Android.Support.V7.App;
using Android.Content;

namespace CalveVia.Client.Payment.AssetPayments
{
    public class PaymentImplementation : IPayment
    {
        public const String TypeStringName = "AssetPayments";

        public string Key { get; set; }
        public int? ProcessingId { get; set; }
        public string DefaultCurrency { get; set; }
        public string TransactionCallbackURL { get; set; }
        public string TransactionRequestURL { get; set; }
        public decimal? TestTransactionAmount { get; set; }
        public string TestTransactionCustomInfo { get; set; }

        public static string DefaultReturnURL = "http://127.0.0.1:8080/calvevia";

        /// <summary>
        /// Builds a placeholder e-mail address from the client id and the digits of the stored
        /// phone number.
        /// </summary>
        public static string generateEmail()
        {
            // This is null unless the configured order API is the CalveVia implementation, and in
            // that case the id segment is dropped.
            int? clientId = (App.Current.Configuration.OrderApi as OrderApi.CalveVia.OrderApiImplementation)?.ClientId;
            // Only digits survive, so "+38 (050) 123" becomes "38050123".
            var phoneNumber = string.Concat(App.Current.Preferences.PhoneNumber.Where(c => Char.IsDigit(c)));
            // With id 42 and those digits, the local part is "client.42.38050123". With neither
            // value it is just "client".
            return string.Format("client{0}{1}@test.com", clientId.HasValue ? $".{clientId.Value}" : "", !string.IsNullOrEmpty(phoneNumber) ? $".{phoneNumber}" : "");
        }
        public override async Task<AddCardResult> AddCard(CancellationToken? token)
        {
            // The token is checked only here. Once the dialog is showing, it no longer affects the
            // outcome.
            token?.ThrowIfCancellationRequested();

            var context = ua.com.calvevia.online.PlatformUtilities.Context;
            // Without a context no dialog can be shown, so the method returns an error result at
            // once.
            if(context == null)
            {
                return AsyncResult.CreateError<AddCardResult>(null, App.Current.TranslateEngine.GetString("Unknown error"), "no activity");
            }
            
            // This single completion source is the only channel through which the dialog, the
            // listener and the card screen report back.
            var tcs = new TaskCompletionSource<AddCardResult>();
            var dialogDismissListener = new AddCardOnDismissListener(tcs);
            // The dialog is cancelable, so the back key or a tap outside dismisses it without a
            // button press, and the listener then cancels the task.
            new Android.App.AlertDialog.Builder(context)
                .SetCancelable(true)
                .SetMessage(string.Format(App.Current.TranslateEngine.GetString("In order to verify your card it will be authorized for an amount of {0}. That amount will be refunded after the successful authorization. Continue?", "Payment method.Card"), $"{TestTransactionAmount} {DefaultCurrency}"))
                .SetNegativeButton(App.Current.TranslateEngine.GetString("No"), (sender, args) => { dialogDismissListener.IsButtonPressed = true; tcs.TrySetCanceled(); })
                .SetPositiveButton(App.Current.TranslateEngine.GetString("Yes"), (sender, args) => { dialogDismissListener.IsButtonPressed = true; onWarningDialogPositiveButtonClicked(tcs); } )
                .SetOnDismissListener(dialogDismissListener)
                .Show();

            try
            {
                // The await ends when any of the callbacks completes the task.
                return await tcs.Task;
            }
            catch(OperationCanceledException e)
            {
                return AsyncResult.CreateError<AddCardResult>(null, App.Current.TranslateEngine.GetString("Unknown error"), e.Message);
            }
        }
        /// <summary>
        /// Derives from Java.Lang.Object so Android can call it as a dialog dismiss listener.
        /// </summary>
        private class AddCardOnDismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener
        {
            private TaskCompletionSource<AddCardResult> tcs;
            public AddCardOnDismissListener(TaskCompletionSource<AddCardResult> tcs)
            {
                this.tcs = tcs;
            }
            /// <summary>
            /// A dismissal without a prior button click counts as a user cancel.
            /// </summary>
            public void OnDismiss(IDialogInterface dialog)
            {
                if (!IsButtonPressed)
                {
                    tcs?.TrySetCanceled();
                }
            }
            /// <summary>
            /// Set by the button handlers before the dismiss callback runs.
            /// </summary>
            public bool IsButtonPressed { get; set; }
        }

        /// <summary>
        /// An async void method that AddCard does not await. Its outcome reaches AddCard only
        /// through the completion source passed in.
        /// </summary>
        private async void onWarningDialogPositiveButtonClicked(TaskCompletionSource<AddCardResult> tcs)
        {
            var vm = new ViewModels.Payment.AssetPayments.AddCardViewViewModel();
            // Opens the card entry view with its request code and waits for a success flag and the
            // entered card.
            var (Result, CardInfo) = await Views.Utilities.ShowViewForResult<Views.Payment.AssetPayments.AddCardView, ViewModels.Payment.AssetPayments.AddCardViewViewModel, OrderPaymentModeCard>(vm, Views.Payment.AssetPayments.AddCardView.REQUEST_CODE);
            if (!Result)
            {
                // When the view ends without success, the task is cancelled, and AddCard reports
                // this as an error result.
                tcs.TrySetCanceled();
                return;
            }
            if(CardInfo == null)
            {
                tcs.TrySetResult(AsyncResult.CreateError<AddCardResult>(null, App.Current.TranslateEngine.GetString("Unknown error"), "card info is null"));
                return;
            }
            // Any exception while building the success result is reported as a parse error result.
            // Otherwise it would escape the async void method.
            try
            {
                var res = AsyncResult.CreateSuccess<AddCardResult>();
                res.Card = CardInfo;
                tcs.TrySetResult(res);
            }
            catch (Exception e)
            {
                tcs.TrySetResult(AsyncResult.CreateError<AddCardResult>(null, string.Format(App.Current.TranslateEngine.GetString("Parse error: {0}"), e.Message), null));
                return;
            }
        }
        

        public Task<(AsyncResult result, TResponse model)> httpRequest<TResponse>(string url, BaseRequest request, System.Threading.CancellationToken? token)
            where TResponse: class
        {
            // Serializes the request to UTF-8 JSON, omits null members, and POSTs it through the
            // general overload.
            return httpRequest<TResponse>(url,  System.Net.Http.HttpMethod.Post, new StringContent(Json.Utilities.SerializeObject(request, Newtonsoft.Json.NullValueHandling.Ignore), Encoding.UTF8, "application/json"), token);
        }
        /// <summary>
        /// A null first item means success. (null, model) carries the parsed body, and (null, null)
        /// means the body was empty or the JSON literal null.
        /// </summary>
        public async Task<(AsyncResult result, TResponse model)> httpRequest<TResponse>(string url, System.Net.Http.HttpMethod method, HttpContent postContent, System.Threading.CancellationToken? token)
            where TResponse: class
        {
            // Each call creates its own client with a 10 second timeout.
            var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            var httpRequestMessage = new HttpRequestMessage(method, url);
            // A null content sends a request without a body, for example a GET.
            if (postContent != null)
            {
                httpRequestMessage.Content = postContent;
            }
            System.Net.Http.HttpResponseMessage httpResponse = null;
            string rawContent;
            try
            {
                // A null token becomes CancellationToken.None, so the send can still end through
                // the timeout.
                httpResponse = await client.SendAsync(httpRequestMessage, token?? System.Threading.CancellationToken.None);
            }
            catch (HttpRequestException e)
            {
                Utilities.Debug.WriteLine(this, null, $"exception:message={e?.Message},stackTrace=[{e?.StackTrace?.ToString()}]", "httpRequest");
                return (AsyncResult.CreateError(null, string.Format(App.Current.TranslateEngine.GetString("Network error: {0}"), e.Message), null, true), (null));
            }
            catch (Exception e)
            {
                Utilities.Debug.WriteLine(this, null, $"exception:message={e?.Message},stackTrace=[{e?.StackTrace?.ToString()}]", "httpRequest");
                return (AsyncResult.CreateError(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), e.Message), null, true), (null));
            }
            // A cancellation after the response arrived is not caught here. It reaches the caller
            // as OperationCanceledException.
            token?.ThrowIfCancellationRequested();
            if (!httpResponse.IsSuccessStatusCode)
            {
                // Any non-success status becomes an error result that carries the status code and
                // reason phrase, with no model.
                return (AsyncResult.CreateError(null, null, null, isNetworkError: true, httpResponse.StatusCode, httpResponse.ReasonPhrase), null);
            }
            rawContent = await httpResponse.Content.ReadAsStringAsync();
            token?.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(rawContent))
            {
                return (null, null);
            }
            try
            {
                // A body of "null" deserializes to null and returns (null, null). Malformed JSON
                // falls to the parse-error branch.
                var response = JsonConvert.DeserializeObject<TResponse>(rawContent);

                if (response == null)
                {
                    return (null, null);
                }
                return (null, response);
            }
            catch (Exception e)
            {
                return (AsyncResult.CreateError(null, string.Format(App.Current.TranslateEngine.GetString("Parse error: {0}"), e.Message), null), null);
            }
        }

        /// <summary>
        /// Returns true when the required settings are present after parsing. Properties are never
        /// reset, so values from earlier calls persist.
        /// </summary>
        public override bool ParseSettings(JToken jToken)
        {
            if (jToken == null)
            {
                return false;
            }
            switch (jToken.Type)
            {
                // Each element is parsed in turn, and later elements overwrite values set by
                // earlier ones. The array counts as valid if any element yields a complete set.
                case Newtonsoft.Json.Linq.JTokenType.Array:
                    var result = false;
                    foreach (var value in (jToken as JArray))
                    {
                        result |= ParseSettings(value);
                    }
                    return result;
                // Keys match without regard to case. Unknown keys are ignored.
                case Newtonsoft.Json.Linq.JTokenType.Object:
                    foreach (var pair in (jToken as JObject))
                    {
                        var key = pair.Key;
                        if (key.Equals("Key", StringComparison.OrdinalIgnoreCase))
                        {
                            string value = null;
                            // When the helper cannot parse the value, the previous Key is kept.
                            if (Json.Utilities.ParseString(pair.Value, ref value))
                            {
                                Key = value;
                            }
                            continue;
                        }
                        if (key.Equals("ProcessingId", StringComparison.OrdinalIgnoreCase))
                        {
                            int? value = null;
                            if (Json.Utilities.ParseInteger(pair.Value, ref value))
                            {
                                ProcessingId = value;
                            }
                            continue;
                        }
                        if (key.Equals("DefaultCurrency", StringComparison.OrdinalIgnoreCase))
                        {
                            string value = null;
                            if (Json.Utilities.ParseString(pair.Value, ref value))
                            {
                                DefaultCurrency = value;
                            }
                            continue;
                        }
                        if (key.Equals("TransactionCallbackURL", StringComparison.OrdinalIgnoreCase))
                        {
                            string value = null;
                            if (Json.Utilities.ParseString(pair.Value, ref value))
                            {
                                TransactionCallbackURL = value;
                            }
                            continue;
                        }
                        if (key.Equals("TransactionRequestURL", StringComparison.OrdinalIgnoreCase))
                        {
                            string value = null;
                            if (Json.Utilities.ParseString(pair.Value, ref value))
                            {
                                TransactionRequestURL = value;
                            }
                            continue;
                        }
                        if (key.Equals("TestTransactionAmount", StringComparison.OrdinalIgnoreCase))
                        {
                            double? value = null;
                            if (Json.Utilities.ParseDouble(pair.Value, ref value))
                            {
                                // The parsed double is stored as a decimal.
                                TestTransactionAmount = (decimal)value.Value;
                            }
                            continue;
                        }
                        if (key.Equals("TestTransactionCustomInfo", StringComparison.OrdinalIgnoreCase))
                        {
                            string value = null;
                            if (Json.Utilities.ParseString(pair.Value, ref value))
                            {
                                TestTransactionCustomInfo = value;
                            }
                            continue;
                        }
                    }
                    // TestTransactionAmount and TestTransactionCustomInfo are optional. The other
                    // five settings are all required.
                    return !string.IsNullOrEmpty(Key) && ProcessingId.HasValue && !string.IsNullOrEmpty(DefaultCurrency) && !string.IsNullOrEmpty(TransactionCallbackURL) && !string.IsNullOrEmpty(TransactionRequestURL);
                // A string token is treated as embedded JSON. For example, "{\"Key\":\"k\"}" is
                // parsed and then handled as an object.
                case Newtonsoft.Json.Linq.JTokenType.String:
                    try
                    {
                        return ParseSettings(JToken.Parse((string)jToken));
                    }
                    catch (Exception) { }
                    // A string that is not valid JSON yields false and changes no setting.
                    return false;
                default:
                    return false;
            }
        }
    }
}
