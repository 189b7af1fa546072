using CalveVia.Online.Geo;
using Newtonsoft.Json;
using System;
using Xamarin.Forms.Maps;

namespace CalveVia.Online
{
	[JsonObject(MemberSerialization.OptIn)]
	public class DriverLocation
	{
		public DriverLocation() { }

		public DriverLocation(double latitude, double longitude)
		{
			if (Utilities.IsLocationValid(latitude, longitude))
				Location = new Position(latitude, longitude);
		}

		public DriverLocation(Position position)
		{
			Location = position;
		}


		[JsonProperty]
		public Position? Location { get; set; }

		public double? Latitude { get { return Location == null ? null : (double?)Location.Value.Latitude; } }

		public double? Longitude { get { return Location == null ? null : (double?)Location.Value.Longitude; } }


		private float? bearing = null;
		[JsonProperty]
		public float? Bearing
		{
			get
			{
				return bearing;
			}
			set
			{
				if (Bearing != value)
					bearing = (value != null && value >= -720 && value <= +720) ? (value % 360) : (float?)null;
			}
		}

		[JsonProperty]
		public DateTime? Datetime { get; set; }
	}
}
