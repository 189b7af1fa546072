/*
 * Abstract order API that concrete backends subclass. The abstract async methods cover settings,
 * the client login, register, recover and change flows (each with a plain step and an OTP step),
 * and the order calls: calculate, create, close, status, repeat, order list and popular places.
 * Every one of these methods takes a nullable cancellation token. Virtual helpers come in two
 * kinds. The Insure and Fill methods guarantee that a parameter object exists before a caller
 * fills it. The SaveClientData overloads copy the phone number, password and, for registration,
 * the name into the shared App.Parameters store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using CalveVia.Online.Json;
using CalveVia.Online.Payment;

namespace CalveVia.Online.OrderApi {
    public abstract class IOrderApi {
        /// <summary>
        /// Backing field for ApiUrl; subclasses read it through the protected getter.
        /// </summary>
        private string apiUrl;
        /// <summary>
        /// Default list with one OrderCarType per DefaultKey enum value; subclasses may override it
        /// with their own list.
        /// </summary>
        public virtual IEnumerable<OrderCarType> AvailableCarTypes => _defaultArrayAvailableCarTypes;
        /// <summary>
        /// Holds a deferred LINQ query, so every enumeration calls GetDefault again for each key.
        /// </summary>
        private IEnumerable<OrderCarType> _defaultArrayAvailableCarTypes = Enum.GetValues(typeof(OrderCarType.DefaultKey)).Cast<OrderCarType.DefaultKey>().Select(key => OrderCarType.GetDefault(key));
        public virtual IEnumerable<OrderParameter> AvailableParameters => _defaultArrayAvailableParameters;
        /// <summary>
        /// Default parameters: every value of the OrderParameter enum, also enumerated lazily.
        /// </summary>
        private IEnumerable<OrderParameter> _defaultArrayAvailableParameters = Enum.GetValues(typeof(OrderParameter)).Cast<OrderParameter>();
        /// <summary>
        /// Outside code can set the URL, but only subclasses can read it.
        /// </summary>
        public string ApiUrl { protected get => apiUrl; set => apiUrl = value; }

        /// <summary>
        /// Clears only the stored password; the phone number and username stay in App.Parameters.
        /// </summary>
        public virtual bool ClearClientData() {
            App.Parameters.Password = null;

            return true;
        }

        /// <summary>
        /// Keeps phoneNumber when it is already non-empty, so a number from the result wins;
        /// otherwise it takes the number from the parameters. Returns whether a non-empty number is
        /// now held. For example, a null result number with parameters "123" gives "123" and true;
        /// both empty gives false.
        /// </summary>
        private bool getClientParametersPhoneNumber(IClientParameters parameters, ref string phoneNumber) {
            if (!string.IsNullOrEmpty(phoneNumber))
                return true;

            phoneNumber = parameters?.PhoneNumber;

            return !string.IsNullOrEmpty(phoneNumber);
        }

        /// <summary>
        /// Replaces a null reference with a fresh instance so callers can set fields on it; the
        /// base version always returns true.
        /// </summary>
        public virtual bool InsureClientLoginParameters(ref ClientLoginParameters parameters) {
            parameters = parameters ?? new ClientLoginParameters();

            return true;
        }

        /// <summary>
        /// The base version only makes sure the object exists; overrides can add stored data to it.
        /// </summary>
        public virtual bool FillClientLoginParameters(ref ClientLoginParameters parameters) {
            return InsureClientLoginParameters(ref parameters);
        }

        /// <summary>
        /// Stores the phone number only when the result or the parameters supply one. The password
        /// is stored only when non-empty, so an empty password never wipes a saved one.
        /// </summary>
        public virtual bool SaveClientData(ClientLoginParameters parameters, ClientLoginResult result) {
            var phoneNumber = result?.PhoneNumber;

            if (getClientParametersPhoneNumber(parameters, ref phoneNumber)) {
                App.Parameters.PhoneNumber = phoneNumber;
            }

            if (!string.IsNullOrEmpty(parameters?.Password)) {
                App.Parameters.Password = parameters?.Password;
            }

            return true;
        }

        /// <summary>
        /// Same null-to-new pattern as the login parameters, here for registration.
        /// </summary>
        public virtual bool InsureClientRegisterParameters(ref ClientRegisterParameters parameters) {
            parameters = parameters ?? new ClientRegisterParameters();

            return true;
        }

        /// <summary>
        /// Same null-to-new pattern, here for OTP registration parameters.
        /// </summary>
        public virtual bool InsureClientRegisterOTPParameters(ref ClientRegisterOTPParameters parameters) {
            parameters = parameters ?? new ClientRegisterOTPParameters();

            return true;
        }

        /// <summary>
        /// Works like the login overload but also sets Username unconditionally, so a null Name or
        /// null parameters clears the stored username.
        /// </summary>
        public virtual bool SaveClientData(ClientRegisterOTPParameters parameters, ClientRegisterOTPResult result) {
            var phoneNumber = result?.PhoneNumber;

            if (getClientParametersPhoneNumber(parameters, ref phoneNumber)) {
                App.Parameters.PhoneNumber = phoneNumber;
            }

            if (!string.IsNullOrEmpty(parameters?.Password)) {
                App.Parameters.Password = parameters?.Password;
            }

            App.Parameters.Username = parameters?.Name;

            return true;
        }

        /// <summary>
        /// Same null-to-new pattern, here for recovery parameters.
        /// </summary>
        public virtual bool InsureClientRecoverLoginDataParameters(ref ClientRecoverLoginDataParameters parameters) {
            parameters = parameters ?? new ClientRecoverLoginDataParameters();

            return true;
        }

        /// <summary>
        /// Same null-to-new pattern, here for OTP recovery parameters.
        /// </summary>
        public virtual bool InsureClientRecoverLoginDataOTPParameters(ref ClientRecoverLoginDataOTPParameters parameters) {
            parameters = parameters ?? new ClientRecoverLoginDataOTPParameters();

            return true;
        }

        /// <summary>
        /// Same steps as the login overload; the username is left untouched.
        /// </summary>
        public virtual bool SaveClientData(ClientRecoverLoginDataOTPParameters parameters, ClientRecoverLoginDataOTPResult result) {
            var phoneNumber = result?.PhoneNumber;

            if (getClientParametersPhoneNumber(parameters, ref phoneNumber)) {
                App.Parameters.PhoneNumber = phoneNumber;
            }

            if (!string.IsNullOrEmpty(parameters?.Password)) {
                App.Parameters.Password = parameters?.Password;
            }

            return true;
        }

        /// <summary>
        /// Payment handler attached to this API; it is settable from outside.
        /// </summary>
        public IPayment Payment { get; set; }

        /// <summary>
        /// Each call returns a Task, and the token is nullable, so implementations must handle a
        /// missing token.
        /// </summary>
        public abstract Task<AsyncResult> Settings(CancellationToken? token);
        public abstract Task<ClientLoginResult> ClientLogin(ClientLoginParameters parameters, CancellationToken? token);
        public abstract Task<ClientRegisterResult> ClientRegister(ClientRegisterParameters parameters, CancellationToken? token);
        public abstract Task<ClientRegisterOTPResult> ClientRegisterOTP(ClientRegisterOTPParameters parameters, CancellationToken? token);
        public abstract Task<ClientRecoverLoginDataResult> ClientRecoverLoginData(ClientRecoverLoginDataParameters parameters, CancellationToken? token);
        public abstract Task<ClientRecoverLoginDataOTPResult> ClientRecoverLoginDataOTP(ClientRecoverLoginDataOTPParameters parameters, CancellationToken? token);
        public abstract Task<ClientChangeLoginDataResult> ClientChangeLoginData(ClientChangeLoginDataParameters parameters, CancellationToken? token);
        public abstract Task<ClientChangeLoginDataOTPResult> ClientChangeLoginDataOTP(ClientChangeLoginDataOTPParameters parameters, CancellationToken? token);

        public abstract Task<OrderResult> Calculate(Order order, CancellationToken? token);
        public abstract Task<OrderCreateResult> Create(Order order, CancellationToken? token);
        public abstract Task<AsyncResult> Close(Order order, CancellationToken? token);
        /// <summary>
        /// Status and Repeat take an optional additionalCost alongside the order.
        /// </summary>
        public abstract Task<OrderStatusResult> Status(Order order, double? additionalCost, CancellationToken? token);
        public abstract Task<OrderCreateResult> Repeat(Order order, double? additionalCost, CancellationToken? token);
        /// <summary>
        /// offset and limit select a window of the order list; isOnlyOpen is nullable.
        /// </summary>
        public abstract Task<ClientOrderListResult> GetOrderList(int offset, int limit, bool? isOnlyOpen, CancellationToken? token);
        public abstract Task<ClientPlaceListResult> GetPopularPlaceList(int limit, CancellationToken? token);
        /// <summary>
        /// Both password bounds are null in the base class; subclasses may override them with a
        /// value.
        /// </summary>
        public virtual uint? MinimumPasswordLength => default(uint?);
        public virtual uint? MaximumPasswordLength => default(uint?);
    }
}
