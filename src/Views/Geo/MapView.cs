/*
 * A portrait activity for choosing a point on a Google map that sits under a fixed center marker,
 * with a top panel of two name texts and an editable section field, and a bottom confirm button.
 * After inflation it finds its views and asks for the map asynchronously. When both the map and
 * the view model exist, bindMapEvents runs once: MapCenter changes move the camera, camera start
 * and idle events go to MapMoveBeginCommand and MapMoveEndCommand, and the pin and line
 * collections are mirrored as markers and polylines. Map padding follows the measured top and
 * bottom panels, and the center view is padded the same way. The outcome goes out through
 * SetWindowResult, and OnDestroy calls it with false.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.Graphics.Drawable;
using Android.Support.V4.App;
using Android.Support.V4.Graphics.Drawable;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Text;
using Android.Views;
using Android.Widget;
using Java.Util;
using CalveVia.Client.Common;
using CalveVia.Client.Controls.Maps;
using CalveVia.Client.ViewModels.Geo;
using CalveVia.Client.ViewModels.Map;
using CalveVia.Client.ViewModels.Map.Order;
using CalveVia.Client.ViewModels.Order;
using CalveVia.Client.Views.Order;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Math = System.Math;
using Observable = System.Reactive.Linq.Observable;
using static ua.com.calvevia.online.ui.ImageButton;
using static ua.com.calvevia.online.ui.Utilities;
using static ua.com.calvevia.online.PlatformUtilities;

namespace CalveVia.Client.Views.Geo
{
    [Activity(Label = "@string/calvevia.map",
        Theme = "@style/CalveViaTheme.Map",
        ScreenOrientation = ScreenOrientation.Portrait,
        WindowSoftInputMode = SoftInput.AdjustPan)]
    public partial class MapView : BaseLocationEnabledView<MapViewViewModel>, IViewForResult<MapViewViewModel, PointViewResult>, IDraweredView<MapViewViewModel>, IPointView<MapViewViewModel>, Android.Gms.Maps.IOnMapReadyCallback
    {
        public const int REQUEST_CODE = 2;
        public const float MAP_DEFAULT_ZOOM = 15f;

        /// <summary>
        /// Margin used by ProcessMapRegion on the first region: if the region's span times 1.2 is
        /// still below the span visible at the target zoom, the camera centers at that zoom instead
        /// of fitting bounds. At zoom 17 the visible span is 360/2^17 ≈ 0.00275 degrees. A 0.002
        /// span gives 0.0024, so it centers; a 0.0025 span gives 0.003, so it fits bounds.
        /// </summary>
        private const double MapCheckFactor = 1.2;

        #region Main

        private View layoutMain;

        #endregion

        #region Top

        private View layoutTop;
        private TextView textViewNamePrimary;
        private TextView textViewNameSecondary;
        private View layoutProgressBar;
        private View layoutSection;
        private EditText editTextSection;

        #endregion

        #region Bottom

        private View layoutBottom;
        private View buttonOK;

        #endregion

        #region Map

        private View layoutCenterView;
        private ImageView marker;

        private Android.Gms.Maps.SupportMapFragment mapFragment;
        private Android.Gms.Maps.GoogleMap map;
        /// <summary>
        /// Markers kept in the same order as ViewModel.MapPinCollection, so a removal at index i
        /// can find the matching map marker by position.
        /// </summary>
        private readonly Collection<Android.Gms.Maps.Model.Marker> mapPinCollection = new Collection<Android.Gms.Maps.Model.Marker>();
        /// <summary>
        /// Polylines kept in the same order as ViewModel.MapLineCollection, for the same positional
        /// removal.
        /// </summary>
        private readonly Collection<Android.Gms.Maps.Model.Polyline> mapLineCollection = new Collection<Android.Gms.Maps.Model.Polyline>();

        /// <summary>
        /// Set only at the end of a bindMapEvents call that got past its null check, so
        /// onViewModelChanged does not bind the map events a second time.
        /// </summary>
        bool isMapEventsBound;

        #endregion

        /// <summary>
        /// Passed by reference to the shared result helper each time SetWindowResult runs.
        /// </summary>
        bool isResultSet;

        protected override int GoogleApiClientId => 1;
        protected override int? InflateResourceId => Resource.Layout.View_Geo_Map;

        #region IDraweredView Members

        public Android.Support.V4.Widget.DrawerLayout DrawerLayout { get; set; }
        public Android.Support.V7.App.ActionBarDrawerToggle DrawerToggle { get; set; }
        public ua.com.calvevia.online.ui.Drawer Drawer { get; set; }

        bool isToolbarDrawerVisible;
        public bool IsToolbarDrawerVisible
        {
            get
            {
                return isToolbarDrawerVisible;
            }
            set
            {
                // The helper receives the backing field by reference, a setter for the base
                // back-button visibility and the stored back-button value, so drawer and back
                // button are switched together.
                this.SetToolbarDrawerVisible(value, ref isToolbarDrawerVisible, (baseValue) => base.IsToolbarBackButtonVisible = baseValue, toolbarBackButtonVisibleValue);
            }
        }

        protected override void onViewModelChanged()
        {
            base.onViewModelChanged();

            this.DefaultViewForResultOnViewModelChanged(false);
            this.DefaultDraweredViewOnViewModelChanged(false);
            this.DefaultPointViewOnViewModelChanged(false);

            // The flag is read later by startLocationUpdates, which runs from OnLocationEnabled.
            // Checking starts right away only if location is already available.
            ViewModel.StartLocationUpdates
                .Subscribe(x =>
                {
                    isLocationUpdateNeeded = x;

                    if (IsLocationAvailable)
                        startCheckLocationProcessing();
                })
                .DisposeWith(MainDisposable);
            ViewModel.StopLocationUpdates
                .Subscribe(x => stopLocationUpdates(x))
                .DisposeWith(MainDisposable);

            // Covers the map becoming ready before the view model: in that case OnMapReady's
            // bindMapEvents returned early and left the flag false.
            if (!isMapEventsBound && map != null)
                bindMapEvents();
        }

        bool toolbarBackButtonVisibleValue;
        public override bool IsToolbarBackButtonVisible
        {
            get
            {
                // Visible only when the base reports it visible and the drawered helper's stored
                // value is also true.
                return base.IsToolbarBackButtonVisible && toolbarBackButtonVisibleValue;
            }
            set
            {
                this.DefaultDraweredViewSetToolbarBackButtonVisible(value, (baseValue) => base.IsToolbarBackButtonVisible = baseValue, ref toolbarBackButtonVisibleValue);
            }
        }

        #endregion

        #region LocationPermission

        protected override View LocationPermissionLayout => layoutMain;

        protected override void OnLocationPermissionGranted()
        {
            updateMapMyLocationEnabled(true);
        }

        protected override void OnLocationEnabled(bool isEnable)
        {
            if (isEnable)
                startLocationUpdates();
        }

        /// <summary>
        /// A null argument means follow the current permission state. The map property is written
        /// only when it differs. OnMapReady passes null, and the permission callback passes true.
        /// </summary>
        void updateMapMyLocationEnabled(bool? isEnabled)
        {
            if (map == null)
                return;

            if (!isEnabled.HasValue)
                isEnabled = IsLocationPermissionGranted;

            if (map.MyLocationEnabled == isEnabled.Value)
                return;

            map.MyLocationEnabled = isEnabled.Value;
        }

        void startLocationUpdates()
        {
            // Nothing starts unless the view model last asked for updates through
            // StartLocationUpdates.
            if (!isLocationUpdateNeeded)
                return;

            startLocationUpdates(ViewModel.LastLocationCommand, ViewModel.LocationChangedCommand);
        }

        protected override void stopLocationUpdates(bool? isGPS)
        {
            // With no provider given, the wish for updates is cleared, so a later
            // OnLocationEnabled will not restart them. A specific provider value leaves the flag
            // as it is.
            if (!isGPS.HasValue)
                isLocationUpdateNeeded = false;

            base.stopLocationUpdates(isGPS);
        }

        bool isLocationUpdateNeeded;

        #endregion

        protected override void OnAfterInflate()
        {
            base.OnAfterInflate();

            this.DefaultDraweredViewOnAfterInflate();
            this.DefaultPointViewOnAfterInflate();

            // Each assignment-and-test skips the children of a layout that is missing, which
            // leaves their fields null.
            if ((layoutMain = FindViewById(Resource.Id.layoutMain)) != null)
            {
                if ((layoutTop = layoutMain.FindViewById(Resource.Id.layoutTop)) != null)
                {
                    // Recomputes map padding after every layout pass of the top panel, so the
                    // map's visible center follows changes in the panel's height.
                    if (layoutTop.ViewTreeObserver != null)
                        layoutTop.ViewTreeObserver.GlobalLayout += (o, e) => updateMapPadding();

                    layoutTop.AddRippleEffectToView();

                    var childLayout = layoutTop.FindViewById(Resource.Id.layoutChild);
                    if (childLayout != null)
                    {
                        // Strips vertical spacing from the child row and its two texts so they sit
                        // flush inside the compact top panel.
                        childLayout.SetMinimumHeight(0);
                        childLayout.SetViewPadding(top: 0, bottom: 0);
                        childLayout.SetViewMargin(top: 0, bottom: 0);

                        textViewNamePrimary = childLayout.FindViewById<TextView>(Android.Resource.Id.Text1);
                        textViewNamePrimary.SetViewPadding(top: 0);
                        textViewNamePrimary.SetViewMargin(top: 0);

                        textViewNameSecondary = childLayout.FindViewById<TextView>(Android.Resource.Id.Text2);
                        textViewNameSecondary.SetViewPadding(bottom: 0);
                        textViewNameSecondary.SetViewMargin(bottom: 0);
                    }

                    if ((layoutSection = layoutTop.FindViewById(Resource.Id.layoutSection)) != null)
                    {
                        layoutSection.AddRippleEffectToView();

                        layoutSection.Click += onLayoutSectionClicked;

                        if ((editTextSection = layoutSection.FindViewById<EditText>(Resource.Id.editText)) != null)
                        {
                            // Uses PaddingEnd when padding is relative and PaddingBottom
                            // otherwise. The matching margin is set to the negative of that value,
                            // so 8 px of padding gives a -8 px margin and the padding's space is
                            // taken back.
                            var bottomPadding = editTextSection.IsPaddingRelative ? editTextSection.PaddingEnd : editTextSection.PaddingBottom;

                            if (bottomPadding > 0)
                            {
                                if (editTextSection.LayoutParameters is ViewGroup.MarginLayoutParams lp)
                                {
                                    if (lp.IsMarginRelative)
                                        lp.MarginEnd = -bottomPadding;
                                    else
                                        lp.BottomMargin = -bottomPadding;
                                }
                            }
                        }
                    }

                    layoutProgressBar = layoutTop.FindViewById(Resource.Id.layoutProgressBar);
                }

                if ((layoutBottom = layoutMain.FindViewById(Resource.Id.layoutBottom)) != null)
                {
                    if (layoutBottom.ViewTreeObserver != null)
                        layoutBottom.ViewTreeObserver.GlobalLayout += (o, e) => updateMapPadding();

                    buttonOK = layoutBottom.FindViewById(Resource.Id.buttonOk);
                }
            }

            if ((layoutCenterView = FindViewById(Resource.Id.layoutCenterView)) != null)
            {
                marker = layoutCenterView.FindViewById<ImageView>(Resource.Id.ImageViewMarker);
            }

            if (SupportFragmentManager != null)
            {
                // GetMapAsync calls OnMapReady on this activity once the map is ready. All map
                // work waits for that callback.
                if ((mapFragment = SupportFragmentManager.FindFragmentById(Resource.Id.map) as Android.Gms.Maps.SupportMapFragment) != null)
                    mapFragment.GetMapAsync(this);
            }
        }

        protected override void OnWhenActivated(CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);

            // Everything bound here goes into the activation's disposables, so it is released when
            // the activity deactivates.
            this.DefaultViewForResultOnWhenActivated(disposables, false);
            this.DefaultDraweredViewOnWhenActivated(disposables, false);

            this.BindCommand(ViewModel, x => x.LayoutTopClickedCommand, x => x.layoutTop)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.PrimaryText, x => x.textViewNamePrimary.Text)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.SecondaryText, x => x.textViewNameSecondary.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutProgressBarVisible, x => x.layoutProgressBar.Visibility, BooleanToViewStatesTypeConverter.UseInvisible)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutSectionVisible, x => x.layoutSection.Visibility, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.Bind(ViewModel, x => x.SectionText, x => x.editTextSection.Text)
                .DisposeWith(disposables);

            ViewModel.WhenAnyValue(x => x.MarkerImage)
                .Subscribe(x => marker?.SetImageBitmap(x))
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, x => x.ButtonConfirmClickedCommand, x => x.buttonOK)
                .DisposeWith(disposables);
            // Forces OnPrepareOptionsMenu to run again so the toolbar OK item follows
            // IsButtonConfirmVisible.
            ViewModel.WhenAnyValue(x => x.IsButtonConfirmVisible)
                .Subscribe(x => InvalidateOptionsMenu())
                .DisposeWith(disposables);
        }

        protected override bool OnBackPressedLocal()
        {
            // An open drawer consumes the back press before normal back handling.
            if (this.DefaultDraweredViewOnBackPressed())
                return true;

            return base.OnBackPressedLocal();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.Menu_Default, menu);
            this.ColorizeToolbarMenu(menu);

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            if (menu != null)
            {
                var itemOK = menu.FindItem(Resource.Id.action_ok);

                if (itemOK != null)
                    itemOK.SetVisible(ViewModel == null || ViewModel.IsButtonConfirmVisible);
            }

            return base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.action_ok:
                    {
                        // ReactiveUI's Execute returns a cold observable, so the command runs only
                        // because of the Subscribe call.
                        ViewModel?.ButtonConfirmClickedCommand?.Execute()?.Subscribe();

                        return true;
                    }
                default:
                    {
                        return base.OnOptionsItemSelected(item);
                    }
            }
        }

        protected override void setToolbarTextColor(Android.Graphics.Color? value)
        {
            base.setToolbarTextColor(value);
            // Converts the nullable Android color to the shared Color type and passes null through
            // unchanged.
            this.DefaultDraweredViewSetToolbarTextColor(value.HasValue ? (CalveVia.Client.Common.Color)value.Value : null);
        }

        void onLayoutSectionClicked(object sender, EventArgs e)
        {
            // A tap anywhere in the section row moves focus into its edit text.
            if (editTextSection != null && !editTextSection.HasFocus)
                editTextSection.RequestFocus();
        }

        public void OnMapReady(Android.Gms.Maps.GoogleMap googleMap)
        {
            // The map is stored first because updateMapMyLocationEnabled, updateMapPadding and
            // bindMapEvents all do nothing while map is null.
            map = googleMap;

            map.UiSettings.CompassEnabled = true;
            map.UiSettings.IndoorLevelPickerEnabled = false;
            map.UiSettings.MyLocationButtonEnabled = true;
            map.UiSettings.MapToolbarEnabled = false;
            map.UiSettings.ZoomControlsEnabled = true;
            map.UiSettings.SetAllGesturesEnabled(true);

            map.BuildingsEnabled = true;
            map.SetIndoorEnabled(false);
            updateMapMyLocationEnabled(null);
            map.TrafficEnabled = false;

            UpdateMapStyle(this, map);
            // Padding is applied before events are bound, so the first MapCenter move already uses
            // the panel-adjusted center.
            updateMapPadding();

            bindMapEvents();
        }

        void bindMapEvents()
        {
            if (ViewModel == null)
                return;

            // WhenAnyValue emits the current center at once, so index 0 is the initial position.
            // It is applied at zoom 17, and later values only pan at the current zoom. A one-point
            // bounds has zero spans, so ProcessMapRegion always takes its centering branch here.
            ViewModel.WhenAnyValue(x => x.MapCenter)
                .Select((location, index) => (location, index))
                .Subscribe(x =>
                {
                    // A move caused by code is flagged only while the user has not moved the map.
                    if (ViewModel != null && !ViewModel.HasMapMoved)
                        ViewModel.HasMapMovedFromCode = true;

                    ProcessMapRegion(mapFragment, map, new Android.Gms.Maps.Model.LatLngBounds.Builder().Include(new Android.Gms.Maps.Model.LatLng(x.location.Latitude, x.location.Longitude)).Build(), x.index, 17);

                    // The CameraIdle subscription is set up later in this method, so the initial
                    // move reports MapMoveEndCommand itself, with the current camera target and no
                    // reason.
                    if (x.index == 0)
                        Observable.Return((location: (ILocationPosition)(Location)map.CameraPosition.Target, reason: (MoveReason?)null))
                            .InvokeCommand(this, y => y.ViewModel.MapMoveEndCommand)
                            .DisposeWith(MainDisposable);
                })
                .DisposeWith(MainDisposable);

            // Maps the start reason to MoveReason. A gesture gives User, an API animation gives
            // UserControl, and any other reason gives Developer.
            Observable.FromEventPattern<EventHandler<Android.Gms.Maps.GoogleMap.CameraMoveStartedEventArgs>, Android.Gms.Maps.GoogleMap.CameraMoveStartedEventArgs>(
                handler => map.CameraMoveStarted += handler,
                handler => map.CameraMoveStarted -= handler)
            .Select(args => args.EventArgs.Reason switch
            {
                Android.Gms.Maps.GoogleMap.OnCameraMoveStartedListener.ReasonGesture => MoveReason.User,
                Android.Gms.Maps.GoogleMap.OnCameraMoveStartedListener.ReasonApiAnimation => MoveReason.UserControl,
                _ => MoveReason.Developer
            })
            .InvokeCommand(this, x => x.ViewModel.MapMoveBeginCommand)
            .DisposeWith(MainDisposable);

            // Every time the camera settles, the view model gets the new target with a null
            // reason.
            Observable.FromEventPattern(
                handler => map.CameraIdle += handler,
                handler => map.CameraIdle -= handler)
            .Select(args => ((ILocationPosition)(Location)map.CameraPosition.Target, (MoveReason?)null))
            .InvokeCommand(this, x => x.ViewModel.MapMoveEndCommand)
            .DisposeWith(MainDisposable);

            // The mirrored collections stay subscribed until MainDisposable is disposed.
            ProcessMapItemCollections(this, map, ViewModel.MapPinCollection, mapPinCollection, ViewModel.MapLineCollection, mapLineCollection, MainDisposable);

            isMapEventsBound = true;
        }

        #region Public

        /// <summary>
        /// With index 0, a tiny or point region is centered at the given zoom. With a later index,
        /// a point region is only panned and the zoom is kept. Any wider region is fitted with
        /// NewLatLngBounds, padded by the simple marker size.
        /// </summary>
        public static void ProcessMapRegion(Android.Gms.Maps.SupportMapFragment mapFragment, Android.Gms.Maps.GoogleMap map, Android.Gms.Maps.Model.LatLngBounds region, int index, float zoom)
        {
            if (map == null)
                return;

            var lonDelta = Math.Abs(region.Northeast.Longitude - region.Southwest.Longitude);
            var latDelta = Math.Abs(region.Southwest.Latitude - region.Northeast.Latitude);

            // Zero for later indexes, which makes the span test false, so only an exact point is
            // centered.
            var degrees = index == 0 ? GetDegreesFromZoom(zoom) : 0;

            if (lonDelta <= 0 && latDelta <= 0 || index == 0 && lonDelta * MapCheckFactor < degrees && latDelta * MapCheckFactor < degrees)
            {
                var target = region.Center;

                Android.Gms.Maps.CameraUpdate cu;

                if (index == 0)
                    cu = Android.Gms.Maps.CameraUpdateFactory.NewLatLngZoom(target, zoom);
                else
                    cu = Android.Gms.Maps.CameraUpdateFactory.NewLatLng(target);

                map.MoveCamera(cu);
            }
            else
            {
                var cu = Android.Gms.Maps.CameraUpdateFactory.NewLatLngBounds(region, (int)getMarkerSize(mapFragment.Context));

                try
                {
                    map.MoveCamera(cu);
                }
                catch (Java.Lang.IllegalStateException)
                {
                    var vto = mapFragment?.View?.ViewTreeObserver;

                    if (vto != null && vto.IsAlive)
                        vto.AddOnGlobalLayoutListener(new MapGlobalLayoutListener(mapFragment, map, cu));
                }
            }
        }

        /// <summary>
        /// A one-shot layout listener: on the first layout after it is registered, it removes
        /// itself and applies the stored camera update.
        /// </summary>
        private class MapGlobalLayoutListener : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
        {
            private Android.Gms.Maps.SupportMapFragment _mapFragment;
            private Android.Gms.Maps.GoogleMap _map;
            private Android.Gms.Maps.CameraUpdate _cameraUpdate;

            public MapGlobalLayoutListener(Android.Gms.Maps.SupportMapFragment mapFragment, Android.Gms.Maps.GoogleMap map, Android.Gms.Maps.CameraUpdate cameraUpdate)
            {
                _mapFragment = mapFragment;
                _map = map;
                _cameraUpdate = cameraUpdate;
            }

            public void OnGlobalLayout()
            {
                var vto = _mapFragment?.View?.ViewTreeObserver;

                if (vto != null && vto.IsAlive)
                {
                    // API levels below 16 only have the older removal method.
                    if ((int)Build.VERSION.SdkInt < 16)
                        vto.RemoveGlobalOnLayoutListener(this);
                    else
                        vto.RemoveOnGlobalLayoutListener(this);
                }

                _map?.MoveCamera(_cameraUpdate);
            }
        }

        /// <summary>
        /// The visible longitude span halves with each zoom level. Zoom 0 gives 360 degrees, and
        /// zoom 15 gives 360/32768 ≈ 0.011 degrees.
        /// </summary>
        public static double GetDegreesFromZoom(float zoom)
        {
            return 360.0 / Math.Pow(2, zoom);
        }

        /// <summary>
        /// Mirrors both view-model collections onto the map. Each is first filled from its current
        /// contents, then kept in step through the collection's change events.
        /// </summary>
        public static void ProcessMapItemCollections(Context context, Android.Gms.Maps.GoogleMap map, ObservableCollection<PinViewModel> pointViewModelCollection, ICollection<Android.Gms.Maps.Model.Marker> pointCollection, ObservableCollection<LineViewModel> lineViewModelCollection, ICollection<Android.Gms.Maps.Model.Polyline> lineCollection, CompositeDisposable disposables)
        {
            if (map == null)
                return;

            ProcessMapItemCollection(pointViewModelCollection, pointCollection,
            (o, i, b) =>
            {
                switch (o)
                {
                    // Numbered pin: its icon is drawn by GetPointBitmap from the pin's index and
                    // colors.
                    case PointPinViewModel pointPinViewModel:
                        {
                            var p = pointPinViewModel;

                            return map.AddMarker(
                                    new Android.Gms.Maps.Model.MarkerOptions()
                                        .SetIcon(Android.Gms.Maps.Model.BitmapDescriptorFactory.FromBitmap(
                                            GetPointBitmap(context, p.Index, (Android.Graphics.Color)p.BackgroundColor, (Android.Graphics.Color)p.FontColor)))
                                        .SetPosition(new Android.Gms.Maps.Model.LatLng(p.Location.Latitude, p.Location.Longitude))
                                        .Draggable(false)
                                        .Visible(true));
                        }

                    // Driver pin: a vector icon is drawn at markerSize, centered on its position
                    // with the 0.5 anchor, and turned by bearing minus 90. A bearing of 0 gives a
                    // rotation of -90, and 90 gives 0.
                    case DriverPinViewModel driverPinViewModel:
                        {
                            var dimensionPixelSize = context.Resources.GetDimension(Resource.Dimension.markerSize);
                            var bitmap = Bitmap.CreateBitmap((int)dimensionPixelSize, (int)dimensionPixelSize, Bitmap.Config.Argb8888);

                            var canvas = new Canvas(bitmap);
                            var drawable = VectorDrawableCompat.Create(context.Resources, Resource.Drawable.icon_32dp_melleno, null);
                            var wrappedDrawable = DrawableCompat.Wrap(drawable);
                            wrappedDrawable = wrappedDrawable.Mutate();

                            wrappedDrawable.SetBounds(0, 0, (int)dimensionPixelSize, (int)dimensionPixelSize);
                            wrappedDrawable.Draw(canvas);

                            var p = driverPinViewModel.Location;

                            var markerOptions = new Android.Gms.Maps.Model.MarkerOptions()
                                .SetIcon(Android.Gms.Maps.Model.BitmapDescriptorFactory.FromBitmap(bitmap))
                                .SetPosition(new Android.Gms.Maps.Model.LatLng(p.Latitude, p.Longitude))
                                .Anchor(0.5f, 0.5f)
                                .Draggable(false)
                                .Visible(true);

                            if (driverPinViewModel.Bearing.HasValue)
                                markerOptions = markerOptions.SetRotation(driverPinViewModel.Bearing.Value - 90);

                            return map.AddMarker(markerOptions);
                        }

                    // Any other pin type gets a default marker at its location.
                    default:
                        {
                            return map.AddMarker(
                                    new Android.Gms.Maps.Model.MarkerOptions()
                                        .SetPosition(new Android.Gms.Maps.Model.LatLng(o.Location.Latitude, o.Location.Longitude))
                                        .Draggable(false)
                                        .Visible(true));
                        }
                }
            },
            (o, i) =>
            {
                // Relies on pointCollection having the same order as the view models, which
                // ProcessMapItemCollection keeps for list collections.
                pointCollection.ElementAt(i).Remove();
            },
            () =>
            {
                // Removes every marker from the map. The fill step then clears the list itself.
                foreach (var o in pointCollection)
                    o.Remove();
            },
            disposables);

            ProcessMapItemCollection(lineViewModelCollection, lineCollection,
                (o, i, b) =>
                {
                    return map.AddPolyline(
                        new Android.Gms.Maps.Model.PolylineOptions()
                            .Add(o.Coordinates.Select(l => new Android.Gms.Maps.Model.LatLng(l.Latitude, l.Longitude)).ToArray())
                            .InvokeColor((int)o.Color)
                            .InvokeWidth(6));
                },
                (o, i) =>
                {
                    lineCollection.ElementAt(i).Remove();
                },
                () =>
                {
                    foreach (var o in lineCollection)
                        o.Remove();
                },
                disposables);
        }

        /// <summary>
        /// fill calls reset to clear the map items, empties itemCollection and rebuilds it in order
        /// with insert(..., true). Collection changes are passed through e.Apply to three
        /// callbacks: one inserts, one removes, and fill handles resets. The event handler is
        /// removed when the given disposables are disposed.
        /// </summary>
        public static void ProcessMapItemCollection<TViewModel, TItem>(ObservableCollection<TViewModel> viewModelCollection, ICollection<TItem> itemCollection, Func<TViewModel, int, bool, TItem> insert, Action<TViewModel, int> removeAt, Action reset, CompositeDisposable disposables)
        {
            void fill()
            {
                reset();
                itemCollection.Clear();
                for (var i = 0; i < viewModelCollection.Count; i++)
                    itemCollection.Add(insert(viewModelCollection[i], i, true));
            }
            void onCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => e.Apply(
                (o, i, b) =>
                {
                    var item = insert((TViewModel)o, i, b);
                    // Inserting at i keeps positions aligned for a list collection; other
                    // collection types can only append.
                    if (itemCollection is IList<TItem> list)
                        list.Insert(i, item);
                    else
                        itemCollection.Add(item);
                },
                (o, i) =>
                {
                    // removeAt runs before the item leaves the collection, because removeAt finds
                    // the map item by that same index.
                    removeAt((TViewModel)o, i);
                    itemCollection.Remove(itemCollection.ElementAt(i));
                },
                fill);
            fill();
            viewModelCollection.CollectionChanged += onCollectionChanged;
            disposables.Add(Disposable.Create(() => viewModelCollection.CollectionChanged -= onCollectionChanged));
        }

        #region Styling

        public static void UpdateMapStyle(Activity activity, Android.Gms.Maps.GoogleMap map)
        {
            if (map == null)
                return;

            // Any failure to load or apply the style is ignored, and the map keeps its default
            // look.
            try
            {
                map.SetMapStyle(Android.Gms.Maps.Model.MapStyleOptions.LoadRawResourceStyle(activity, Resource.Raw.MapStyle));
            }
            catch
            {

            }
        }

        void updateMapPadding()
        {
            // Top padding is the distance from the content top to the bottom of the top panel.
            // Bottom padding is the distance from the bottom panel's top to the content bottom.
            var topPadding = GetPaddingValue(layoutTop, true);
            var bottomPadding = GetPaddingValue(layoutBottom, false);

            // The center view gets the same padding, so its marker sits at the padded map center.
            layoutCenterView.SetViewPadding(top: topPadding, bottom: bottomPadding);

            UpdateMapPadding(this, layoutTop, map, 0, topPadding, 0, bottomPadding);
        }

        /// <summary>
        /// Reads one padding side from the Java map kept in a view's Tag, keyed by the gravity
        /// flag's integer value. It returns 0 when the map or the entry is missing.
        /// </summary>
        static int getMapPaddingValue(IMap map, GravityFlags key)
        {
            if (map == null)
                return 0;

            if (!(map.Get((int)key) is Java.Lang.Integer value))
                return 0;

            return value.IntValue();
        }

        static void setMapPaddingValue(IMap map, GravityFlags key, int value)
        {
            if (map == null)
                return;

            map.Put((int)key, new Java.Lang.Integer(value));
        }

        /// <summary>
        /// Returns false when the map is null or the four values equal the ones cached in the
        /// view's Tag. Otherwise it sets the padding, stores the values and returns true.
        /// SetPadding moves the visible center, so the camera is moved back to its earlier target
        /// whenever that target changed.
        /// </summary>
        public static bool UpdateMapPadding(Context context, View view, Android.Gms.Maps.GoogleMap map, int left, int top, int right, int bottom)
        {
            if (map == null)
                return false;

            IMap viewPaddingsMap = null;

            if (view != null)
            {
                viewPaddingsMap = view.Tag as IMap;
                if (viewPaddingsMap != null)
                {
                    if (getMapPaddingValue(viewPaddingsMap, GravityFlags.Left) == left &&
                        getMapPaddingValue(viewPaddingsMap, GravityFlags.Top) == top &&
                        getMapPaddingValue(viewPaddingsMap, GravityFlags.Right) == right &&
                        getMapPaddingValue(viewPaddingsMap, GravityFlags.Bottom) == bottom)
                        return false;
                }
            }

            var cameraTarget = map.CameraPosition.Target;
            map.SetPadding(left, top, right, bottom);

            if (view != null)
            {
                if (viewPaddingsMap == null)
                    viewPaddingsMap = new HashMap();

                setMapPaddingValue(viewPaddingsMap, GravityFlags.Left, left);
                setMapPaddingValue(viewPaddingsMap, GravityFlags.Top, top);
                setMapPaddingValue(viewPaddingsMap, GravityFlags.Right, right);
                setMapPaddingValue(viewPaddingsMap, GravityFlags.Bottom, bottom);

                // A Tag that is not an IMap is replaced by the new padding map.
                view.Tag = viewPaddingsMap as Java.Lang.Object;
            }

            var newCameraTarget = map.CameraPosition.Target;
            if (cameraTarget != null && (newCameraTarget == null || !newCameraTarget.Equals(cameraTarget)))
                map.MoveCamera(Android.Gms.Maps.CameraUpdateFactory.NewLatLng(cameraTarget));

            return true;
        }

        /// <summary>
        /// Top case: starts from the view's Bottom and adds each ancestor's Top up to the content
        /// root. A panel at Top 0 that is 120 tall gives 120. Bottom case: the first ancestor gives
        /// its height minus view.Top, and each higher ancestor adds its height minus the previous
        /// container's Bottom. A view at Top 900 in a 1000-tall parent gives 100. An invisible
        /// ancestor or a zero-height view gives 0.
        /// </summary>
        public static int GetPaddingValue(View view, bool isTop)
        {
            if (view == null || view.Height <= 0 || !view.IsViewVisible())
                return 0;

            var value = isTop ? view.Bottom : 0;

            var parent = view.Parent;

            if (parent != null)
            {
                var isFirst = true;

                do
                {
                    if (parent is View currentView)
                    {
                        // The walk stops at the activity's content view, so window decor above it
                        // is not counted.
                        if (currentView.Id == Android.Resource.Id.Content)
                            break;

                        if (!currentView.IsViewVisible())
                            return 0;

                        var currentValue = isTop ? currentView.Top : currentView.Height <= 0 ? 0 : isFirst ? view.Top : view.Bottom;

                        if (!isTop && currentValue > 0)
                            currentValue = currentView.Height - currentValue;

                        if (currentValue > 0)
                            value += currentValue;

                        if (!isTop)
                        {
                            view = currentView;
                            isFirst = false;
                        }
                    }

                    parent = parent.Parent;
                }
                while (parent != null);
            }

            if (value > 0)
                return value;
            else
                return 0;
        }

        /// <summary>
        /// Returns the simple marker dimension in pixels, or 0 when no context resolves.
        /// </summary>
        private static float getMarkerSize(Context context = null)
        {
            context = context.GetContext();

            if (context != null)
                return context.Resources.GetDimension(Resource.Dimension.markerSizeSimple);
            else
                return 0f;
        }

        /// <summary>
        /// Draws the circle icon at the simple marker size and prints index plus one, so index 0
        /// shows "1". The text box is half the marker size. For 48 px that is 24, and the paint
        /// starts at 14.4 and drops in 0.5 steps until the text fits in 24 or the size falls below
        /// 5. The text is centered horizontally, with its vertical center at half the box height.
        /// </summary>
        public static Bitmap GetPointBitmap(Context context, int index, Android.Graphics.Color? backgroundColor, Android.Graphics.Color? fontColor)
        {
            var dimensionPixelSize = getMarkerSize(context);
            var bitmap = Bitmap.CreateBitmap((int)dimensionPixelSize, (int)dimensionPixelSize, Bitmap.Config.Argb8888);

            var canvas = new Canvas(bitmap);
            var drawable = VectorDrawableCompat.Create(context.GetContext().Resources, Resource.Drawable.icon_24dp_circle_center, null);
            var wrappedDrawable = DrawableCompat.Wrap(drawable);
            wrappedDrawable = wrappedDrawable.Mutate();

            wrappedDrawable.SetBounds(0, 0, (int)dimensionPixelSize, (int)dimensionPixelSize);
            wrappedDrawable.Draw(canvas);

            var text = (index + 1).ToString();

            var textSize = (int)(dimensionPixelSize * 0.5);

            Paint p = new Paint();
            p.SetTypeface(Typeface.DefaultBold);
            p.SetStyle(Paint.Style.Fill);
            p.AntiAlias = true;
            p.TextAlign = Paint.Align.Left;
            p.Color = Android.Graphics.Color.Black;
            p.TextSize = textSize * 0.6f;

            Rect bounds = new Rect();

            while (true)
            {
                p.GetTextBounds(text, 0, text.Length, bounds);

                if (p.TextSize >= 5 && (bounds.Width() > textSize || bounds.Height() > textSize))
                    p.TextSize = p.TextSize - 0.5f;
                else
                    break;
            }

            canvas.DrawText(text, dimensionPixelSize / 2 - bounds.Width() / 2 - bounds.Left, textSize / 2f + bounds.Height() / 2 - bounds.Bottom, p);

            return bitmap;
        }

        #endregion

        #region Window result

        public void SetWindowResult(bool isSuccess, PointViewResult result = null)
        {
            // The helper receives isResultSet by reference together with the success flag and
            // result.
            this.DefaultViewForResultSetWindowResult(isSuccess, result, ref isResultSet);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Reports an unsuccessful result as the activity is destroyed.
            SetWindowResult(false);
        }

        #endregion

        #endregion
    }
}
