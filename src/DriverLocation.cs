/*
 * Driver position on top of the common location, adding an optional bearing and a timestamp.
 */
using Newtonsoft.Json;
using System;

namespace CalveVia.Client
{
	[JsonObject(MemberSerialization.OptIn)]
	public class DriverLocation : Common.Location
	{
		public DriverLocation() { }

		public DriverLocation(double latitude, double longitude) : base(latitude, longitude) { }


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
