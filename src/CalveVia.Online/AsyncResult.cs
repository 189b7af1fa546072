/*
 * Uniform result for asynchronous operations: either success, or an error carrying user and
 * developer messages, an optional code string and network details. The static factories build any
 * subclass that has a parameterless constructor, so typed results share the same error fields.
 */
using Android.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Net;
using System.Net.Http;

namespace CalveVia.Online
{
	[JsonObject(MemberSerialization.OptIn)]
	public class AsyncResult : Java.Lang.Object
	{
		[JsonProperty]
		public bool IsOk { get; set; }

		[JsonProperty]
		public string Message { get; set; }

		[JsonProperty]
		public string DeveloperMessage { get; set; }

		[JsonProperty]
		public string CodeString { get; set; }

		/// <summary>
		/// True for non-local errors that are either not network errors or are network errors with
		/// an HTTP status. A network error without a status is not external. It is also true on
		/// success, because both flags default to false.
		/// </summary>
		public bool IsExternalError { get { return !IsLocalError && (!IsNetworkError || NetworkStatusCode.HasValue); } }

		[JsonProperty]
		public bool IsLocalError { get; set; }

		[JsonProperty]
		public bool IsNetworkError { get; set; }

		[JsonConverter(typeof(StringEnumConverter))]
		public HttpStatusCode? NetworkStatusCode { get; set; }

		public string NetworkStatusMessage { get; set; }


		public static AsyncResult CreateSuccess()
		{
			return CreateSuccess<AsyncResult>();
		}

		public static TResult CreateSuccess<TResult>() where TResult : AsyncResult, new()
		{
			return new TResult() { IsOk = true };
		}

		public static AsyncResult CreateError(string codeString = null, string message = null, string developerMessage = null, bool isNetworkError = false, HttpStatusCode? networkStatusCode = null, string networkStatusMessage = null, bool isLocalError = false)
		{
			return CreateError<AsyncResult>(codeString, message, developerMessage, isNetworkError, networkStatusCode, networkStatusMessage, isLocalError);
		}

		public static TResult CreateError<TResult>(string codeString = null, string message = null, string developerMessage = null, bool isNetworkError = false, HttpStatusCode? networkStatusCode = null, string networkStatusMessage = null, bool isLocalError = false) where TResult : AsyncResult, new()
		{
			return new TResult()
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
		}

		public static TResult CreateError<TResult>(AsyncResult result) where TResult : AsyncResult, new()
		{
			// Returns the same instance when it already is a TResult. Otherwise it copies the
			// error fields into a new TResult with IsOk false, and a null input gives an error
			// with every field empty.
			var newResult = result as TResult;

			if (newResult == null)
				newResult = CreateError<TResult>(
					result?.CodeString,
					result?.Message,
					result?.DeveloperMessage,
					isNetworkError: result?.IsNetworkError ?? false,
					networkStatusCode: result?.NetworkStatusCode,
					networkStatusMessage: result?.NetworkStatusMessage,
					isLocalError: result?.IsLocalError ?? false
				);

			return newResult;
		}
	}
}
