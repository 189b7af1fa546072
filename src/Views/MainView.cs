/*
 * Runs the main order screen: a map under a top panel of route points and a bottom panel with
 * order options, payment method, cost and a create button, plus a modal overlay with order data
 * and a car-search progress view. OnAfterInflate looks up every view once and asks for the map
 * asynchronously. OnWhenActivated binds those views to the view model for each activation.
 * onViewModelChanged and OnMapReady can run in either order, so the points adapter and the map
 * event wiring are each started from both, once both inputs exist. Panel layout passes keep the
 * map padding in step with whichever panels are showing. The nested PointCallback turns swipes and
 * drags on route points into delete and move calls on the view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Support.Design.Widget;
using Android.Support.Graphics.Drawable;
using Android.Support.V4.Graphics.Drawable;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V7.Widget.Helper;
using Android.Views;
using Android.Widget;
using ReactiveUI;
using ReactiveUI.AndroidSupport;
using Splat;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using CalveVia.Client.Common;
using CalveVia.Client.Controls.Maps;
using CalveVia.Client.ViewModels;
using CalveVia.Client.ViewModels.Order;
using CalveVia.Client.Views.Geo;
using CalveVia.Client.Views.Order;
using ua.com.calvevia.online;
using ua.com.calvevia.online.ui;
using ua.com.calvevia.online.ui.Payment;
using Math = System.Math;
using Color = Android.Graphics.Color;
using ImageButton = ua.com.calvevia.online.ui.ImageButton;
using MapView = CalveVia.Client.Views.Geo.MapView;
using Utilities = ua.com.calvevia.online.ui.Utilities;

namespace CalveVia.Client.Views
{
    /// <summary>
    /// Portrait only, and AdjustPan pans the window content instead of resizing it when the soft
    /// keyboard opens.
    /// </summary>
    [Activity(
        Theme = "@style/CalveViaTheme.Map",
        ScreenOrientation = ScreenOrientation.Portrait,
        Label = "@string/app_name",
        WindowSoftInputMode = SoftInput.AdjustPan)]
    public class MainView : BaseLocationEnabledView<MainViewViewModel>,
        IViewForResult<MainViewViewModel, int?>, IDraweredView<MainViewViewModel>, IOnMapReadyCallback
    {
        public const int LIST_VIEW_ITEM_MENU_IMAGE_MARGIN = 5;
        public const int REQUEST_CODE = 0;

        protected override int GoogleApiClientId => 0;
        /// <summary>
        /// Layout resource for this screen; OnAfterInflate then finds its views by id under it.
        /// </summary>
        protected override int? InflateResourceId => Resource.Layout.main;

        /// <summary>
        /// Root of the non-modal UI. Its visibility follows IsLayoutMainVisible, and it also serves
        /// as LocationPermissionLayout.
        /// </summary>
        private View layoutMain;

        // верхняя часть
        //   список точек
        private View layoutTop;
        /// <summary>
        /// Its laid-out size gives the top map padding while the modal is hidden, so a GlobalLayout
        /// handler on it recomputes the padding.
        /// </summary>
        private View layoutListView;
        /// <summary>
        /// Route point list in the top panel. It gets its adapter, layout manager and touch helper
        /// in setRecyclerViewPointsAdapter.
        /// </summary>
        private RecyclerView recyclerViewPoints;
        /// <summary>
        /// Created at most once. While it is null, setRecyclerViewPointsAdapter may still build it.
        /// </summary>
        private PointItemAdapter<MainViewViewModel> recyclerViewPointsAdapter;

        //   кнопка добавления новой точки в конец маршрута
        private View buttonAddPoint;

        // нижняя часть
        private View layoutBottom;

        //   layoutOrderParametersContainer
        private View buttonOrderOptions;

        //   кнопка выбора способа оплаты
        private View layoutCostPaymentMethod;
        /// <summary>
        /// Payment method icon in the bottom panel. It is set through
        /// MethodFragment.SetImageViewResource, so standard and non-standard image resources are
        /// handled there.
        /// </summary>
        private ImageView imageViewCostPaymentMethod;
        private TextView textViewCostPaymentMethod;

        //   кнопка создания заказа
        private View buttonCreate;
        private View buttonCreateTextView;

        //   стоимость заказа
        private View layoutCost;
        /// <summary>
        /// Cost currency and value texts sit inside the create button, so a change in cost
        /// visibility also invalidates that button.
        /// </summary>
        private TextView textViewCostValueCurrency;
        private TextView textViewCostValueCost;
        private View layoutCostProgressBar;

        // модальный диалог с параметрами поиска
        private View layoutModal;

        /// <summary>
        /// Replaces layoutListView as the source of the top map padding while the modal is visible.
        /// </summary>
        private View layoutModalTop;

        //   маршрут
        private TextView layoutModalOrderDataRouteTextViewEmpty;
        /// <summary>
        /// Modal copy of the route. Each time the list becomes visible with a non-null collection,
        /// it gets a new single-line adapter and layout manager.
        /// </summary>
        private RecyclerView layoutModalOrderDataRouteListView;
        private PointItemAdapter<MainViewViewModel> layoutModalOrderDataRouteListAdapter;

        //   способ оплаты
        private ImageView layoutModalOrderCostImageViewPaymentMethod;
        private TextView layoutModalOrderDataCostTextViewPaymentMethod;

        //   стоимость заказа
        private View layoutModalOrderDataCostValue;
        private TextView layoutModalOrderDataCostTextViewCurrency;
        private TextView layoutModalOrderDataCostTextView;

        //   тип авто
        private ImageView layoutModalOrderDataCarTypeImageView;
        private TextView layoutModalOrderDataCarTypeTextView;

        //   параметры
        private View layoutModalOrderDataParametersContainerImages;
        /// <summary>
        /// Redrawn from ViewModel.ParameterItemCollection at activation and on every change to that
        /// collection.
        /// </summary>
        private OrderParameterLayout layoutModalOrderDataParametersImages;

        //   поиск авто
        private View layoutModalProgressBar;

        /// <summary>
        /// The container's visibility is bound separately from the progress view inside it, whose
        /// sweep angle and text are bound as well.
        /// </summary>
        private View layoutModalProgressCarSearchContainer;
        private OrderCarSearchLayout layoutModalProgressCarSearch;
        private TextView layoutModalProgressCarSearchTextView;

        //   кнопка отмены
        private View layoutModalBottom;

        private View buttonCancel;

        /// <summary>
        /// Found in OnAfterInflate and asked for the map there. ProcessMapRegion also uses it when
        /// it fits regions.
        /// </summary>
        private SupportMapFragment mapFragment;
        /// <summary>
        /// Null until OnMapReady runs, so updateMapPadding does nothing before the map exists.
        /// </summary>
        private GoogleMap map;
        /// <summary>
        /// Native markers and polylines, kept in step with ViewModel.MapPinCollection and
        /// ViewModel.MapLineCollection by MapView.ProcessMapItemCollections.
        /// </summary>
        private readonly System.Collections.ObjectModel.Collection<Marker> mapPinCollection = new System.Collections.ObjectModel.Collection<Marker>();
        private readonly System.Collections.ObjectModel.Collection<Polyline> mapLineCollection = new System.Collections.ObjectModel.Collection<Polyline>();
        /// <summary>
        /// Index of the latest MapRegion emission, -1 before any. The first emission gets index 0,
        /// so updateMapPadding re-fits the region only from the second emission on. For example,
        /// after the initial value only (index 0) a padding change leaves the camera alone; after
        /// one more region (index 1) each padding change fits that region again.
        /// </summary>
        private int mapRegionIndex = -1;

        /// <summary>
        /// Backing fields for the two toolbar properties below. The drawer helpers update them
        /// through ref parameters.
        /// </summary>
        private bool isToolbarDrawerVisible;
        private bool toolbarBackButtonVisibleValue;
        private bool isLocationUpdateNeeded;
        /// <summary>
        /// Set once bindMapEvents has wired everything. It lets onViewModelChanged skip re-binding
        /// when the map is already wired.
        /// </summary>
        private bool isMapEventsBound;

        /// <summary>
        /// Passed by reference to the view-for-result helper by every SetWindowResult call,
        /// including the one made from OnDestroy.
        /// </summary>
        private bool isResultSet;

        public DrawerLayout DrawerLayout { get; set; }
        public ActionBarDrawerToggle DrawerToggle { get; set; }
        public Drawer Drawer { get; set; }

        /// <summary>
        /// The setter lets the drawer helper decide the visibility. The helper writes the base
        /// back-button property through the lambda and gets the stored back-button value alongside.
        /// </summary>
        public bool IsToolbarDrawerVisible
        {
            get => isToolbarDrawerVisible;
            set => this.SetToolbarDrawerVisible(value, ref isToolbarDrawerVisible,
                baseValue => base.IsToolbarBackButtonVisible = baseValue,
                toolbarBackButtonVisibleValue);
        }

        /// <summary>
        /// Reads true only when the base property and the locally stored value are both true. The
        /// setter lets the drawer helper update both.
        /// </summary>
        public override bool IsToolbarBackButtonVisible
        {
            get => base.IsToolbarBackButtonVisible && toolbarBackButtonVisibleValue;

            set => this.DefaultDraweredViewSetToolbarBackButtonVisible(value,
                baseValue => base.IsToolbarBackButtonVisible = baseValue,
                ref toolbarBackButtonVisibleValue);
        }

        /// <summary>
        /// Each lookup is nested under its parent and guarded, so a missing view leaves that field
        /// and its children null instead of throwing here. The map is requested last.
        /// </summary>
        protected override void OnAfterInflate()
        {
            base.OnAfterInflate();

            this.DefaultDraweredViewOnAfterInflate();

            // Lookups start from the specific parent because ids such as layoutTop, layoutBottom
            // and layoutCostPaymentMethod appear both in the main panels and in the modal.
            if ((layoutMain = FindViewById(Resource.Id.layoutMain)) != null)
            {
                if ((layoutTop = layoutMain.FindViewById(Resource.Id.layoutTop)) != null)
                {
                    if ((layoutListView = layoutTop.FindViewById(Resource.Id.layoutListView)) != null)
                    {
                        if (layoutListView.ViewTreeObserver != null)
                        {
                            // GlobalLayout fires after every layout pass, so any change in this
                            // panel's size feeds straight into the map padding.
                            layoutListView.ViewTreeObserver.GlobalLayout += (o, e) => updateMapPadding();
                        }

                        // Panels reuse the platform's generic ids (List, Text1, Text2, Icon,
                        // Content) for their inner views, which is why lookups are always scoped
                        // to the enclosing panel.
                        recyclerViewPoints = layoutListView.FindViewById<RecyclerView>(Android.Resource.Id.List);
                        // Builds the adapter now if a view model is already set. Otherwise
                        // onViewModelChanged does it later.
                        setRecyclerViewPointsAdapter();
                    }
                    buttonAddPoint = layoutTop.FindViewById(Resource.Id.buttonAddPoint);
                }

                if ((layoutBottom = layoutMain.FindViewById(Resource.Id.layoutBottom)) != null)
                {
                    if (layoutBottom.ViewTreeObserver != null)
                    {
                        layoutBottom.ViewTreeObserver.GlobalLayout += (o, e) => updateMapPadding();
                    }

                    View layoutOrderParametersContainer;
                    if ((layoutOrderParametersContainer =
                            layoutBottom.FindViewById(Resource.Id.layoutOrderParameters)) != null)
                    {
                        if ((buttonOrderOptions =
                                layoutOrderParametersContainer.FindViewById(Resource.Id.buttonOptions)) != null)
                        {
                            ImageButton.AddRippleEffectToView(buttonOrderOptions);
                        }

                        if ((layoutCostPaymentMethod =
                                layoutOrderParametersContainer.FindViewById(Resource.Id.layoutCostPaymentMethod)) !=
                            null)
                        {
                            ImageButton.AddRippleEffectToView(layoutCostPaymentMethod);

                            imageViewCostPaymentMethod = layoutCostPaymentMethod.FindViewById<ImageView>(Android.Resource.Id.Icon1);
                            textViewCostPaymentMethod = layoutCostPaymentMethod.FindViewById<TextView>(Android.Resource.Id.Text2);
                        }
                    }

                    if ((buttonCreate = layoutBottom.FindViewById(Resource.Id.buttonCreate)) != null)
                    {
                        ImageButton.AddRippleEffectToView(buttonCreate);

                        // Both lookups are null-conditional, so a missing content view just leaves
                        // the text view null.
                        buttonCreateTextView = buttonCreate.FindViewById(Android.Resource.Id.Content)?.FindViewById(Android.Resource.Id.Text1);

                        if ((layoutCost = buttonCreate.FindViewById(Resource.Id.layoutCost)) != null)
                        {
                            textViewCostValueCurrency = layoutCost.FindViewById<TextView>(Android.Resource.Id.Text1);
                            textViewCostValueCost = layoutCost.FindViewById<TextView>(Android.Resource.Id.Text2);
                            layoutCostProgressBar = layoutCost.FindViewById(Resource.Id.layoutCostProgressBar);
                        }
                    }
                }
            }

            // modals
            if ((layoutModal = FindViewById(Resource.Id.layoutModal)) != null)
            {
                // Scoped to layoutModal, so this finds the modal's own top panel and not the one
                // under layoutMain.
                layoutModalTop = layoutModal.FindViewById(Resource.Id.layoutTop); 
                if (layoutModalTop != null)
                {
                    if (layoutModalTop.ViewTreeObserver != null)
                    {
                        layoutModalTop.ViewTreeObserver.GlobalLayout += (o, e) => updateMapPadding();
                    }

                    View layoutModalOrderDataRoute;
                    if ((layoutModalOrderDataRoute =
                            layoutModalTop.FindViewById(Resource.Id.layoutOrderDataRoute)) != null)
                    {
                        layoutModalOrderDataRouteTextViewEmpty = layoutModalOrderDataRoute.FindViewById<TextView>(Android.Resource.Id.Text1);
                        layoutModalOrderDataRouteListView = layoutModalOrderDataRoute.FindViewById<RecyclerView>(Android.Resource.Id.List);
                    }

                    View layoutModalOrderCostContainer;
                    if ((layoutModalOrderCostContainer =
                            layoutModalTop.FindViewById(Resource.Id.layoutCost)) != null)
                    {
                        layoutModalOrderCostImageViewPaymentMethod =
                            layoutModalOrderCostContainer.FindViewById<ImageView>(Android.Resource.Id.Icon);

                        View layoutModalOrderCostPaymentMethodContainer;
                        if ((layoutModalOrderCostPaymentMethodContainer =
                                layoutModalOrderCostContainer.FindViewById(
                                    Resource.Id.layoutCostPaymentMethod)) != null)
                        {
                            layoutModalOrderDataCostTextViewPaymentMethod =
                                layoutModalOrderCostPaymentMethodContainer.FindViewById<TextView>(Android.Resource.Id
                                    .Text2);
                        }

                        if ((layoutModalOrderDataCostValue =
                                layoutModalOrderCostContainer.FindViewById(
                                    Android.Resource.Id.Content)) != null)
                        {
                            layoutModalOrderDataCostTextViewCurrency =
                                layoutModalOrderDataCostValue.FindViewById<TextView>(Android.Resource.Id.Text1);
                            layoutModalOrderDataCostTextView =
                                layoutModalOrderDataCostValue.FindViewById<TextView>(Android.Resource.Id.Text2);
                        }
                    }

                    View layoutModalOrderDataParameters;
                    if ((layoutModalOrderDataParameters =
                            layoutModalTop.FindViewById(Resource.Id.layoutOrderDataParameters)) != null)
                    {
                        View layoutModalOrderDataCarType;
                        if ((layoutModalOrderDataCarType =
                                layoutModalOrderDataParameters.FindViewById(Resource.Id.layoutOrderDataCarType)) !=
                            null)
                        {
                            layoutModalOrderDataCarTypeImageView =
                                layoutModalOrderDataCarType.FindViewById<ImageView>(Android.Resource.Id.Icon);
                            layoutModalOrderDataCarTypeTextView =
                                layoutModalOrderDataCarType.FindViewById<TextView>(Android.Resource.Id.Text2);
                        }

                        if ((layoutModalOrderDataParametersContainerImages =
                                layoutModalOrderDataParameters.FindViewById(Resource.Id.layoutOrderParameters)) !=
                            null)
                        {
                            layoutModalOrderDataParametersImages = layoutModalOrderDataParametersContainerImages
                                .FindViewById<OrderParameterLayout>(Android.Resource.Id.List);
                        }
                    }
                }

                View layoutModalProgress;
                if ((layoutModalProgress = layoutModal.FindViewById(Android.Resource.Id.Progress)) != null)
                {
                    // The modal's general progress bar uses the SecondaryProgress id inside the
                    // Progress container.
                    layoutModalProgressBar = layoutModalProgress.FindViewById(Android.Resource.Id.SecondaryProgress);

                    layoutModalProgressCarSearchContainer =
                        layoutModalProgress.FindViewById(Resource.Id.layoutProgressCarSearch);
                    if (layoutModalProgressCarSearchContainer != null)
                    {
                        layoutModalProgressCarSearch = layoutModalProgressCarSearchContainer
                            .FindViewById<OrderCarSearchLayout>(Android.Resource.Id.Content);
                        if (layoutModalProgressCarSearch != null)
                        {
                            layoutModalProgressCarSearchTextView =
                                layoutModalProgressCarSearch.FindViewById<TextView>(Android.Resource.Id.Text2);
                        }
                    }
                }

                if ((layoutModalBottom = layoutModal.FindViewById(Resource.Id.layoutBottom)) != null)
                {
                    if (layoutModalBottom.ViewTreeObserver != null)
                    {
                        layoutModalBottom.ViewTreeObserver.GlobalLayout += (o, e) => updateMapPadding();
                    }

                    buttonCancel = layoutModalBottom.FindViewById(Resource.Id.buttonCancel);
                }
            }

            // GetMapAsync calls OnMapReady on this activity later. Until then map stays null.
            if (SupportFragmentManager != null)
            {
                if ((mapFragment =
                        SupportFragmentManager.FindFragmentById(Resource.Id.map) as SupportMapFragment) != null)
                {
                    mapFragment.GetMapAsync(this);
                }
            }
        }

        /// <summary>
        /// Every subscription here goes into the activation disposables, so all of them end when
        /// the view is deactivated and are created again on the next activation.
        /// </summary>
        protected override void OnWhenActivated(CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);

            this.DefaultDraweredViewOnWhenActivated(disposables);

            // A change in main visibility changes the layout, so the padding is recomputed right
            // away as well as on the next layout pass.
            ViewModel.WhenAnyValue(x => x.IsLayoutMainVisible)
                .Subscribe(x =>
                {
                    layoutMain.SetViewVisible(x);
                    updateMapPadding();
                })
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsButtonAddPointVisible, x => x.buttonAddPoint.Visibility,
                    null, BooleanToViewStatesTypeConverter.UseInvisible)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonAddPointClickedCommand, x => x.buttonAddPoint)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonCreateClickedCommand, x => x.buttonCreate)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonOptionsClickedCommand, x => x.buttonOrderOptions)
                .DisposeWith(disposables);

            // One flag drives both the bottom-panel cost and the modal cost value. The create
            // button is invalidated because the cost block is drawn inside it.
            ViewModel.WhenAnyValue(x => x.IsLayoutCostVisible)
                .Subscribe(x =>
                {
                    layoutCost.SetViewVisible(x, true);
                    buttonCreate?.Invalidate();

                    layoutModalOrderDataCostValue.SetViewVisible(x, true);
                })
                .DisposeWith(disposables);

            // Only the bottom panel has a cost progress bar. The modal cost has none.
            ViewModel.WhenAnyValue(x => x.IsLayoutCostProgressBarVisible)
                .Subscribe(x => { layoutCostProgressBar.SetViewVisible(x, true); })
                .DisposeWith(disposables);

            ViewModel.WhenAnyValue(x => x.PaymentMethod.Text)
                .BindTo(this, x => x.textViewCostPaymentMethod.Text)
                .DisposeWith(disposables);

            // Joins the image resource and its standard flag, so the icon is set again when either
            // one changes. Item1 is the resource and Item2 the flag.
            ViewModel.WhenAnyValue(x => x.PaymentMethod.ImageResource, x => x.PaymentMethod.IsStandardImageResource, (imageResource, isStandard) => (imageResource, isStandard))
                .Subscribe(x =>
                {
                    MethodFragment.SetImageViewResource(imageViewCostPaymentMethod, x.Item1, x.Item2);
                })
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, x => x.ButtonPaymentMethodClickedCommand, x => x.layoutCostPaymentMethod)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.CurrencyText, x => x.textViewCostValueCurrency.Text)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.CostText, x => x.textViewCostValueCost.Text)
                .DisposeWith(disposables);

            // modals
            this.OneWayBind(ViewModel, x => x.IsLayoutModalVisible, x => x.layoutModal.Visibility,
                    null, BooleanToViewStatesTypeConverter.UseInvisible)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.LayoutModalButtonCancelClickedCommand, x => x.buttonCancel)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutModalButtonCancelVisible, x => x.buttonCancel.Visibility,
                    null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutModalProgressBarVisible,
                    x => x.layoutModalProgressBar.Visibility, null, BooleanToViewStatesTypeConverter.UseInvisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutModalProgressBarCarSearchContainerVisible,
                    x => x.layoutModalProgressCarSearchContainer.Visibility,
                    null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutModalOrderDataTextRouteEmptyVisible,
                    x => x.layoutModalOrderDataRouteTextViewEmpty.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutModalOrderDataListVisible,
                    x => x.layoutModalOrderDataRouteListView.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);

            // Runs only when the list is visible, the view exists and the collection is non-null.
            // Each qualifying emission, such as a newly assigned collection, builds a new adapter
            // with no selection binding.
            ViewModel.WhenAnyValue(x => x.IsLayoutModalOrderDataListVisible, x => x.LayoutModalPointItemCollection,
                    (isLayoutModalOrderDataListVisible, pointItemCollection) =>
                        (isLayoutModalOrderDataListVisible, pointItemCollection))
                .Where(x => x.isLayoutModalOrderDataListVisible && layoutModalOrderDataRouteListView != null && x.pointItemCollection != null)
                .Subscribe(x =>
                {
                    layoutModalOrderDataRouteListAdapter = new PointItemAdapter<MainViewViewModel>(x.pointItemCollection.ToObservableChangeSet(), null, null, PointViewModelTypeEnum.OrderSingleLine);

                    layoutModalOrderDataRouteListView.HasFixedSize = true;
                    var layoutManager = new LinearLayoutManager(this);
                    layoutModalOrderDataRouteListView.SetLayoutManager(layoutManager);

                    layoutModalOrderDataRouteListView.SetAdapter(layoutModalOrderDataRouteListAdapter);
                })
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutModalOrderDataCarTypeImageVisible,
                    x => x.layoutModalOrderDataCarTypeImageView.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutModalOrderDataCarTypeTextVisible,
                    x => x.layoutModalOrderDataCarTypeTextView.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            // Null-conditional because the modal car type image may be missing from the layout.
            ViewModel.WhenAnyValue(x => x.CarType.ImageResourceOrDefault)
                .Subscribe(x => { layoutModalOrderDataCarTypeImageView?.SetImageResource(x); })
                .DisposeWith(disposables);
            ViewModel.WhenAnyValue(x => x.CarType.Text)
                .BindTo(this, x => x.layoutModalOrderDataCarTypeTextView.Text)
                .DisposeWith(disposables);

            ViewModel.WhenAnyValue(x => x.PaymentMethod.Text)
                .BindTo(this, x => x.layoutModalOrderDataCostTextViewPaymentMethod.Text)
                .DisposeWith(disposables);
            ViewModel.WhenAnyValue(x => x.PaymentMethod.ImageResource, x => x.PaymentMethod.IsStandardImageResource, (imageResource, isStandard) => (imageResource, isStandard))
                .Subscribe(x =>
                {
                    MethodFragment.SetImageViewResource(layoutModalOrderCostImageViewPaymentMethod, x.Item1, x.Item2);
                })
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.CostText, x => x.layoutModalOrderDataCostTextView.Text)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.CurrencyText, x => x.layoutModalOrderDataCostTextViewCurrency.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutModalOrderDataParameterContainerVisible,
                    x => x.layoutModalOrderDataParametersContainerImages.Visibility,
                    null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            // Return(false) makes sure the images are drawn once at activation. The event stream
            // then triggers a redraw on every collection change. The boolean itself is ignored,
            // and the handler is detached when the subscription is disposed.
            Observable.Merge(Observable.Return(false),
                    Observable.FromEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                            handler => (sender, args) => handler(args),
                            handler => ViewModel.ParameterItemCollection.CollectionChanged += handler,
                            handler => ViewModel.ParameterItemCollection.CollectionChanged -= handler)
                        .Select(x => true))
                .Subscribe(x =>
                {
                    // Passes the underlying models, not the item view models, to the parameter
                    // layout.
                    layoutModalOrderDataParametersImages?.Refresh(ViewModel.ParameterItemCollection.Select(y => y.Model));
                })
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.LayoutModalProgressCarSearchSweepAngle,
                    x => x.layoutModalProgressCarSearch.SweepAngle)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.LayoutModalProgressCarSearchText,
                    x => x.layoutModalProgressCarSearchTextView.Text)
                .DisposeWith(disposables);

            // common
            ViewModel.WhenAnyValue(x => x.IsButtonClearVisible)
                .Subscribe(x => this.InvalidateOptionsMenu())
                .DisposeWith(disposables);
        }

        protected override View LocationPermissionLayout => layoutMain;

        /// <summary>
        /// These subscriptions go into MainDisposable instead of the activation disposables, so
        /// they live across activations for this view model.
        /// </summary>
        protected override void onViewModelChanged()
        {
            base.onViewModelChanged();

            this.DefaultDraweredViewOnViewModelChanged();

            // Stores each requested state. Location checking starts only while location is
            // available at that moment.
            ViewModel.StartLocationUpdates
                .Subscribe(x =>
                {
                    isLocationUpdateNeeded = x;
                    if (IsLocationAvailable)
                    {
                        startCheckLocationProcessing();
                    }
                })
                .DisposeWith(MainDisposable);

            // Covers the case where OnMapReady ran before a view model existed: bindMapEvents
            // returned early then, so the wiring happens here.
            if (!isMapEventsBound && map != null)
            {
                bindMapEvents();
            }

            setRecyclerViewPointsAdapter();
        }

        /// <summary>
        /// Needs both a view model and the list. Once the adapter exists it returns at once, so
        /// calls from OnAfterInflate and onViewModelChanged build it only once.
        /// </summary>
        private void setRecyclerViewPointsAdapter()
        {
            if (ViewModel == null || recyclerViewPoints == null || recyclerViewPointsAdapter != null) return;

            // This adapter, unlike the modal one, is tied to ViewModel.SelectedPointItem so that
            // it can reflect and change the selection.
            recyclerViewPointsAdapter = new PointItemAdapter<MainViewViewModel>(ViewModel.PointItemCollection.ToObservableChangeSet(), ViewModel, x => x.SelectedPointItem, PointViewModelTypeEnum.Order);
            // After each collection change, a layout request is posted 100 ms later, so the
            // auto-measured list is measured again after the adapter has had time to apply the
            // change.
            ViewModel.PointItemCollection.CollectionChanged +=
                (s, e) => recyclerViewPoints.PostDelayed(() => { recyclerViewPoints.RequestLayout(); }, 100);

            // HasFixedSize is combined with AutoMeasureEnabled, and the list's height is then
            // re-requested through the delayed RequestLayout above.
            recyclerViewPoints.HasFixedSize = true;
            RecyclerView.LayoutManager layoutManager = new LinearLayoutManager(this);
            layoutManager.AutoMeasureEnabled = true;
            recyclerViewPoints.SetLayoutManager(layoutManager);

            recyclerViewPoints.SetAdapter(recyclerViewPointsAdapter);

            // Attaches swipe-to-delete and drag-to-reorder, with all rules held in PointCallback.
            new ItemTouchHelper(new PointCallback(this)).AttachToRecyclerView(recyclerViewPoints);
        }

        /// <summary>
        /// Turns off built-in controls the screen does not use (my-location button, map toolbar,
        /// indoor picker, traffic). Then it applies the style and padding and wires the events.
        /// </summary>
        public void OnMapReady(GoogleMap googleMap)
        {
            map = googleMap;

            map.UiSettings.CompassEnabled = true;
            map.UiSettings.IndoorLevelPickerEnabled = false;
            map.UiSettings.MyLocationButtonEnabled = false;
            map.UiSettings.MapToolbarEnabled = false;

            map.UiSettings.ZoomControlsEnabled = true;
            map.UiSettings.SetAllGesturesEnabled(true);

            map.BuildingsEnabled = true;
            map.SetIndoorEnabled(false);
            map.MyLocationEnabled = false;
            map.TrafficEnabled = false;

            MapView.UpdateMapStyle(this, map);

            updateMapPadding();

            bindMapEvents();
        }

        /// <summary>
        /// Takes the top padding from the top panel and the bottom padding from the bottom panel of
        /// whichever layer is showing. For example, with the modal visible it uses layoutModalTop
        /// and layoutModalBottom; otherwise layoutListView and layoutBottom. With the new padding,
        /// the current region is fitted again if more than one region has been emitted.
        /// </summary>
        private void updateMapPadding()
        {
            if (map == null)
            {
                return;
            }

            var isModal = layoutModal.IsViewVisible();
            var paddingTop = MapView.GetPaddingValue(isModal ? layoutModalTop : layoutListView, true);
            var paddingBottom = MapView.GetPaddingValue(isModal ? layoutModalBottom : layoutBottom, false);
            MapView.UpdateMapPadding(this, layoutListView, map, 0, paddingTop, 0, paddingBottom);

            LatLngBounds mapRegion;
            if ((mapRegion = ViewModel?.MapRegion) != null && mapRegionIndex > 0)
            {
                MapView.ProcessMapRegion(mapFragment, map, mapRegion, mapRegionIndex, MapView.MAP_DEFAULT_ZOOM);
            }
        }

        /// <summary>
        /// Does nothing without a view model. Both onViewModelChanged and OnMapReady call it, so it
        /// runs once both the map and the view model are present.
        /// </summary>
        private void bindMapEvents()
        {
            if (ViewModel == null)
            {
                return;
            }

            // The indexed Select numbers the emissions from 0. The index is kept so that
            // updateMapPadding knows whether a region after the initial one exists, and it is also
            // passed to ProcessMapRegion.
            ViewModel.WhenAnyValue(x => x.MapRegion)
                .Select((region, index) => (region, index))
                .Subscribe(x =>
                {
                    mapRegionIndex = x.index;
                    MapView.ProcessMapRegion(mapFragment, map, x.region, x.index, MapView.MAP_DEFAULT_ZOOM);
                })
                .DisposeWith(MainDisposable);

            // Maps the camera move cause. A gesture becomes User. An API animation, which the map
            // raises for taps on its built-in controls such as the zoom buttons, becomes
            // UserControl. Anything else becomes Developer.
            Observable.FromEventPattern<EventHandler<GoogleMap.CameraMoveStartedEventArgs>, GoogleMap.CameraMoveStartedEventArgs>(
                    handler => map.CameraMoveStarted += handler,
                    handler => map.CameraMoveStarted -= handler)
                .Select(args => args.EventArgs.Reason switch
                {
                    GoogleMap.OnCameraMoveStartedListener.ReasonGesture => MoveReason.User,
                    GoogleMap.OnCameraMoveStartedListener.ReasonApiAnimation => MoveReason.UserControl,
                    _ => MoveReason.Developer
                })
                .InvokeCommand(this, x => x.ViewModel.MapMoveBeginCommand)
                .DisposeWith(MainDisposable);

            // When the camera settles, its target goes to MapMoveEndCommand with no move reason.
            // The cast through Location turns the map's LatLng into the position type the command
            // expects.
            Observable.FromEventPattern(handler => map.CameraIdle += handler, handler => map.CameraIdle -= handler)
                .Select(args => ((ILocationPosition)(Location)map.CameraPosition.Target, default(MoveReason?)))
                .InvokeCommand(this, x => x.ViewModel.MapMoveEndCommand)
                .DisposeWith(MainDisposable);

            // Keeps the native marker and line collections in step with the view model's
            // collections until MainDisposable is disposed.
            MapView.ProcessMapItemCollections(this, map, ViewModel.MapPinCollection, mapPinCollection,
                ViewModel.MapLineCollection, mapLineCollection, MainDisposable);

            isMapEventsBound = true;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.main, menu);

            ua.com.calvevia.online.ui.Utilities.ColorizeToolbarMenu(this, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// With no view model the clear action stays visible. Otherwise it follows
        /// IsButtonClearVisible.
        /// </summary>
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            if (menu != null)
            {
                menu.FindItem(Resource.Id.action_clear)
                    ?.SetVisible(ViewModel == null || ViewModel.IsButtonClearVisible);
            }

            return base.OnPrepareOptionsMenu(menu);
        }

        /// <summary>
        /// Execute returns a cold observable, so the clear command runs only because of the
        /// Subscribe call. The action reports as handled even when no view model or command exists.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.action_clear:
                {
                    ViewModel?.ButtonClearClickedCommand?.Execute().Subscribe();
                    return true;
                }
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        /// <summary>
        /// Passes the outcome and optional value to the shared view-for-result helper together with
        /// the isResultSet flag.
        /// </summary>
        public void SetWindowResult(bool isSuccess, int? result = null)
        {
            this.DefaultViewForResultSetWindowResult(isSuccess, result, ref isResultSet);
        }

        /// <summary>
        /// Reports a failed result with no value whenever the activity is destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            SetWindowResult(false);
        }

        /// <summary>
        /// Converts the nullable platform color to the common color type for the drawer helper;
        /// null stays null.
        /// </summary>
        protected override void setToolbarTextColor(Color? value)
        {
            base.setToolbarTextColor(value);
            this.DefaultDraweredViewSetToolbarTextColor(value.HasValue ? (CalveVia.Client.Common.Color)value.Value : null);
        }

        /// <summary>
        /// The drawer gets the first chance to consume Back. Only if it declines does the base
        /// handling run.
        /// </summary>
        protected override bool OnBackPressedLocal()
        {
            if (this.DefaultDraweredViewOnBackPressed())
            {
                return true;
            }

            return base.OnBackPressedLocal();
        }

        /// <summary>
        /// The first route point (adapter position 0) can be neither swiped away, dragged, nor
        /// dropped onto. The other points can be swiped left or right to delete and dragged up or
        /// down to reorder. Deletes and moves are passed to the view model.
        /// </summary>
        private class PointCallback : ItemTouchHelper.SimpleCallback
        {
            /// <summary>
            /// Delete icon built on the first swipe drawn past 10 px, tinted white, then reused for
            /// later frames.
            /// </summary>
            private Android.Graphics.Drawables.Drawable iconDrawable;
            private readonly MainView _view;

            Android.Graphics.Paint p = new Android.Graphics.Paint();

            public PointCallback(MainView activity) : base(ItemTouchHelper.Up | ItemTouchHelper.Down, ItemTouchHelper.Left | ItemTouchHelper.Right)
            {
                _view = activity;
            }

            #region Delete support

            /// <summary>
            /// Returns no swipe directions for a holder that is not bound to a position or is the
            /// first point. For other positions the directions come from the constructor.
            /// </summary>
            public override int GetSwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
            {
                if (viewHolder == null)
                {
                    return 0;
                }

                var position = viewHolder.AdapterPosition;
                if (position == RecyclerView.NoPosition || position == 0)
                {
                    return 0;
                }

                return base.GetSwipeDirs(recyclerView, viewHolder);
            }

            /// <summary>
            /// Only a PointItemViewHolder with a view model is passed on. The view model decides
            /// how the collection changes.
            /// </summary>
            public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
            {
                if (viewHolder == null)
                {
                    return;
                }

                if (!(viewHolder is PointItemViewHolder<MainViewViewModel> pointItemViewHolder) ||
                    pointItemViewHolder.ViewModel == null)
                {
                    return;
                }

                _view?.ViewModel?.OnPointItemDeleted(pointItemViewHolder.ViewModel);
            }

            #endregion

            #region Move support

            /// <summary>
            /// Dragging is off for via-city orders and for lists of two items or fewer. Otherwise
            /// the ends are limited: with four items, position 0 cannot move, 1 moves only down, 3
            /// only up, and 2 both ways, so nothing can be dragged above the first point.
            /// </summary>
            public override int GetDragDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
            {
                if (viewHolder == null)
                {
                    return 0;
                }

                if (App.Current.Order.IsViaCity)
                {
                    return 0;
                }

                var adapter = recyclerView?.GetAdapter();
                if (adapter == null)
                {
                    return 0;
                }

                var itemCount = adapter.ItemCount;
                if (itemCount <= 2)
                {
                    return 0;
                }

                var position = viewHolder.AdapterPosition;
                if (position == RecyclerView.NoPosition || position == 0)
                {
                    return 0;
                }

                if (position == 1)
                {
                    return ItemTouchHelper.Down;
                }

                if (position == itemCount - 1)
                {
                    return ItemTouchHelper.Up;
                }

                return base.GetDragDirs(recyclerView, viewHolder);
            }

            /// <summary>
            /// Refuses drops onto the first point, onto itself, or with a holder that has no
            /// position, so the first point always keeps its place.
            /// </summary>
            public override bool CanDropOver(RecyclerView recyclerView, RecyclerView.ViewHolder current,
                RecyclerView.ViewHolder target)
            {
                if (current == null || target == null)
                {
                    return false;
                }

                var currentPosition = current.AdapterPosition;
                var targetPosition = target.AdapterPosition;
                if (currentPosition == RecyclerView.NoPosition || currentPosition == 0 ||
                    targetPosition == RecyclerView.NoPosition || targetPosition == 0 ||
                    currentPosition == targetPosition)
                {
                    return false;
                }

                return base.CanDropOver(recyclerView, current, target);
            }

            /// <summary>
            /// Accepts the move unless the target is the first point or has no position. No adapter
            /// change is made here; the reorder is passed on in OnMoved.
            /// </summary>
            public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder,
                RecyclerView.ViewHolder target)
            {
                if (viewHolder == null || target == null)
                {
                    return false;
                }

                var targetPosition = target.AdapterPosition;
                if (targetPosition == RecyclerView.NoPosition || targetPosition == 0)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Passes the dragged item and the item it was dropped over to the view model, only
            /// when both holders are point holders with view models.
            /// </summary>
            public override void OnMoved(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, int fromPos,
                RecyclerView.ViewHolder target, int toPos, int x, int y)
            {
                if (viewHolder == null || target == null)
                {
                    return;
                }

                if (!(viewHolder is PointItemViewHolder<MainViewViewModel> fromHolder) ||
                    fromHolder.ViewModel == null)
                {
                    return;
                }

                if (!(target is PointItemViewHolder<MainViewViewModel> toHolder) || toHolder.ViewModel == null)
                {
                    return;
                }

                _view?.ViewModel?.OnPointItemMoved(fromHolder.ViewModel, toHolder.ViewModel);
            }

            #endregion

            #region Survive support

            /// <summary>
            /// During a swipe, draws a red strip over the uncovered area before the base draws the
            /// moved row. For example, with Right = 1000 and dX = -300 the strip covers x 700 to
            /// 1000. With dX = 200 it covers x 0 to 200.
            /// </summary>
            public override void OnChildDraw(Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder,
                float dX, float dY,
                int actionState, bool isCurrentlyActive)
            {
                if (actionState == ItemTouchHelper.ActionStateSwipe)
                {
                    if (Math.Abs(dX) == 0)
                    {
                        return;
                    }

                    var end = dX < 0;
                    View itemView = viewHolder.ItemView;
                    p.Color = Color.Red;
                    RectF background = new RectF(end ? itemView.Right + dX : 0, itemView.Top, end ? itemView.Right : dX,
                        itemView.Bottom);
                    c.DrawRect(background, p);
                    // Below 10 px of travel only the red strip is drawn, with no icon.
                    if (Math.Abs(dX) > 10)
                    {
                        if (iconDrawable == null)
                        {
                            iconDrawable = DrawableCompat.Wrap(VectorDrawableCompat
                                .Create(PlatformUtilities.GetContext(recyclerView.Context, 0).Resources, Resource.Drawable.delete_24dp, null)).Mutate();
                            DrawableCompat.SetTint(iconDrawable, Color.White);
                        }

                        // The icon is square and fills the row height minus 5 px on each side. For
                        // example, with a row height of 60 the icon is 50, and swipeForDelete
                        // turns true at |dX| >= 60.
                        var iconSize = itemView.Height - 10;
                        var swipeForDelete = Math.Abs(dX) >= iconSize + 10;
                        // A rightward swipe pins the icon at x 5. A leftward swipe moves it in
                        // with the edge until the threshold and then pins it: with Right = 1000
                        // and an icon of 50, dX = -30 gives left 975 and dX = -80 gives left 945.
                        var left = !end ? 5 : itemView.Right + (swipeForDelete ? -iconSize - 5 : (int)dX + 5);
                        iconDrawable.SetBounds(left, itemView.Top + 5, left + iconSize, itemView.Bottom - 5);
                        iconDrawable.Draw(c);
                    }
                }

                // Always called, including in the zero-dX case, which returns early only after
                // skipping the custom drawing.
                base.OnChildDraw(c, recyclerView, viewHolder, dX, dY, actionState, isCurrentlyActive);
            }

            #endregion
        }
    }
}
