/*
 * Carries the outcome of an asynchronous client call as a JSON object: a success flag, an error
 * code, messages, and flags saying where an error arose. Static factories build success or error
 * instances, and their generic forms let derived result types be created through their
 * parameterless constructors. The converting CreateError reuses a result already of the target
 * type and otherwise copies its error fields into a new one.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalveVia.Client
{
    /// <summary>
    /// With opt-in serialization only members marked with JsonProperty are written;
    /// NetworkStatusMessage and the computed IsExternalError have none.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AsyncResult
    {
        [JsonProperty]
        public bool IsOk
        {
            get;
            set;
        }

        [JsonProperty]
        public String Message
        {
            get;
            set;
        }

        [JsonProperty]
        public String DeveloperMessage
        {
            get;
            set;
        }

        [JsonProperty]
        public String CodeString
        {
            get;
            set;
        }

        /// <summary>
        /// A network error counts as external only once a status code arrived: IsNetworkError true
        /// with no code gives false, while the same with code 500 gives true; a non-local,
        /// non-network error is always external.
        /// </summary>
        public bool IsExternalError => !IsLocalError && (!IsNetworkError || NetworkStatusCode.HasValue);

        [JsonProperty]
        public bool IsLocalError
        {
            get;
            set;
        }

        [JsonProperty]
        public bool IsNetworkError
        {
            get;
            set;
        }

        /// <summary>
        /// Serializes the status as its enum name, so 404 is written as "NotFound".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public HttpStatusCode? NetworkStatusCode
        {
            get;
            set;
        }

        public String NetworkStatusMessage
        {
            get;
            set;
        }


        public static AsyncResult CreateSuccess()
        {
            return CreateSuccess<AsyncResult>();
        }

        /// <summary>
        /// Only IsOk is set; every other member keeps its default from the new() constructor.
        /// </summary>
        public static TResult CreateSuccess<TResult>() where TResult : AsyncResult, new()
        {
            var asyncResult = new TResult
            {
                IsOk = true
            };

            return asyncResult;
        }

        public static AsyncResult CreateError(
            string codeString = null, string message = null, string developerMessage = null,
            bool isNetworkError = false, HttpStatusCode? networkStatusCode = null, string networkStatusMessage = null,
            bool isLocalError = false)
        {
            return CreateError<AsyncResult>(
                codeString, message, developerMessage,
                isNetworkError, networkStatusCode, networkStatusMessage,
                isLocalError);
        }

        public static TResult CreateError<TResult>(
            string codeString = null, string message = null, string developerMessage = null,
            bool isNetworkError = false, HttpStatusCode? networkStatusCode = null, string networkStatusMessage = null,
            bool isLocalError = false)
            where TResult : AsyncResult, new()
        {
            var asyncResult = new TResult
            {
                IsOk = false,
                CodeString = codeString,
                Message = message,
                DeveloperMessage = developerMessage,
                IsNetworkError = isNetworkError,
                NetworkStatusCode = networkStatusCode,
                NetworkStatusMessage = networkStatusMessage,
                IsLocalError = isLocalError
            };

            return asyncResult;
        }

        /// <summary>
        /// A result already of type TResult is returned as the same instance, unchanged even if
        /// IsOk is true; a null result yields a new error with null strings and false flags.
        /// </summary>
        public static TResult CreateError<TResult>(AsyncResult result) where TResult : AsyncResult, new()
        {
            var asyncResult = result as TResult;

            if (asyncResult == null)
            {
                var codeString = result?.CodeString;
                var message = result?.Message;
                var isNetworkError = result?.IsNetworkError ?? false;
                var networkStatusCode = result?.NetworkStatusCode;
                var networkStatusMessage = result?.NetworkStatusMessage;
                var isLocalError = result?.IsLocalError ?? false;

                asyncResult = CreateError<TResult>(
                    codeString, message, result?.DeveloperMessage,
                    isNetworkError, networkStatusCode, networkStatusMessage,
                    isLocalError);
            }

            return asyncResult;
        }
    }
}
