/*
 * Adds location handling to a Google API view. startCheckLocationProcessing checks runtime
 * permissions, then asks Play services whether location settings are satisfied, starting the
 * system settings dialog when they are not. The dialog's answer returns through OnActivityResult,
 * which runs the check again. Outcomes reach subclasses through OnLocationPermissionGranted and
 * OnLocationEnabled, but only while the view is resumed. Separately, startLocationUpdates and
 * stopLocationUpdates manage two single-fix fused location requests, high accuracy and balanced
 * power. They send the fixes to reactive commands on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.Locations;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Views;
using CalveVia.Client.ViewModels;
using ReactiveUI;

namespace CalveVia.Client.Views
{
	public abstract class BaseLocationEnabledView<TViewModel> : BaseGoogleApiView<TViewModel> where TViewModel : class, IViewViewModel
	{
		/// <summary>
		/// Only the LocationServices API, so the base class builds its client with it.
		/// </summary>
		private IEnumerable<Api> _googleApiList = new [] { LocationServices.API };

		protected override IEnumerable<Api> GoogleApiList
		{
			get { return this._googleApiList; }
		}

		private LocationRequest mLocationRequest;
		private LocationSettingsRequest mLocationSettingsRequest;
		private SettingsClient mSettingsClient;

		protected override void OnCreateInternal()
		{
			base.OnCreateInternal();
			// This high-accuracy request is used only to build the settings check, not to receive
			// updates.
			this.mLocationRequest = new LocationRequest();
			this.mLocationRequest.SetPriority(LocationRequest.PriorityHighAccuracy);
			LocationSettingsRequest.Builder builder = new LocationSettingsRequest.Builder();
			builder.AddLocationRequest(this.mLocationRequest);
			this.mLocationSettingsRequest = builder.Build();
			this.mSettingsClient = LocationServices.GetSettingsClient(this);
		}

		private static readonly string[] REQUEST_LOCATION_PERMISSIONS_LIST = new[] { Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation };

		protected bool IsLocationAvailable { get; private set; } = true;
		/// <summary>
		/// True only when every listed permission, coarse and fine, is granted; one missing gives
		/// false.
		/// </summary>
		protected bool IsLocationPermissionGranted => !BaseLocationEnabledView<TViewModel>.REQUEST_LOCATION_PERMISSIONS_LIST.Any(permission => ContextCompat.CheckSelfPermission(this, permission) != Permission.Granted);

		protected virtual View LocationPermissionLayout { get; }

		bool isActive;
		/// <summary>
		/// Set once the permission request reports that it should be shown again; it blocks further
		/// forced requests until a grant resets it.
		/// </summary>
		bool wasLocationPermissionDialogShown;

		/// <summary>
		/// Subclass callbacks are dropped while the view is paused.
		/// </summary>
		private void onLocationEnabled(bool isEnable)
		{
			if (this.isActive)
				this.OnLocationEnabled(isEnable);
		}

		protected virtual void OnLocationEnabled(bool isEnable)
		{
		}

		private void onLocationPermissionGranted()
		{
			this.wasLocationPermissionDialogShown = false;
			if (this.isActive)
				this.OnLocationPermissionGranted();
		}

		protected virtual void OnLocationPermissionGranted()
		{
		}

		protected async void startCheckLocationProcessing()
		{
			await this.checkLocationPermissions(true);
		}

		protected override void OnResume()
		{
			this.isActive = true;
			base.OnResume();
		}

		protected override void OnPause()
		{
			this.isActive = false;
			base.OnPause();
		}

		/// <summary>
		/// Returns true when location is permitted and enabled, and false when permission is
		/// missing or location is off. It returns null when undecided, meaning the settings dialog
		/// was started or no LocationManager was found. Example: permission missing, force true, no
		/// dialog shown yet leads to a request; a denial returns false, while a grant falls through
		/// to the settings check.
		/// </summary>
		private async Task<bool?> checkLocationPermissions(bool doForcePermissions)
		{
			if (this.IsLocationPermissionGranted)
			{
				this.onLocationPermissionGranted();
			}
			else
			{
				bool? isPermissionGranted = false;
				if (doForcePermissions && !this.wasLocationPermissionDialogShown)
				{
					bool result = await this.checkGPSPermission(true);
					if (result)
						this.onLocationPermissionGranted();
					isPermissionGranted = result;
				}
				// With force off or the dialog already flagged, the value stays false and false is
				// returned without asking.
				if (isPermissionGranted != true)
					return isPermissionGranted;
			}

			bool? isEnabled = await this.checkGPSEnabled(doForcePermissions);
			// A null result does not call the subclass; otherwise the callback runs on the UI
			// thread.
			this.RunOnUiThread(() =>
			{
				if (isEnabled != null)
					this.onLocationEnabled(isEnabled.Value);
			});
			return isEnabled;
		}

		const int REQUEST_LOCATION_SETTINGS_CHECK_CODE = 200;
		const int REQUEST_LOCATION_PERMISSIONS_CHECK_CODE = 201;

		private async Task<bool> checkGPSPermission(bool doRequest)
		{
			// The explanation message and permission layout are passed only when actually
			// requesting; the result's second item is read as the show-again flag.
			Tuple<bool, bool> permissionRequestResult = await this.RequestPermissionsAsync(BaseLocationEnabledView<TViewModel>.REQUEST_LOCATION_PERMISSIONS_LIST, doRequest, REQUEST_LOCATION_PERMISSIONS_CHECK_CODE, doRequest && !wasLocationPermissionDialogShown, doRequest ? this.LocationPermissionLayout : null, doRequest ? App.Current.TranslateEngine.GetString("Access to your current location is required to improve search results. Please go into Settings and turn on Location for the app") : null);
			bool doShowAgain = permissionRequestResult.Item2;
			bool isPermissionGranted = this.IsLocationPermissionGranted;
			if (!isPermissionGranted)
			{
				if (doShowAgain)
					this.wasLocationPermissionDialogShown = true;
				// The whole permission check is retried only when nothing is flagged, location is
				// available and the view is active. A forced request also needs a permission
				// layout.
				if (!this.wasLocationPermissionDialogShown && this.IsLocationAvailable && this.isActive && (!doRequest || this.LocationPermissionLayout != null))
				{
					bool? result = await this.checkLocationPermissions(true);
					return result.HasValue && result.Value;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Guards against starting the settings dialog twice; once started, a later failure falls
		/// back to querying the providers directly.
		/// </summary>
		bool wasLocationResolutionStarted = false;

		private async Task<bool?> checkGPSEnabled(bool doForceCheck = false)
		{
			// Permission is checked again first, and without force it never prompts.
			bool result = await this.checkGPSPermission(doForceCheck);
			if (!result)
				return false;

			try
			{
				// Throws ResolvableApiException when the user can fix the settings through a
				// system dialog.
				await this.mSettingsClient.CheckLocationSettingsAsync(this.mLocationSettingsRequest);
				this.wasLocationResolutionStarted = false;
				return true;
			}
			catch (Android.Gms.Common.Apis.ResolvableApiException ex)
			{
				if (this.wasLocationResolutionStarted)
				{
					LocationManager lm = this.GetSystemService(Context.LocationService) as LocationManager;
					// Counts as enabled if either the GPS or the network provider is on; null when
					// no LocationManager is available.
					return lm != null ? lm.IsProviderEnabled(LocationManager.GpsProvider) || lm.IsProviderEnabled(LocationManager.NetworkProvider) : (bool?)null;
				}
				
				try
				{
					// The answer arrives in OnActivityResult with code 200; null tells the caller
					// the outcome is still pending.
					ex.StartResolutionForResult(this, BaseLocationEnabledView<TViewModel>.REQUEST_LOCATION_SETTINGS_CHECK_CODE);
					this.wasLocationResolutionStarted = true;
					return null;
				}
				catch (Android.Content.IntentSender.SendIntentException) { }

				return false;
			}
			catch (Exception ex)
			{
				// Any other failure is logged and reported as false.
				CalveVia.Client.Utilities.Debug.WriteLine(this, $"doForceCheck={doForceCheck}", $"PTNPNH:LOCATION:StartResolutionForResult:EXCEPTION={ex?.Message}");
			}
			return false;
		}

		protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			// Results arriving while the activity is finishing are ignored.
			if (this.IsFinishing)
				return;

			if (requestCode == REQUEST_LOCATION_SETTINGS_CHECK_CODE)
			{
				// Ok with permissions reports both granted and enabled. A cancel while active
				// checks again, and because the resolution flag is now set, that check reads the
				// providers instead of reopening the dialog.
				if (resultCode == Result.Ok)
				{
					if (this.IsLocationPermissionGranted)
					{
						this.onLocationPermissionGranted();
						this.onLocationEnabled(true);
					}
					else if (this.IsLocationAvailable)
					{
						if (this.isActive)
							await this.checkLocationPermissions(true);
					}
					else
					{
						this.onLocationEnabled(false);
					}
				}
				else if (this.isActive)
					await this.checkLocationPermissions(true);
			}
		}

		private FusedLocationProviderClient _locationClient;

		/// <summary>
		/// Created on first use and reused for every request and removal.
		/// </summary>
		FusedLocationProviderClient getLocationClient()
		{
			if (this._locationClient == null)
				this._locationClient = LocationServices.GetFusedLocationProviderClient(this);
			return this._locationClient;
		}

		async void requestLastLocation(ReactiveCommand<CalveVia.Client.Common.ILocationPosition, System.Reactive.Unit> command)
		{
			FusedLocationProviderClient client = this.getLocationClient();
			// The last known location is fetched asynchronously and handed to the command on the
			// UI thread.
			Android.Locations.Location location = await client.GetLastLocationAsync();
			this.RunOnUiThread(() =>
			{
				command?.Execute((CalveVia.Client.Common.Location)location).Subscribe();
			});
		}

		LocationRequest locationRequestHighAccuracy;
		LocationRequest locationRequestBalancedPowerAccuracy;

		_LocationCallback locationListenerGPS;
		_LocationCallback locationListenerNetwork;

		LocationRequest insureLocationRequestHighAccuracy()
		{
			if (this.locationRequestHighAccuracy == null)
			{
				this.locationRequestHighAccuracy = new LocationRequest();
				// One fix is delivered, then the request ends.
				this.locationRequestHighAccuracy.SetNumUpdates(1);
				this.locationRequestHighAccuracy.SetPriority(LocationRequest.PriorityHighAccuracy);
			}
			return this.locationRequestHighAccuracy;
		}

		LocationRequest insureLocationRequestBalancedPowerAccuracy()
		{
			if (this.locationRequestBalancedPowerAccuracy == null)
			{
				this.locationRequestBalancedPowerAccuracy = new LocationRequest();
				this.locationRequestBalancedPowerAccuracy.SetNumUpdates(1);
				this.locationRequestBalancedPowerAccuracy.SetPriority(LocationRequest.PriorityBalancedPowerAccuracy);
			}
			return this.locationRequestBalancedPowerAccuracy;
		}

		/// <summary>
		/// Sends the last known location first, then registers the network and GPS listeners, each
		/// only if its field is empty. A listener field stays set until stopLocationUpdates clears
		/// it, so calling this again does not re-register that request.
		/// </summary>
		protected void startLocationUpdates(ReactiveCommand<CalveVia.Client.Common.ILocationPosition, System.Reactive.Unit> lastLocationCommand, ReactiveCommand<(CalveVia.Client.Common.ILocationPosition Location, bool isGPS), System.Reactive.Unit> locationChangedCommand)
		{
			this.requestLastLocation(lastLocationCommand);

			FusedLocationProviderClient client = this.getLocationClient();
			if (this.locationListenerNetwork == null)
			{
				this.locationListenerNetwork = new _LocationCallback(location => this.onLocationChanged(locationChangedCommand, location, false));
				client.RequestLocationUpdatesAsync(this.insureLocationRequestBalancedPowerAccuracy(), this.locationListenerNetwork, null);
			}
			if (this.locationListenerGPS == null)
			{
				this.locationListenerGPS = new _LocationCallback(location => this.onLocationChanged(locationChangedCommand, location, true));
				client.RequestLocationUpdatesAsync(this.insureLocationRequestHighAccuracy(), this.locationListenerGPS, null);
			}
		}

		private void onLocationChanged(ReactiveCommand<(CalveVia.Client.Common.ILocationPosition Location, bool isGPS), System.Reactive.Unit> command, CalveVia.Client.Common.Location location, bool isGPS)
		{
			this.RunOnUiThread(() => { command?.Execute((location, isGPS)).Subscribe(); });
		}

		/// <summary>
		/// null stops both listeners, true only GPS and false only network. The field is cleared
		/// before removal is awaited, so a later start can register again.
		/// </summary>
		protected virtual async void stopLocationUpdates(bool? isGPS)
		{
			if (isGPS.HasValue)
			{
				FusedLocationProviderClient client = this.getLocationClient();
				_LocationCallback locationListener = null;
				if (isGPS.Value)
				{
					locationListener = this.locationListenerGPS;
					this.locationListenerGPS = null;
				}
				else
				{
					locationListener = this.locationListenerNetwork;
					this.locationListenerNetwork = null;
				}
				if (locationListener != null)
					await client.RemoveLocationUpdatesAsync(locationListener);
			}
			else
			{
				this.stopLocationUpdates(false);
				this.stopLocationUpdates(true);
			}
		}

		protected class _LocationCallback : LocationCallback
		{
			Action<CalveVia.Client.Common.Location> _onLocationAction;

			public _LocationCallback(Action<CalveVia.Client.Common.Location> onLocationAction)
			{
				this._onLocationAction = onLocationAction;
			}

			/// <summary>
			/// Only the newest location in the batch is forwarded.
			/// </summary>
			public override void OnLocationResult(LocationResult result)
			{
				base.OnLocationResult(result);
				if (this._onLocationAction != null)
					this._onLocationAction((CalveVia.Client.Common.Location)result.LastLocation);
			}
		}
	}
}
