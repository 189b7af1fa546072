/*
 * Defines the abstract contract that an order backend implements: settings, login, registration
 * and login-data recovery with OTP steps, order pricing and lifecycle, and client history, all as
 * async calls with an optional cancellation token. Alongside the abstract requests it provides
 * overridable helpers. The Insure methods replace null parameter objects with defaults, and the
 * SaveClientData overloads copy the phone number, password and name from a finished request into
 * App.Current.Preferences. Rules for password length and ratings, and the car types and parameters
 * offered, are virtual so that each backend can narrow them.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using CalveVia.Client.Models.Order;
using CalveVia.Client.Payment;
using static System.String;

namespace CalveVia.Client.OrderApi
{
    public abstract class IOrderApi
    {
        #region setttings request

        public abstract Task<AsyncResult> Settings(CancellationToken? token);

        #endregion

        #region login & register requests

        public abstract string ProtocolName { get; }

        /// <summary>
        /// Login, register OTP and recover OTP each have a matching SaveClientData overload below,
        /// which takes the same parameter and result types.
        /// </summary>
        public abstract Task<ClientLoginResult> ClientLogin(ClientLoginParameters parameters,
            CancellationToken? token);

        public abstract Task<ClientRegisterResult> ClientRegister(ClientRegisterParameters parameters,
            CancellationToken? token);

        public abstract Task<ClientRegisterOTPResult> ClientRegisterOTP(ClientRegisterOTPParameters parameters,
            CancellationToken? token);

        public abstract Task<ClientRecoverLoginDataResult> ClientRecoverLoginData(
            ClientRecoverLoginDataParameters parameters,
            CancellationToken? token);

        public abstract Task<ClientRecoverLoginDataOTPResult> ClientRecoverLoginDataOTP(
            ClientRecoverLoginDataOTPParameters parameters,
            CancellationToken? token);

        // registered, logged in client only

        public abstract Task<ClientChangeLoginDataResult> ClientChangeLoginData(
            ClientChangeLoginDataParameters parameters, CancellationToken? token);

        public abstract Task<ClientChangeLoginDataOTPResult> ClientChangeLoginDataOTP(
            ClientChangeLoginDataOTPParameters parameters, CancellationToken? token);

        /// <summary>
        /// Clears only the stored password, so the phone number and user name stay in preferences;
        /// always returns true.
        /// </summary>
        public virtual bool ClearClientData()
        {
            App.Current.Preferences.Password = null;
            return true;
        }

        /// <summary>
        /// Keeps phoneNumber if it is already non-empty, and otherwise falls back to
        /// parameters.PhoneNumber, so null parameters give null. Returns whether a non-empty number
        /// results. For example, a null result number and a parameters number of "555" set
        /// phoneNumber to "555" and return true.
        /// </summary>
        private bool getClientParametersPhoneNumber(IClientParameters parameters, ref string phoneNumber)
        {
            if (!IsNullOrEmpty(phoneNumber)) return true;

            phoneNumber = parameters?.PhoneNumber;
            return !IsNullOrEmpty(phoneNumber);
        }

        /// <summary>
        /// Replaces a null parameters object with a default instance through the ref argument; the
        /// base version always returns true.
        /// </summary>
        public virtual bool InsureClientLoginParameters( ref ClientLoginParameters parameters)
        {
            parameters = parameters ?? new ClientLoginParameters();
            return true;
        }

        /// <summary>
        /// The base version does no filling beyond InsureClientLoginParameters.
        /// </summary>
        public virtual bool FillClientLoginParameters(ref ClientLoginParameters parameters)
        {
            return InsureClientLoginParameters(ref parameters);
        }

        /// <summary>
        /// The result's phone number wins over the one in parameters. The password is written only
        /// when it is non-empty, so an empty one keeps whatever is already stored.
        /// </summary>
        public virtual bool SaveClientData(ClientLoginParameters parameters, ClientLoginResult result)
        {
            var phoneNumber = result?.PhoneNumber;
            if (getClientParametersPhoneNumber(parameters, ref phoneNumber))
            {
                App.Current.Preferences.PhoneNumber = phoneNumber;
            }
            
            if (!IsNullOrEmpty(parameters?.Password))
                App.Current.Preferences.Password = parameters?.Password;
            return true;
        }

        public virtual bool InsureClientRegisterParameters(ref ClientRegisterParameters parameters)
        {
            parameters = parameters ?? new ClientRegisterParameters();
            return true;
        }

        public virtual bool InsureClientRegisterOTPParameters(ref ClientRegisterOTPParameters parameters)
        {
            parameters = parameters ?? new ClientRegisterOTPParameters();
            return true;
        }

        /// <summary>
        /// Follows the same phone and password rules as the login overload, but also writes
        /// parameters.Name to UserName every time, so a null Name or null parameters set it to
        /// null.
        /// </summary>
        public virtual bool SaveClientData(ClientRegisterOTPParameters parameters, ClientRegisterOTPResult result)
        {
            var phoneNumber = result?.PhoneNumber;
            if (getClientParametersPhoneNumber(parameters, ref phoneNumber))
            {
                App.Current.Preferences.PhoneNumber = phoneNumber;
            }
            
            if (!IsNullOrEmpty(parameters?.Password))
                App.Current.Preferences.Password = parameters?.Password;
            App.Current.Preferences.UserName = parameters?.Name;
            return true;
        }

        public virtual bool InsureClientRecoverLoginDataParameters( ref ClientRecoverLoginDataParameters parameters)
        {
            parameters = parameters ?? new ClientRecoverLoginDataParameters();
            return true;
        }

        public virtual bool InsureClientRecoverLoginDataOTPParameters(
            ref ClientRecoverLoginDataOTPParameters parameters)
        {
            parameters = parameters ?? new ClientRecoverLoginDataOTPParameters();
            return true;
        }

        /// <summary>
        /// Follows the same phone and password rules as the login overload, and leaves the stored
        /// user name untouched.
        /// </summary>
        public virtual bool SaveClientData(ClientRecoverLoginDataOTPParameters parameters,
            ClientRecoverLoginDataOTPResult result)
        {
            var phoneNumber = result?.PhoneNumber;
            if (getClientParametersPhoneNumber(parameters, ref phoneNumber))
            {
                App.Current.Preferences.PhoneNumber = phoneNumber;
            }
            
            if (!IsNullOrEmpty(parameters?.Password))
                App.Current.Preferences.Password = parameters?.Password;
            return true;
        }

        #endregion

        #region parameters & rules

        public IPayment Payment { get; set; }

        // if minimum > maximum then password is not supported
        // null - do not check (may supported)
        public virtual uint? MinimumPasswordLength => null;

        public virtual uint? MaximumPasswordLength => null;

        /// <summary>
        /// With the default of 5 stars, a step of 0.5 gives 10 selectable half-star increments.
        /// </summary>
        public virtual float RatingStepSize => 0.5F;

        public virtual int RatingStarCount => 5;

        #endregion

        #region available order properties

        /// <summary>
        /// Defaults to every CarType.DefaultKey mapped through CarType.GetDefault. The sequence is
        /// a deferred LINQ query, so each enumeration calls GetDefault again.
        /// </summary>
        public virtual IEnumerable<CarType> AvailableCarTypes => _defaultArrayAvailableCarTypes;

        private IEnumerable<CarType> _defaultArrayAvailableCarTypes =
            Enum.GetValues(typeof(CarType.DefaultKey)).Cast<CarType.DefaultKey>()
                .Select(key => CarType.GetDefault(key));

        /// <summary>
        /// Defaults to every value of the Parameter enum.
        /// </summary>
        public virtual IEnumerable<Parameter> AvailableParameters => _defaultArrayAvailableParameters;

        private IEnumerable<Parameter> _defaultArrayAvailableParameters =
            Enum.GetValues(typeof(Parameter)).Cast<Parameter>();

        #endregion

        #region order requests

        /// <summary>
        /// Calculate yields only cost and currency as an OrderResult, while Create also returns an
        /// order id and the car search timeout and delay.
        /// </summary>
        public abstract Task<OrderResult> Calculate(Models.Order.Order order, CancellationToken? token);

        public abstract Task<OrderCreateResult> Create(Models.Order.Order order, CancellationToken? token);

        public abstract Task<AsyncResult> Close(Models.Order.Order order, CancellationToken? token);

        /// <summary>
        /// Status returns an OrderStatusResult, whose IsRun, IsClosed and IsClosedDone derive the
        /// order's stage from its timestamps.
        /// </summary>
        public abstract Task<OrderStatusResult> Status(Models.Order.Order order, double? additionalCost,
            CancellationToken? token);

        public abstract Task<OrderCreateResult> Repeat(Models.Order.Order order, double? additionalCost,
            CancellationToken? token);

        public abstract Task<AsyncResult> SendRating(Models.Order.Order order, float rating, string comment,
            bool wasChanged, CancellationToken? token);

        #endregion

        #region client history requests

        /// <summary>
        /// Offset and limit page through the client's order list.
        /// </summary>
        public abstract Task<ClientOrderListResult> GetOrderList(int offset, int limit, bool? isOnlyOpen,
            CancellationToken? token);

        public abstract Task<ClientPlaceListResult> GetPopularPlaceList(int limit, CancellationToken? token);
        
        
        #endregion
        
        #region network

        /// <summary>
        /// The setter is public and the getter protected, so callers set the URL and only
        /// subclasses can read it.
        /// </summary>
        public string ApiUrl { protected get; set; }

        #endregion
    }
}
