/*
 * Wraps an address for a helper base class; a platform Address is first converted to
 * AddressSerializable.
 */
using Android.Locations;

namespace CalveVia.Client.Geo
{
    public class AddressHelper : IAddressHelper<AddressSerializable>
    {
        public AddressHelper() : this((AddressSerializable)null) { }
        public AddressHelper(AddressSerializable place) : base(place) { }
        public AddressHelper(Address place) : this(place == null ? null : new AddressSerializable(place)) { }

        #region Identification

        public const string TypeStringName = "Address";
        /// <summary>
        /// Always reports the fixed name; assignments are ignored.
        /// </summary>
        protected override string TypeString { get => TypeStringName; set { } }

        #endregion
    }
}
