/*
 * Map pin for a driver that adds a heading to the base location pin. It defines equality against
 * other driver pins, raw driver locations and plain positions, with a matching string-based hash.
 */
using System;
using CalveVia.Client.Common;

namespace CalveVia.Client.ViewModels.Map
{
    public class DriverPinViewModel : PinViewModel
    {
        public Single? bearing;
        public Single? Bearing
        {
            get => bearing;
            set
            {
                if (Bearing != value)
                {
                    // Only values within ±720 are kept, reduced modulo 360 with C#'s
                    // sign-preserving remainder: 450 becomes 90, -400 becomes -40 and 800 becomes
                    // null.
                    bearing = value.HasValue && value.Value >= -720 && value.Value <= 720 ? (Single?)(value.Value % 360) : null;
                }
            }
        }

        public DriverPinViewModel()
        {
        }

        public DriverPinViewModel(ILocationPosition location) : base(location)
        {
        }

        public DriverPinViewModel(DriverLocation location) : base(location)
        {
            Bearing = location?.Bearing;
        }

        public override Int32 GetHashCode()
        {
            var location = Location;
            return $"location={{{location?.Latitude}/{location?.Longitude}}},bearing={Bearing}".GetHashCode();
        }

        public override Boolean Equals(Object obj)
        {
            if (obj is DriverPinViewModel driverPinViewModelValue)
            {
                // A non-null location on the other pin is passed back into this method, so it is
                // handled by the position branches below; two null locations match, and the
                // bearings must also agree.
                return (driverPinViewModelValue.Location != null ? Equals(driverPinViewModelValue.Location) : Location == null) && bearing == driverPinViewModelValue.Bearing;
            }
            else
            if (obj is DriverLocation driverLocationValue)
            {
                return Location != null ? Location.Equals(driverLocationValue) && bearing == driverLocationValue.Bearing : !driverLocationValue.IsValid;
            }
            else
            if (obj is ILocationPosition position)
            {
                return Location != null ? Location.Equals(position) : !position.IsValid;
            }
            return base.Equals(obj);
        }
    }
}
