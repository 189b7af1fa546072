// Stand-in for Google Play services (Android.Gms.Maps(.Model), Android.Gms.Location, Android.Gms.Common(.Apis)) and
// Android.Locations: a map that keeps its camera, markers and polylines and raises its camera events; a fused location
// provider that reports the phone's position (set by the Device); Location/Address as plain values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;

namespace Android.Locations
{
	public class Location : Java.Lang.Object
	{
		/// <summary>
		/// The provider name is dropped in this stub, whereas Android's Location keeps it.
		/// </summary>
		public Location(string provider) { }
		public double Latitude { get; set; }
		public double Longitude { get; set; }

		public float BearingTo(Location dest)
		{
			double r = Math.PI / 180, la1 = Latitude * r, la2 = dest.Latitude * r, dl = (dest.Longitude - Longitude) * r;
			// This computes the initial bearing on a sphere, in degrees, while Android computes it
			// on the ellipsoid, so the results can differ slightly.
			return (float)(Math.Atan2(Math.Sin(dl) * Math.Cos(la2), Math.Cos(la1) * Math.Sin(la2) - Math.Sin(la1) * Math.Cos(la2) * Math.Cos(dl)) / r);
		}
	}

	public class Geocoder : Java.Lang.Object { }

	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";
		public const string NetworkProvider = "network";
		internal LocationManager() { }
		/// <summary>
		/// Every provider counts as enabled in this stub.
		/// </summary>
		public bool IsProviderEnabled(string provider) => true;
	}

	public class Address : Java.Lang.Object
	{
		readonly SortedDictionary<int, string> lines = new SortedDictionary<int, string>();
		double latitude, longitude;

		public Address(Java.Util.Locale locale) { Locale = locale; }

		public Java.Util.Locale Locale { get; }
		public virtual string CountryCode { get; set; }
		public virtual string CountryName { get; set; }
		public virtual string AdminArea { get; set; }
		public virtual string SubAdminArea { get; set; }
		public virtual string Locality { get; set; }
		public virtual string SubLocality { get; set; }
		public virtual string Premises { get; set; }
		public virtual string PostalCode { get; set; }
		public virtual string Thoroughfare { get; set; }
		public virtual string SubThoroughfare { get; set; }
		public virtual string FeatureName { get; set; }

		public double Latitude { get => HasLatitude ? latitude : throw new Java.Lang.IllegalStateException(); set { latitude = value; HasLatitude = true; } }
		public double Longitude { get => HasLongitude ? longitude : throw new Java.Lang.IllegalStateException(); set { longitude = value; HasLongitude = true; } }
		public bool HasLatitude { get; private set; }
		public bool HasLongitude { get; private set; }
		public void ClearLatitude() => HasLatitude = false;
		public void ClearLongitude() => HasLongitude = false;

		public int MaxAddressLineIndex => lines.Count == 0 ? -1 : lines.Keys.Max();
		public string GetAddressLine(int index) => lines.TryGetValue(index, out var l) ? l : null;
		public virtual void SetAddressLine(int index, string line)
		{
			if (line == null) lines.Remove(index); else lines[index] = line;
		}
	}
}

namespace Android.Gms.Common
{
	public class ConnectionResult : Java.Lang.Object
	{
		public int ErrorCode { get; }
		public string ErrorMessage { get; }
	}
}

namespace Android.Gms.Common.Apis
{
	public class Api : Java.Lang.Object { }

	public class ResolvableApiException : Exception
	{
		/// <summary>
		/// This shows nothing and always reports Result.Ok, whereas Play services shows a dialog
		/// whose result depends on the user.
		/// </summary>
		public void StartResolutionForResult(Activity activity, int requestCode) =>
			Looper.MainLooper.Post(() => activity.PerformActivityResult(requestCode, Result.Ok, null));
	}

	public class GoogleApiClient : Java.Lang.Object
	{
		public interface IConnectionCallbacks { }
		public interface IOnConnectionFailedListener { }

		public class Builder : Java.Lang.Object
		{
			public Builder(Context context, IConnectionCallbacks connectedListener, IOnConnectionFailedListener connectionFailedListener) { }
			public Builder AddApi(Api api) => this;
			public Builder EnableAutoManage(Android.Support.V4.App.FragmentActivity fragmentActivity, int clientId, IOnConnectionFailedListener unresolvedConnectionFailedListener) => this;
			public GoogleApiClient Build() => new GoogleApiClient();
		}
	}
}

namespace Android.Gms.Location
{
	public class LocationRequest : Java.Lang.Object
	{
		public const int PriorityHighAccuracy = 100;
		public const int PriorityBalancedPowerAccuracy = 102;
		internal int NumUpdates = int.MaxValue;
		public LocationRequest SetPriority(int priority) => this;
		public LocationRequest SetNumUpdates(int numUpdates) { NumUpdates = numUpdates; return this; }
	}

	public class LocationSettingsRequest : Java.Lang.Object
	{
		public class Builder : Java.Lang.Object
		{
			public Builder AddLocationRequest(LocationRequest request) => this;
			public LocationSettingsRequest Build() => new LocationSettingsRequest();
		}
	}

	public class SettingsClient : Java.Lang.Object
	{
		/// <summary>
		/// This always succeeds, so the ResolvableApiException that Play services raises for unmet
		/// settings never occurs here.
		/// </summary>
		public Task CheckLocationSettingsAsync(LocationSettingsRequest locationSettingsRequest) => Task.CompletedTask;
	}

	public class LocationResult : Java.Lang.Object
	{
		internal LocationResult(Android.Locations.Location location) { LastLocation = location; }
		public Android.Locations.Location LastLocation { get; }
	}

	public class LocationCallback : Java.Lang.Object
	{
		public virtual void OnLocationResult(LocationResult result) { }
	}

	// the phone's position: set by the Device, reported to every registered callback on the UI loop
	public class FusedLocationProviderClient : Java.Lang.Object
	{
		static Android.Locations.Location position;
		static readonly Dictionary<LocationCallback, int> callbacks = new Dictionary<LocationCallback, int>();

		public Task<Android.Locations.Location> GetLastLocationAsync() => Task.FromResult(position);

		/// <summary>
		/// The looper argument is ignored. Results come only when SetPosition is called, plus once
		/// right away if a position is known, rather than at intervals.
		/// </summary>
		public Task RequestLocationUpdatesAsync(LocationRequest request, LocationCallback callback, Looper looper)
		{
			callbacks[callback] = request.NumUpdates;
			if (position != null)
				Looper.MainLooper.Post(() => Report(callback));
			return Task.CompletedTask;
		}

		public Task RemoveLocationUpdatesAsync(LocationCallback callback)
		{
			callbacks.Remove(callback);
			return Task.CompletedTask;
		}

		internal static void SetPosition(double latitude, double longitude)
		{
			position = new Android.Locations.Location(Android.Locations.LocationManager.GpsProvider) { Latitude = latitude, Longitude = longitude };
			foreach (var c in callbacks.Keys.ToArray())
				Report(c);
		}

		static void Report(LocationCallback callback)
		{
			if (!callbacks.TryGetValue(callback, out var left))
				return;
			if (left <= 1) callbacks.Remove(callback); else callbacks[callback] = left - 1;
			callback.OnLocationResult(new LocationResult(position));
		}

		internal static void Reset() { position = null; callbacks.Clear(); }
	}

	public static class LocationServices
	{
		public static Android.Gms.Common.Apis.Api API { get; } = new Android.Gms.Common.Apis.Api();
		public static SettingsClient GetSettingsClient(Context context) => new SettingsClient();
		public static FusedLocationProviderClient GetFusedLocationProviderClient(Context context) => new FusedLocationProviderClient();
	}
}

namespace Android.Gms.Maps
{
	using Android.Gms.Maps.Model;

	public interface IOnMapReadyCallback
	{
		void OnMapReady(GoogleMap googleMap);
	}

	public class SupportMapFragment : Android.Support.V4.App.Fragment
	{
		internal readonly GoogleMap Map = new GoogleMap();
		/// <summary>
		/// The view is an empty FrameLayout, so no map is drawn.
		/// </summary>
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => new Android.Widget.FrameLayout(inflater.Context);
		public void GetMapAsync(IOnMapReadyCallback callback) => Looper.MainLooper.Post(() => callback.OnMapReady(Map));
	}

	public sealed class UiSettings : Java.Lang.Object
	{
		public bool CompassEnabled { get; set; }
		public bool IndoorLevelPickerEnabled { get; set; }
		public bool MyLocationButtonEnabled { get; set; }
		public bool MapToolbarEnabled { get; set; }
		public bool ZoomControlsEnabled { get; set; }
		public void SetAllGesturesEnabled(bool enabled) { }
	}

	public sealed class CameraUpdate : Java.Lang.Object
	{
		internal LatLng Target;
		internal float? Zoom;
	}

	public static class CameraUpdateFactory
	{
		public static CameraUpdate NewLatLng(LatLng latLng) => new CameraUpdate { Target = latLng };
		public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) => new CameraUpdate { Target = latLng, Zoom = zoom };
		/// <summary>
		/// Padding is ignored and the zoom is kept as it was, so this only centres on the bounds,
		/// unlike Play services, which zooms to fit them.
		/// </summary>
		public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding) => new CameraUpdate { Target = bounds.Center };
	}

	public sealed class GoogleMap : Java.Lang.Object
	{
		internal readonly List<Marker> Markers = new List<Marker>();
		internal readonly List<Polyline> Polylines = new List<Polyline>();

		internal GoogleMap() { }

		public UiSettings UiSettings { get; } = new UiSettings();
		public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new LatLng(0, 0), 2);
		public bool MyLocationEnabled { get; set; }
		public bool BuildingsEnabled { get; set; }
		public bool TrafficEnabled { get; set; }
		public bool SetIndoorEnabled(bool enabled) => true;
		/// <summary>
		/// This returns true for any style, whereas Play services returns false when the style
		/// cannot be parsed.
		/// </summary>
		public bool SetMapStyle(MapStyleOptions style) => true;
		public void SetPadding(int left, int top, int right, int bottom) { }

		public event EventHandler<CameraMoveStartedEventArgs> CameraMoveStarted;
		public event EventHandler CameraIdle;

		public void MoveCamera(CameraUpdate update) => Move(update.Target, update.Zoom, OnCameraMoveStartedListener.ReasonDeveloperAnimation);

		// the camera moves now; CameraIdle follows on the next loop turn
		internal void Move(LatLng target, float? zoom, int reason)
		{
			CameraMoveStarted?.Invoke(this, new CameraMoveStartedEventArgs(reason));
			CameraPosition = new CameraPosition(target, zoom ?? CameraPosition.Zoom);
			Looper.MainLooper.Post(() => CameraIdle?.Invoke(this, EventArgs.Empty));
		}

		public Marker AddMarker(MarkerOptions options)
		{
			var m = new Marker(options, this);
			Markers.Add(m);
			return m;
		}

		public Polyline AddPolyline(PolylineOptions options)
		{
			var p = new Polyline(options, this);
			Polylines.Add(p);
			return p;
		}

		public static class OnCameraMoveStartedListener
		{
			public const int ReasonGesture = 1;
			public const int ReasonApiAnimation = 2;
			public const int ReasonDeveloperAnimation = 3;
		}

		public class CameraMoveStartedEventArgs : EventArgs
		{
			internal CameraMoveStartedEventArgs(int reason) { Reason = reason; }
			public int Reason { get; }
		}
	}
}

namespace Android.Gms.Maps.Model
{
	public sealed class LatLng : Java.Lang.Object
	{
		public LatLng(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
		public double Latitude { get; }
		public double Longitude { get; }
		public override bool Equals(object obj) => obj is LatLng o && o.Latitude == Latitude && o.Longitude == Longitude;
		public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);
		public override string ToString() => FormattableString.Invariant($"{Latitude:0.######},{Longitude:0.######}");
	}

	public sealed class LatLngBounds : Java.Lang.Object
	{
		public LatLngBounds(LatLng southwest, LatLng northeast) { Southwest = southwest; Northeast = northeast; }
		public LatLng Southwest { get; }
		public LatLng Northeast { get; }
		/// <summary>
		/// This is a plain average, so bounds that cross the 180th meridian get a centre on the
		/// wrong side, unlike Play services.
		/// </summary>
		public LatLng Center => new LatLng((Southwest.Latitude + Northeast.Latitude) / 2, (Southwest.Longitude + Northeast.Longitude) / 2);

		public sealed class Builder : Java.Lang.Object
		{
			readonly List<LatLng> points = new List<LatLng>();
			public Builder Include(LatLng point) { points.Add(point); return this; }
			/// <summary>
			/// With no points, Min throws InvalidOperationException, where Play services throws
			/// IllegalStateException. Longitudes are taken as plain min and max, never across the
			/// 180th meridian.
			/// </summary>
			public LatLngBounds Build() => new LatLngBounds(
				new LatLng(points.Min(p => p.Latitude), points.Min(p => p.Longitude)),
				new LatLng(points.Max(p => p.Latitude), points.Max(p => p.Longitude)));
		}
	}

	public sealed class CameraPosition : Java.Lang.Object
	{
		internal CameraPosition(LatLng target, float zoom) { Target = target; Zoom = zoom; }
		public LatLng Target { get; }
		public float Zoom { get; }
	}

	public sealed class BitmapDescriptor : Java.Lang.Object { }

	public static class BitmapDescriptorFactory
	{
		public static BitmapDescriptor FromBitmap(Bitmap image) => new BitmapDescriptor();
	}

	public sealed class MapStyleOptions : Java.Lang.Object
	{
		public static MapStyleOptions LoadRawResourceStyle(Context context, int resourceId) => new MapStyleOptions();
	}

	public sealed class MarkerOptions : Java.Lang.Object
	{
		internal LatLng Position;
		internal float Rotation;
		internal bool IsVisible = true;
		public MarkerOptions SetPosition(LatLng latlng) { Position = latlng; return this; }
		public MarkerOptions Draggable(bool draggable) => this;
		public MarkerOptions Visible(bool visible) { IsVisible = visible; return this; }
		public MarkerOptions SetIcon(BitmapDescriptor iconDescriptor) => this;
		public MarkerOptions Anchor(float u, float v) => this;
		public MarkerOptions SetRotation(float rotation) { Rotation = rotation; return this; }
	}

	public sealed class Marker : Java.Lang.Object
	{
		readonly GoogleMap map;
		internal readonly MarkerOptions Options;
		internal Marker(MarkerOptions options, GoogleMap map) { Options = options; this.map = map; }
		public void Remove() => map.Markers.Remove(this);
	}

	public sealed class PolylineOptions : Java.Lang.Object
	{
		internal readonly List<LatLng> Points = new List<LatLng>();
		public PolylineOptions Add(params LatLng[] points) { Points.AddRange(points); return this; }
		public PolylineOptions InvokeColor(int color) => this;
		public PolylineOptions InvokeWidth(float width) => this;
	}

	public sealed class Polyline : Java.Lang.Object
	{
		readonly GoogleMap map;
		internal readonly PolylineOptions Options;
		internal Polyline(PolylineOptions options, GoogleMap map) { Options = options; this.map = map; }
		public void Remove() => map.Polylines.Remove(this);
	}
}
