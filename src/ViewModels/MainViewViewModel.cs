/*
 * Drives the main order screen. The user builds a route from point view models bound to the shared
 * App.Current.Order, and the map pins, lines and region are redrawn from those points. Each route
 * edit triggers a silent cost calculation through OrderApi.Calculate. The create button sends
 * Create (or Repeat after a no-car closure), and a successful reply switches to car search, where
 * a one-second timer refreshes a countdown and polls OrderApi.Status at most every five seconds.
 * Newer requests cancel older ones through shared CancellationTokenSources, and a Guid stamp on
 * each request makes stale replies drop on the UI thread. On activation, onStarted can restore a
 * saved or history order straight into car search.
 */
using LatLngBounds = Android.Gms.Maps.Model.LatLngBounds;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Support.V7.App;
using CalveVia.Client.Controls.Maps;
using CalveVia.Client.Common;
using CalveVia.Client.Controls;
using CalveVia.Client.Models.Order;
using CalveVia.Client.Models.Payment;
using CalveVia.Client.OrderApi;
using CalveVia.Client.ViewModels.Geo;
using CalveVia.Client.ViewModels.Map;
using CalveVia.Client.ViewModels.Order;
using CalveVia.Client.ViewModels.Payment;
using CalveVia.Client.Views;
using CalveVia.Client.Views.Geo;
using CalveVia.Client.Views.Order;
using CalveVia.Client.Views.Payment;
using CalveVia.Client.ViewModels;
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.ViewModels
{
    /// <summary>
    /// Opt-in serialization means only the members marked JsonProperty (StatusResult and IsHistory)
    /// are written or restored.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MainViewViewModel : BaseDraweredViewViewModel, IViewForResultViewModel<int?>, ISupportsActivation
    {
        #region Constants

        /// <summary>
        /// Delay in milliseconds of the one-shot timer started with Create or Repeat. If no reply
        /// has arrived when it fires, timerElapsed finds isCreateStatus false and shows the modal
        /// cancel button.
        /// </summary>
        private const int CREATE_TIMER_MINIMAL_CREATE_INTERVAL = 4 * 1000;
        /// <summary>
        /// Number of Close calls CloseOrder makes before giving up.
        /// </summary>
        private const int CLOSE_ORDER_MAX_ATTEMPTS = 5;
        /// <summary>
        /// Degrees in one full turn of the car-search progress arc, used to turn elapsed or
        /// remaining time into a sweep angle.
        /// </summary>
        public const float ANGLE_FULL_CIRCLE = 360;

        #endregion
        #region Properties

        /// <summary>
        /// Status passed in when the screen opens an existing order. onStarted uses it to show the
        /// cost and to process the first status without a network call.
        /// </summary>
        [JsonProperty]
        public OrderStatusResult StatusResult { get; set; }

        /// <summary>
        /// When true, onStarted restores the order even if a saved order was already handled this
        /// process, and closing or cancelling the order closes the screen instead of clearing it.
        /// </summary>
        [JsonProperty]
        public Boolean IsHistory { get; set; }


        #endregion

        #region View Properties

        /// <summary>
        /// Used by WhenActivated in the constructor so that onStarted runs when the view activates.
        /// </summary>
        public ViewModelActivator Activator { get; protected set; }

        bool _isLayoutMainVisible = true;
        public bool IsLayoutMainVisible
        {
            get => _isLayoutMainVisible;
            set => this.RaiseAndSetIfChanged(ref _isLayoutMainVisible, value);
        }

        /// <summary>
        /// The getter always returns null, so the bound list never keeps a highlighted row. Setting
        /// a non-null item raises the change so the view reads null back, then opens the point
        /// editor for that item.
        /// </summary>
        public PointViewModel SelectedPointItem
        {
            get => null;
            set
            {
                if (value != null)
                {
                    this.RaisePropertyChanged();

                    onPointListItemSelected(value);
                }
            }
        }

        /// <summary>
        /// Emits (false, null) only when a history order ends (it is cancelled from the status view
        /// or its first status is an external error), just before SendClose.
        /// </summary>
        protected readonly Subject<(bool IsSuccess, int? Result)> _result
            = new Subject<(bool, int?)>();

        public IObservable<(bool, int?)> Result
        {
            get => _result.AsObservable();
        }

        /// <summary>
        /// Holds the editable route. Each item's Index is kept equal to its position by
        /// OnPointItemDeleted and OnPointItemMoved, because startPointView and OnPointItemMoved
        /// rely on that index.
        /// </summary>
        readonly PointViewModelCollection _pointItemCollection;
        public ObservableCollection<PointViewModel> PointItemCollection
        {
            get
            {
                return _pointItemCollection;
            }
        }

        /// <summary>
        /// Points shown in the modal: a copy holding only the first point when there is one,
        /// otherwise a wrapper over the empty live collection.
        /// </summary>
        readonly ObservableAsPropertyHelper<ReadOnlyObservableCollection<PointViewModel>> _layoutModalPointItemCollection;
        public ReadOnlyObservableCollection<PointViewModel> LayoutModalPointItemCollection
        {
            get
            {
                return _layoutModalPointItemCollection.Value;
            }
        }

        public MethodViewModel PaymentMethod { get; set; }

        /// <summary>
        /// Formatted cost shown to the user. updateCostText sets it to a dash when there is no
        /// cost.
        /// </summary>
        string _costText;
        public string CostText
        {
            get => _costText;
            set => this.RaiseAndSetIfChanged(ref _costText, value);
        }

        /// <summary>
        /// Fixed to the configured currency when the view model is built; it never changes
        /// afterwards.
        /// </summary>
        readonly ObservableAsPropertyHelper<string> _currencyText;
        public string CurrencyText
        {
            get
            {
                return _currencyText.Value;
            }
        }

        /// <summary>
        /// Shown only when the modal is hidden, the order exists and its route is valid.
        /// </summary>
        readonly ObservableAsPropertyHelper<bool> _isButtonAddPointVisible;
        public bool IsButtonAddPointVisible
        {
            get
            {
                return _isButtonAddPointVisible.Value;
            }
        }

        /// <summary>
        /// Hidden while the modal is visible and for orders restored from history; otherwise shown
        /// when the order is not empty.
        /// </summary>
        readonly ObservableAsPropertyHelper<bool> _isButtonClearVisible;
        public bool IsButtonClearVisible
        {
            get
            {
                return _isButtonClearVisible.Value;
            }
        }

        /// <summary>
        /// Cost row visibility. Calculation and validation turn it on and off, independently of the
        /// cost value.
        /// </summary>
        bool _isLayoutCostVisible;
        public bool IsLayoutCostVisible
        {
            get => _isLayoutCostVisible;
            set => this.RaiseAndSetIfChanged(ref _isLayoutCostVisible, value);
        }

        bool _isLayoutCostProgressBarVisible;
        public bool IsLayoutCostProgressBarVisible
        {
            get => _isLayoutCostProgressBarVisible;
            set => this.RaiseAndSetIfChanged(ref _isLayoutCostProgressBarVisible, value);
        }

        /// <summary>
        /// Region the map should show. It is fitted to the route points unless the user has moved
        /// the map.
        /// </summary>
        LatLngBounds _mapRegion; 
        public LatLngBounds MapRegion
        {
            get => _mapRegion;
            set => this.RaiseAndSetIfChanged(ref _mapRegion, value);
        }

        /// <summary>
        /// Filled by MapViewViewModel.UpdatePointObjects and emptied when the modal opens, so no
        /// route overlays show during creation or car search.
        /// </summary>
        ObservableCollection<PinViewModel> _mapPinCollection = new ObservableCollection<PinViewModel>();
        public ObservableCollection<PinViewModel> MapPinCollection
        {
            get => _mapPinCollection;
        }

        ObservableCollection<LineViewModel> _mapLineCollection = new ObservableCollection<LineViewModel>();
        public ObservableCollection<LineViewModel> MapLineCollection
        {
            get => _mapLineCollection;
        }

        bool isLayoutModalVisible;
        public bool IsLayoutModalVisible
        {
            get => isLayoutModalVisible;
            set => this.RaiseAndSetIfChanged(ref isLayoutModalVisible, value);
        }

        /// <summary>
        /// Set with IsLayoutModalOrderDataListVisible by updateLayoutModalOrderData; exactly one of
        /// the two is true.
        /// </summary>
        bool _isLayoutModalOrderDataTextRouteEmptyVisible;
        public bool IsLayoutModalOrderDataTextRouteEmptyVisible
        {
            get => _isLayoutModalOrderDataTextRouteEmptyVisible;
            set => this.RaiseAndSetIfChanged(ref _isLayoutModalOrderDataTextRouteEmptyVisible, value);
        }

        bool _isLayoutModalOrderDataListVisible;
        public bool IsLayoutModalOrderDataListVisible
        {
            get => _isLayoutModalOrderDataListVisible;
            set => this.RaiseAndSetIfChanged(ref _isLayoutModalOrderDataListVisible, value);
        }

        /// <summary>
        /// True when the car type has its own image, in which case the text variant is hidden; the
        /// two are always opposite.
        /// </summary>
        readonly ObservableAsPropertyHelper<bool> _isLayoutModalOrderDataCarTypeImageVisible;
        public bool IsLayoutModalOrderDataCarTypeImageVisible => _isLayoutModalOrderDataCarTypeImageVisible.Value;

        readonly ObservableAsPropertyHelper<bool> _isLayoutModalOrderDataCarTypeTextVisible;
        public bool IsLayoutModalOrderDataCarTypeTextVisible => _isLayoutModalOrderDataCarTypeTextVisible.Value;

        public CarTypeViewModel CarType { get; set; }

        readonly ParameterViewModelCollection _parameterItemCollection;
        public ParameterViewModelCollection ParameterItemCollection => _parameterItemCollection;

        readonly ObservableAsPropertyHelper<bool> _isLayoutModalOrderDataParameterContainerVisible;
        public bool IsLayoutModalOrderDataParameterContainerVisible => _isLayoutModalOrderDataParameterContainerVisible.Value;

        /// <summary>
        /// Plain spinner shown while Create or Repeat is pending. It is hidden once car search
        /// starts, when the countdown container takes its place.
        /// </summary>
        bool isLayoutModalProgressBarVisible;
        public bool IsLayoutModalProgressBarVisible
        {
            get => isLayoutModalProgressBarVisible;
            set => this.RaiseAndSetIfChanged(ref isLayoutModalProgressBarVisible, value);
        }

        bool isLayoutModalProgressBarCarSearchContainerVisible;
        public bool IsLayoutModalProgressBarCarSearchContainerVisible
        {
            get => isLayoutModalProgressBarCarSearchContainerVisible;
            set => this.RaiseAndSetIfChanged(ref isLayoutModalProgressBarCarSearchContainerVisible, value);
        }

        /// <summary>
        /// Arc angle in degrees from updateLayoutModalProgressCarSearch. It is positive while
        /// counting down and negative while counting up past the known deadlines.
        /// </summary>
        float _layoutModalProgressCarSearchSweepAngle;
        public float LayoutModalProgressCarSearchSweepAngle
        {
            get => _layoutModalProgressCarSearchSweepAngle;
            set => this.RaiseAndSetIfChanged(ref _layoutModalProgressCarSearchSweepAngle, value);
        }

        /// <summary>
        /// Remaining or elapsed time as mm:ss, with hours and days prefixed when they are non-zero.
        /// </summary>
        string _layoutModalProgressCarSearchText;
        public string LayoutModalProgressCarSearchText
        {
            get => _layoutModalProgressCarSearchText;
            set => this.RaiseAndSetIfChanged(ref _layoutModalProgressCarSearchText, value);
        }

        /// <summary>
        /// Visible once cancelling makes sense: restored orders, a create request still pending
        /// after the timer delay, or an active car search.
        /// </summary>
        bool isLayoutModalButtonCancelVisible;
        public bool IsLayoutModalButtonCancelVisible
        {
            get => isLayoutModalButtonCancelVisible;
            set => this.RaiseAndSetIfChanged(ref isLayoutModalButtonCancelVisible, value);
        }

        /// <summary>
        /// Null for orders created in this session; Saved or History for orders restored by
        /// onStarted. It raises change notifications because IsButtonClearVisible observes it.
        /// </summary>
        MainViewOldOrderMode? _createStatusOldOrderMode;
        MainViewOldOrderMode? CreateStatusOldOrderMode
        {
            get => _createStatusOldOrderMode;
            set => this.RaiseAndSetIfChanged(ref _createStatusOldOrderMode, value);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each command forwards straight to its private handler; none has a can-execute condition.
        /// </summary>
        public ReactiveCommand<MoveReason, Unit> MapMoveBeginCommand { get; }
        public ReactiveCommand<(ILocationPosition Location, MoveReason? Reason), Unit> MapMoveEndCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonAddPointClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonCreateClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonClearClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonOptionsClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonPaymentMethodClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> LayoutModalButtonCancelClickedCommand { get; }

        #endregion

        #region variables

        /// <summary>
        /// The same instance as App.Current.Order, so edits made here are visible wherever that
        /// order is read.
        /// </summary>
        Models.Order.Order _order;
        /// <summary>
        /// Guards onStarted so that repeated activations of the same view model do not restore
        /// state twice.
        /// </summary>
        bool wasStarted;
        /// <summary>
        /// Static, so it is shared by all instances in the process: a saved non-empty order is
        /// restored only by the first screen that starts, unless the order is empty or opened from
        /// history.
        /// </summary>
        static bool isSavedOrderProcessed = false;
        /// <summary>
        /// Holds either the one-shot create timer or the one-second status interval; cancelTimer
        /// disposes whichever is active.
        /// </summary>
        private IDisposable timerSubscriber;
        private CancellationTokenSource cancellationTokenSourceCalculate;
        /// <summary>
        /// Shared by Create, Repeat and Status requests. Starting a status poll cancels the
        /// previous request, and processCreateResult reads its token to tell cancelled replies from
        /// real ones.
        /// </summary>
        private CancellationTokenSource cancellationTokenSourceCreate;
        /// <summary>
        /// True from a successful create reply until the order closes or is cancelled; timerElapsed
        /// and processStatusResult do nothing useful while it is false.
        /// </summary>
        private bool isCreateStatus;
        /// <summary>
        /// Base cost returned by Create. Repeat keeps it, so the repeat dialog can express the
        /// chosen price as an amount added on top of it.
        /// </summary>
        private double? calculatedCost;
        /// <summary>
        /// Current cost of the order as last reported by calculation, create or status replies;
        /// updateLayoutModalOrderDataCost displays this value.
        /// </summary>
        private double? cost;
        /// <summary>
        /// Latched to true by the first user-driven move, after which route updates no longer refit
        /// MapRegion.
        /// </summary>
        private bool hasMapMoved;

        /// <summary>
        /// UTC time of the last status request, or null. Polls within five seconds of it are
        /// skipped, and clearing it stops that throttle.
        /// </summary>
        private DateTime? statusTimerLastChecked;
        /// <summary>
        /// True until a non-closed status arrives. A restored order that turns out closed, or fails
        /// with an external error, on its first status is dropped quietly instead of being
        /// reported.
        /// </summary>
        private bool isFirstStatus = true;

        /// <summary>
        /// Search window from the create reply. The search fails as NoCar once elapsed time exceeds
        /// timeout plus delay; for example 180 s plus 30 s ends the search after 210 s.
        /// </summary>
        public TimeSpan? orderFindCarTimeout;
        public TimeSpan? orderFindCarDelay;
        public DateTime? orderFindCarStartDatetime;
        /// <summary>
        /// Period of one full arc when counting up without a known deadline; 7 minutes elapsed
        /// shows as 2 minutes into the second turn.
        /// </summary>
        private static TimeSpan SWEEP_ANGLE_DEFAULT_TIMESPAN = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Stamp of the newest calculate request; a reply whose own stamp differs is discarded.
        /// </summary>
        private Guid calculateGuid = Guid.Empty;
        /// <summary>
        /// Stamp of the newest create, repeat or status request. Any reset to Guid.Empty makes
        /// every in-flight reply stale.
        /// </summary>
        private Guid createGuid = Guid.Empty;
        private Guid currentGuid = Guid.Empty;

        /// <summary>
        /// A BehaviorSubject that starts at false, so late subscribers still see the latest value.
        /// It turns true once onStarted decides the screen is neither starting a new order nor
        /// showing a live restored order.
        /// </summary>
        ISubject<Boolean> _startLocationUpdates = new BehaviorSubject<Boolean>(false);
        public IObservable<Boolean> StartLocationUpdates
        {
            get => _startLocationUpdates.AsObservable();
        }

        #endregion

        public MainViewViewModel()
        {
            this.Activator = new ViewModelActivator();
            // Everything below reads this shared order, so it must be set before the collections
            // and view models are built.
            _order = App.Current.Order;

            // onStarted runs on activation rather than in the constructor, and wasStarted keeps it
            // to one run per instance.
            this.WhenActivated((Action<IDisposable> d) =>
            {
                onStarted();
            });

            IsToolbarDrawerVisible = true;
            setToolbarValues(true);

            _currencyText = Observable.Return<string>(App.Current.Configuration.Currency).ToProperty(this, x => x.CurrencyText);
            PaymentMethod = new MethodViewModel(_order.Payment, null, false);

            CarType = new CarTypeViewModel(_order.CarType);
            // One source feeds both visibility properties so image and text switch together.
            var isCarTypeImageResourceDefault = this.WhenAnyValue(x => x.CarType.IsImageResourceDefault);
            _isLayoutModalOrderDataCarTypeImageVisible = isCarTypeImageResourceDefault.Select(x => !x).ToProperty(this, x => x.IsLayoutModalOrderDataCarTypeImageVisible);
            _isLayoutModalOrderDataCarTypeTextVisible = isCarTypeImageResourceDefault.ToProperty(this, x => x.IsLayoutModalOrderDataCarTypeTextVisible);

            var orderParameterList = _order?.ParameterSet;
            _parameterItemCollection = new ParameterViewModelCollection(orderParameterList);
            // Observable.Return gives an initial evaluation, and each CollectionChanged triggers
            // another. The emitted value is ignored and Any() is read fresh each time.
            _isLayoutModalOrderDataParameterContainerVisible = Observable.Merge(
                Observable.Return(false),
                Observable.FromEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    handler => (sender, args) => handler(args),
                    handler => _parameterItemCollection.CollectionChanged += handler,
                    handler => _parameterItemCollection.CollectionChanged -= handler
                ).Select(x => true)
            ).Select(x => _parameterItemCollection.Any()).ToProperty(this, x => x.IsLayoutModalOrderDataParameterContainerVisible);

            _pointItemCollection = new PointViewModelCollection(_order, PointViewModelTypeEnum.Order);
            // Rebuilt on every change of the point collection. When non-empty, the result is a
            // detached copy of the first point, so only the next CollectionChanged refreshes it.
            _layoutModalPointItemCollection = Observable.Merge(
                Observable.Return(false),
                Observable.FromEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    handler => (sender, args) => handler(args),
                    handler => _pointItemCollection.CollectionChanged += handler,
                    handler => _pointItemCollection.CollectionChanged -= handler
                ).Select(x => true)
            ).Select(x => {
                return new ReadOnlyObservableCollection<PointViewModel>(
                    _pointItemCollection.Any() ? new ObservableCollection<PointViewModel>(_pointItemCollection.Take(1)) : _pointItemCollection
                );
            }).ToProperty(this, x => x.LayoutModalPointItemCollection);

            // Pins are created before the region is computed so the map starts with the route
            // drawn.
            updatePointMarkers();

            // Writes the backing field directly, since no view is bound yet. With no valid point
            // location, the region falls back to a zero-size box at the configured default
            // location.
            if(!calculateMapRegion(out _mapRegion))
            {
                var location = App.Current.Configuration.Map_DefaultLocation;
                var latLng = new Android.Gms.Maps.Model.LatLng(location.Latitude, location.Longitude);
                _mapRegion = new Android.Gms.Maps.Model.LatLngBounds(latLng, latLng);
            }

            MapMoveBeginCommand = ReactiveCommand.Create<MoveReason>(reason => onMapMoveBegin(reason));
            MapMoveEndCommand = ReactiveCommand.Create<(ILocationPosition Location, MoveReason? Reason)>(x => onMapMoveEnd(x.Location, x.Reason));

            ButtonAddPointClickedCommand = ReactiveCommand.Create(() => onButtonAddPointClickedCommand());
            ButtonCreateClickedCommand = ReactiveCommand.Create(() => onButtonCreateClickedCommand());
            ButtonClearClickedCommand = ReactiveCommand.Create(() => onButtonClearClickedCommand());
            ButtonOptionsClickedCommand = ReactiveCommand.Create(() => onButtonOptionsClickedCommand());
            ButtonPaymentMethodClickedCommand = ReactiveCommand.Create(() => onButtonPaymentMethodClickedCommand());
            LayoutModalButtonCancelClickedCommand = ReactiveCommand.Create(() => onLayoutModalButtonCancelClicked());

            // The button follows both a replaced order and a change of its IsRouteValid, and it is
            // hidden while the modal shows.
            _isButtonAddPointVisible = this.WhenAnyValue(x => x._order, x => x._order.IsRouteValid, x => x.IsLayoutModalVisible, (order, isRouteValid, isLayoutModalVisible) => !isLayoutModalVisible && order != null && order.IsRouteValid).ToProperty(this, x => x.IsButtonAddPointVisible, initialValue: false);
            // Evaluated in order: modal visible hides it, a History restore hides it, otherwise it
            // depends on whether the order has content.
            _isButtonClearVisible = this.WhenAnyValue(x => x._order, x => x._order.IsEmpty, x => x.CreateStatusOldOrderMode, x => x.IsLayoutModalVisible, (order, isEmpty, oldOrderMode, isLayoutModalVisible) => {
                if(isLayoutModalVisible)
                {
                    return false;
                }
                if(oldOrderMode != null)
                {
                    switch(oldOrderMode.Value)
                    {
                    case MainViewOldOrderMode.History:
                        return false;
                    }
                }
                return (order != null) && (!order.IsEmpty);
            }).ToProperty(this, x => x.IsButtonClearVisible, initialValue: false);
        }

        /// <summary>
        /// The main screen exposes all five drawer actions, set each time a drawer view model is
        /// attached.
        /// </summary>
        protected override void onDrawerViewModelChanged()
        {
            base.onDrawerViewModelChanged();

            if (this.DrawerViewModel is DrawerViewModel drawer)
            {
                drawer.IsButtonNewOrderVisible = true;
                drawer.IsButtonCurrentOrdersVisible = true;
                drawer.IsButtonOrderHistoryVisible = true;
                drawer.IsButtonPaymentMethodVisible = true;
                drawer.IsButtonChangeAccountVisible = true;
            }
        }

        /// <summary>
        /// The base handler goes first. While the modal is open the press is always consumed, and
        /// it cancels only when the cancel button is showing; otherwise back does nothing during
        /// that phase.
        /// </summary>
        public override bool ProcessBackButtonPress()
        {
            if (base.ProcessBackButtonPress())
            {
                return true;
            }

            if (isLayoutModalVisible)
            {
                if (isLayoutModalButtonCancelVisible)
                {
                    onLayoutModalButtonCancelClicked();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Restores state once per instance. An empty order opens the first-point editor; a
        /// non-empty order with an Id is replayed through the same create and status steps a live
        /// order takes.
        /// </summary>
        void onStarted()
        {
            #region Restore state
            if (wasStarted) { return; }
            wasStarted = true;

            // A null order counts as not empty here, so it skips the new-order branch, and the
            // restore branch then needs a non-empty Id.
            var isEmpty = (_order != null) ? _order.IsEmpty : false;
            bool doStartLocationUpdates = true;
            // Entered for an empty order, a history order, or the first saved order this process;
            // otherwise only point positions and controls are refreshed.
            if (isEmpty || IsHistory || !isSavedOrderProcessed)
            {
                isSavedOrderProcessed = true;
                if (isEmpty)
                {
                    doStartLocationUpdates = false;
                    startNewOrder();
                }
                else
                {
                    if (!string.IsNullOrEmpty(_order.Id))
                    {
                        // History orders with a stored status show its cost; in other cases
                        // pending calculation is cancelled and the cost row is hidden.
                        processCalculateResult(IsHistory ? StatusResult : null, !IsHistory || StatusResult == null, true);
                        cost = StatusResult?.Cost;
                        // Opens the modal with the cancel button visible, as for any restored
                        // order.
                        onButtonCreateClickedPrepareUI(false);
                        // A synthetic successful create reply carrying the known Id and cost puts
                        // the order into car search without calling Create.
                        var result = AsyncResult.CreateSuccess<OrderCreateResult>();
                        result.Id = _order.Id;
                        if (StatusResult != null)
                        {
                            result.Cost = StatusResult.Cost;
                        }
                        // Because a mode is passed, processCreateResult does not start polling
                        // itself; the steps below decide that.
                        processCreateResult(result, false, false, true, IsHistory ? MainViewOldOrderMode.History : MainViewOldOrderMode.Saved);
                        if(isCreateStatus)
                        {
                            Boolean doStartWorker = true;
                            if (StatusResult != null)
                            {
                                StatusResult.Id = _order.Id;
                                // The stored status is processed first. If it reports the order
                                // closed or a car assigned, doStartWorker turns false and polling
                                // never starts.
                                processStatusResult(StatusResult, ref doStartWorker);
                            }
                            doStartLocationUpdates = false;
                            // Reset after the stored status, so the first status from the server
                            // still counts as the first for closed or failed restored orders.
                            isFirstStatus = true;
                            if (doStartWorker)
                            {
                                // Polls immediately only when no stored status was available to
                                // show.
                                startStatusProcessing(StatusResult == null);
                            }
                        }
                    }
                }
            }
            updatePointPositions();
            updatePointControls();
            if (doStartLocationUpdates)
            {
                _startLocationUpdates.OnNext(true);
            }
            #endregion
        }

        void cancelTimer()
        {
            this.timerSubscriber?.Dispose();
            this.timerSubscriber = null;
        }

        /// <summary>
        /// Tick handler for both timers. During car search it ends the search as NoCar when the
        /// window is over, refreshes the arc and polls Status at most every five seconds. Before
        /// car search it only shows the cancel button.
        /// </summary>
        async void timerElapsed(Boolean doCheckInterval = true)
        {
            if (isCreateStatus)
            {
                if (this.orderFindCarStartDatetime.HasValue && this.orderFindCarTimeout.HasValue)
                {
                    var nowDateTime = DateTime.Now;
                    // Example: start plus 211 s with timeout 180 s and delay 30 s gives 211 > 210,
                    // so a local NoCar closure is processed with the current cost.
                    if ((nowDateTime - this.orderFindCarStartDatetime.Value) > (this.orderFindCarTimeout.Value + (this.orderFindCarDelay ?? TimeSpan.Zero)))
                    {
                        var statusResults = AsyncResult.CreateSuccess<OrderStatusResult>();
                        statusResults.ClosedDateTime = nowDateTime;
                        statusResults.ClosedStatus = OrderStatus.NoCar;
                        statusResults.Cost = this.cost;
                        processStatusResult(statusResults);
                        return;
                    }
                }

                updateLayoutModalProgressCarSearch();

                // With doCheckInterval false the throttle is bypassed and the timestamp left as it
                // was, so an immediate first poll does not push back the next scheduled one.
                if (doCheckInterval && this.statusTimerLastChecked != null)
                {
                    if ((DateTime.UtcNow - this.statusTimerLastChecked.Value).TotalMilliseconds < 5000)
                    {
                        return;
                    }
                }
                if(doCheckInterval)
                {
                    this.statusTimerLastChecked = DateTime.UtcNow;
                }

                OrderStatusResult result = null;
                Guid guid = Guid.NewGuid();
                // Clearing the stamp first makes any reply still in flight stale before its
                // request is cancelled.
                this.createGuid = Guid.Empty;
                if (this.cancellationTokenSourceCreate != null)
                {
                    try
                    {
                        this.cancellationTokenSourceCreate.Cancel();
                    }
                    catch { }
                    this.cancellationTokenSourceCreate = null;
                }
                try
                {
                    this.cancellationTokenSourceCreate = new CancellationTokenSource();
                    var ct = this.cancellationTokenSourceCreate.Token;
                    this.createGuid = guid;
                    result = await App.Current.Configuration.OrderApi.Status(
                        _order,
                        null, ct
                    );
                }
                catch (Exception exc)
                {
                    // Exceptions become a local error result so processStatusResult handles them
                    // like any failed reply.
                    result = AsyncResult.CreateError<OrderStatusResult>(message: string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), exc.Message), isLocalError: true);
                }

                Views.Utilities.RunOnUiThread(() =>
                {
                    // A newer poll, a create reply or a cancel has replaced or cleared the stamp,
                    // so this reply is ignored.
                    if (!guid.Equals(this.createGuid))
                    {
                        return;
                    }
                    this.createGuid = Guid.Empty;
                    this.cancellationTokenSourceCreate = null;
                    this.processStatusResult(result);
                });
            }
            else
            {
                // Only the one-shot create timer reaches this branch while creation is pending; it
                // stops and lets the user cancel.
                cancelTimer();
                this.IsLayoutModalButtonCancelVisible = true;
            }
        }

        async void onButtonAddPointClickedCommand()
        {
            // The new point goes after the non-null points. When exactly one exists the dialog may
            // offer via-city, and notes are edited only for the first point.
            var countNotNull = _pointItemCollection.Count(point => point != null);
            var viewModel = new PointViewViewModel
            {
                PointIndex = countNotNull,
                IsViaCity = countNotNull == 1,
                Notes = (countNotNull == 0) ? _order.Notes : null
            };
            var (isSuccess, result) = await Views.Utilities.ShowViewForResult<PointView, PointViewViewModel, PointViewResult>(viewModel, 1, (App.Current as App).FindActivity(this));

            processPointViewResult(isSuccess, result);
        }

        void onButtonCreateClickedCommand()
        {
            onButtonCalculateCreateClicked(true);
        }

        void onButtonClearClickedCommand()
        {
            clearOrder(false);
        }

        async void onButtonOptionsClickedCommand()
        {
            var viewModel = new OptionsViewViewModel();
            // Request code 3; on success the car type view model re-reads the order's car type and
            // cost is recalculated silently.
            var (isSuccess, result) = await Views.Utilities.ShowViewForResult<OptionsView, OptionsViewViewModel, int? >(viewModel, 3, (App.Current as App).FindActivity(this));

            if (isSuccess)
            {
                CarType.Model = _order.CarType;
                onButtonCalculateCreateClicked(false, false, true);
            }
        }

        async void onButtonPaymentMethodClickedCommand()
        {
            var methodItems = App.Current?.Preferences?.OrderPaymentMethodList;
            // Without a payment API and without any Cash or Card method in preferences, the button
            // does nothing.
            if(App.Current.Configuration.OrderApi?.Payment == null && (methodItems == null || !methodItems.Any(x => {
                switch (x.Mode)
                {
                case MethodEnum.Cash:
                case MethodEnum.Card:
                    return true;
                }
                return false;
            })))
            {
            }
            else
            {
                var dialog = new MethodDialogViewModel(new MethodViewModel(_order.Payment, null, false));
                // Captured before the dialog opens so the chosen method can be compared with the
                // one selected at the start.
                var selectedItem = dialog?.SelectedItem;

                var view = new MethodDialog(dialog);
                var (isSuccess, methodResult) = await view.ShowForResult();
                if (!isSuccess)
                {
                    return;
                }

                var method = methodResult;
                // A null choice falls back to the first Cash method from preferences, if any.
                if (method == null)
                {
                    var methodList = App.Current.Preferences.OrderPaymentMethodList;
                    if(methodList != null)
                    {
                        method = methodList.Where(pm => pm.Mode == MethodEnum.Cash).FirstOrDefault();
                    }
                }
                // Only a changed method updates the order and the displayed method and triggers a
                // silent recalculation.
                if (method != null && !method.Equals(selectedItem?.Model))
                {
                    _order.Payment = method;
                    this.PaymentMethod.Model = method;
                    onButtonCalculateCreateClicked(false, false, true);
                }
            }
        }

        void onLayoutModalButtonCancelClicked()
        {
            // Treated as a cancelled create: a pending request is cancelled, an order with an Id
            // is closed on the server in the background, and the main layout returns.
            this.processCreateResult(null, true);
        }

        void setToolbarValues(bool isDefault, string title = null, string subtitle = null)
        {
            // Default mode clears both texts; otherwise the given title and subtitle replace them.
            ToolbarTitle = isDefault ? null : title;
            ToolbarSubtitle = isDefault ? null : subtitle;
        }

        #region Map

        public bool HasMapMoved
        {
            get => hasMapMoved;
        }

        /// <summary>
        /// Only the first user gesture or user control move counts; programmatic moves never latch
        /// the flag, and once set it stays set.
        /// </summary>
        void onMapMoveBegin(MoveReason reason)
        {
            if (hasMapMoved)
            {
                return;
            }

            switch (reason)
            {
            case MoveReason.User:
            case MoveReason.UserControl:
                hasMapMoved = true;
                break;
            }
        }

        void onMapMoveEnd(ILocationPosition location, MoveReason? reason)
        {
        }
        #endregion

        PointViewModel createPointViewModel(Point model, int index)
        {
            return new PointViewModel(model, PointViewModelTypeEnum.Order, index);
        }

        /// <summary>
        /// Applies the point editor's result. Via-city replaces the second point with the via-city
        /// flag; otherwise the point is placed at its index, extending the list only at or past the
        /// end. Notes apply to the first point in both cases.
        /// </summary>
        void processPointViewResult(bool isSuccess, PointViewResult result)
        {
            if (!isSuccess || (result == null))
            {
                return;
            }
            var pointIndex = result.PointIndex;

            if (result.IsViaCity)
            {
                setViaCity();
            }
            else
            {
                var point = result?.Point;
                if (point == null)
                {
                    return;
                }

                var pointViewModel = createPointViewModel(point, pointIndex);

                // ElementAtOrDefault yields null both past the end and for a null slot. Past the
                // end appends; a null slot inside the range discards the result.
                var oldPointViewModel = _pointItemCollection?.ElementAtOrDefault(pointIndex);
                if (oldPointViewModel == null)
                {
                    if (pointIndex >= _pointItemCollection.Count)
                    {
                        _pointItemCollection.Add(pointViewModel);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    _pointItemCollection[pointIndex] = pointViewModel;
                }

                // A concrete second point replaces the via-city option, so the flag is cleared.
                if (pointIndex == 1)
                {
                    _order.IsViaCity = false;
                }
            }

            if (pointIndex == 0)
            {
                _order.Notes = result.Notes;
            }

            // Refreshing positions also redraws markers and starts a silent cost calculation.
            updatePointControls(true);
        }

        /// <summary>
        /// isCreate sends Create, isRepeat sends Repeat with additionalCost, and neither runs
        /// Calculate. isAuto suppresses the validation dialogs used by silent recalculations.
        /// Repeats skip route validation and saving to preferences.
        /// </summary>
        async void onButtonCalculateCreateClicked(Boolean isCreate, Boolean isRepeat = false, Boolean isAuto = false, double? additionalCost = null)
        {
            if (!isRepeat)
            {
                App.Current.Preferences.Order = _order;
                // A route needs to be valid and non-empty, and needs either two or more points or
                // the via-city flag.
                if (!_order.IsRouteValid || _order.IsRouteEmpty || (_pointItemCollection.Count <= 1 && !_order.IsViaCity))
                {
                    this.IsLayoutCostVisible = false;
                    if(isAuto)
                    {
                        return;
                    }
                    if (_order.IsRouteEmpty)
                    {
                        new AlertDialog.Builder(ua.com.calvevia.online.PlatformUtilities.Context).SetCancelable(true)
                            .SetTitle(App.Current.TranslateEngine.GetString("Incorrect route"))
                            .SetMessage(App.Current.TranslateEngine.GetString("Route is empty. Do you want to enter first point's details?"))
                            .SetPositiveButton(App.Current.TranslateEngine.GetString("Yes"), (Object sender, DialogClickEventArgs e) =>
                            {
                                // Opens the editor for the first point, whose result comes back
                                // through processPointViewResult.
                                startPointView(0);
                            })
                            .SetNegativeButton(App.Current.TranslateEngine.GetString("No"), (Object dialog, DialogClickEventArgs e) =>
                            {
                                (dialog as IDialogInterface)?.Dismiss();
                            }).Show();
                    }
                    else
                    {
                        var pointViewModel = default(PointViewModel);
                        // The via-city offer appears only when the second point is missing or
                        // invalid and there are at most two points; other invalid routes return
                        // with no message.
                        if (!_order.IsViaCity && _pointItemCollection.Count <= 2)
                        {
                            pointViewModel = _pointItemCollection.ElementAtOrDefault(1);
                            if (pointViewModel?.Model is null || !pointViewModel.Model.IsValid)
                            {
                                new AlertDialog.Builder(ua.com.calvevia.online.PlatformUtilities.Context).SetCancelable(true)
                                    .SetTitle(App.Current.TranslateEngine.GetString("Incorrect route"))
                                    .SetMessage(string.Format(App.Current.TranslateEngine.GetString("Second point is empty. Do you want to add \"{0}\" attribute and proceed?"), App.Current.TranslateEngine.GetString("Via city", "Order parameter")))
                                    .SetPositiveButton(App.Current.TranslateEngine.GetString("Yes"), (Object sender, DialogClickEventArgs e) =>
                                    {
                                        // After setting via-city the same call is repeated, so a
                                        // create request proceeds as a create.
                                        setViaCity(true);
                                        onButtonCalculateCreateClicked(isCreate, isRepeat, isAuto);
                                    })
                                    .SetNegativeButton(App.Current.TranslateEngine.GetString("No"), (Object dialog, DialogClickEventArgs e) =>
                                    {
                                        (dialog as IDialogInterface)?.Dismiss();
                                    }).Show();
                            }
                        }
                    }

                    return;
                }
                App.Current.Preferences.Order = _order;
            }

            if (isCreate || isRepeat)
            {
                // A new request always starts outside car search, with the plain spinner and no
                // restore mode.
                this.isCreateStatus = false;
                IsLayoutModalProgressBarVisible = !isCreateStatus;
                IsLayoutModalProgressBarCarSearchContainerVisible = isCreateStatus;
                CreateStatusOldOrderMode = null;

                // Cancels any pending calculation without touching cost; the cost row is hidden
                // only if a calculation was actually in flight.
                this.processCalculateResult(null, true, false);

                if(this.calculatedCost.HasValue)
                {
                    // Example: calculated cost 100 and additionalCost 20 give a displayed cost of
                    // 120 while the repeat is pending.
                    this.cost = this.calculatedCost.Value + (additionalCost ?? 0);
                }
                onButtonCreateClickedPrepareUI(true);
                setToolbarValues(false, App.Current.TranslateEngine.GetString("Order creation"));
                OrderCreateResult result = null;
                CancellationToken? ct = null;
                Guid guid = Guid.NewGuid();

                try
                {
                    this.cancellationTokenSourceCreate = new CancellationTokenSource();
                    ct = this.cancellationTokenSourceCreate.Token;
                    this.createGuid = guid;
                    // One-shot timer on the UI scheduler. The stamp check keeps a timer left from
                    // an earlier request from acting on this one.
                    this.timerSubscriber = Observable.Timer(TimeSpan.FromMilliseconds(CREATE_TIMER_MINIMAL_CREATE_INTERVAL), RxApp.MainThreadScheduler)
                    .Subscribe(x => {
                        if(!guid.Equals(this.createGuid))
                        {
                            return;
                        }
                        this.timerElapsed();
                    });
                    result = await (isRepeat ? App.Current.Configuration.OrderApi.Repeat(_order, additionalCost, ct) : App.Current.Configuration.OrderApi.Create(_order, ct));
                }
                catch (Exception exc)
                {
                    result = AsyncResult.CreateError<OrderCreateResult>(message: string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), exc.Message), isLocalError: true);
                }
                
                Views.Utilities.RunOnUiThread(() =>
                {
                    // Cancel or teardown clears createGuid, so a reply arriving afterwards changes
                    // nothing.
                    if (!guid.Equals(this.createGuid))
                    {
                        return;
                    }
                    this.createGuid = Guid.Empty;
                    this.processCreateResult(result, false, isRepeat);
                });
            }
            else
            {
                IsLayoutCostVisible = true;
                IsLayoutCostProgressBarVisible = true;
                OrderResult result = null;
                CancellationToken? ct = null;
                Guid guid = Guid.NewGuid();
                // Starting a calculation cancels the previous one, so only the latest route edit
                // reaches the cost row.
                if (this.cancellationTokenSourceCalculate != null)
                {
                    try
                    {
                        this.cancellationTokenSourceCalculate.Cancel();
                    }
                    catch { }
                }
                try
                {
                    this.cancellationTokenSourceCalculate = new CancellationTokenSource();
                    ct = this.cancellationTokenSourceCalculate.Token;
                    this.calculateGuid = guid;
                    result = await App.Current.Configuration.OrderApi.Calculate(_order, ct);
                }
                catch (Exception exc)
                {
                    result = AsyncResult.CreateError<OrderResult>(message: string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), exc.Message), isLocalError: true);
                }

                Views.Utilities.RunOnUiThread(() =>
                {
                    // Replies from superseded or cancelled calculations are dropped here.
                    if (!guid.Equals(this.calculateGuid))
                    {
                        return;
                    }
                    this.calculateGuid = Guid.Empty;
                    this.processCalculateResult(result, false);
                });
            }
        }

        /// <summary>
        /// Opens the first-point editor in new-order mode, prefilled with the current first point
        /// if any.
        /// </summary>
        async void startNewOrder()
        {
            var viewModel = new PointViewViewModel()
            {
                Point = _pointItemCollection?.FirstOrDefault()?.Model,
                PointIndex = 0,
                IsNewOrder = true
            };
            var (isSuccess, result) = await Views.Utilities.ShowViewForResult<PointView, PointViewViewModel, PointViewResult>(viewModel, 1, (App.Current as App).FindActivity(this));

            processPointViewResult(isSuccess, result);
        }

        void setViaCity(Boolean doUpdatePointControls = false)
        {
            // With exactly two points and no via-city item, the second point is removed: [A, B]
            // becomes [A] with the flag set. With three points nothing is removed.
            if(!this._pointItemCollection.Where(point => point is PointViewModelViaCity).Any() && this._pointItemCollection.Count == 2)
            {
                this._pointItemCollection.RemoveAt(1);
            }
            this._order.IsViaCity = true;
            if (doUpdatePointControls)
            {
                updatePointControls(doNotifyListViewPointsAdapter: true);
            }
        }

        /// <summary>
        /// Starts polling only during car search. Stamping the last check now means the first
        /// interval tick waits the five-second throttle, unless an immediate poll is requested.
        /// </summary>
        void startStatusProcessing(Boolean doInvokeTimerElapsed)
        {
            if(!this.isCreateStatus)
            {
                return;
            }
            this.IsLayoutModalButtonCancelVisible = true;

            this.statusTimerLastChecked = DateTime.UtcNow;
            this.timerSubscriber = Observable.Interval(TimeSpan.FromSeconds(1), RxApp.MainThreadScheduler)
                .Subscribe(x => this.timerElapsed());
            if(doInvokeTimerElapsed)
            {
                this.timerElapsed(false);
            }
        }

        /// <summary>
        /// Tears down calculation, creation and any server order. isCanceled keeps the route,
        /// payment and car type and skips the new-order editor; otherwise everything is reset and
        /// the editor opens.
        /// </summary>
        void clearOrder(Boolean isCanceled, Boolean doStartNewOrder = true)
        {
            this.isCreateStatus = false;
            IsLayoutModalProgressBarVisible = !isCreateStatus;
            IsLayoutModalProgressBarCarSearchContainerVisible = isCreateStatus;
            CreateStatusOldOrderMode = null;

            // Cancels calculation and clears cost before the create teardown, which also closes a
            // server order that still has an Id.
            this.processCalculateResult(null, true);
            this.processCreateResult(null, true, false);

            if (!isCanceled)
            {
                App.Current.Preferences.Order = null;
                _order.Clear();
                PaymentMethod.Model = _order.Payment;
                CarType.Model = _order.CarType;
            }

            updatePointControls(doNotifyListViewPointsAdapter: true);
            if(doStartNewOrder && !isCanceled)
            {
                startNewOrder();
            }
        }

        /// <summary>
        /// Central transition for create replies and for every teardown. It stops the timer,
        /// cancels or accepts the request, moves into car search on success and otherwise returns
        /// to the main layout. doUpdateCost and isRepeat decide whether cost and calculatedCost
        /// survive.
        /// </summary>
        private void processCreateResult(OrderCreateResult result, Boolean doCancel = false, Boolean isRepeat = false, Boolean doUpdateCost = true, MainViewOldOrderMode? oldOrderMode = null)
        {
            statusTimerLastChecked = null;
            cancelTimer();

            // The token is read before the source is cleared, so a reply to a request that was
            // cancelled meanwhile is treated as cancelled.
            CancellationToken? ct;
            ct = null;
            if (this.cancellationTokenSourceCreate != null)
            {
                ct = this.cancellationTokenSourceCreate.Token;
            }

            if (doCancel)
            {
                if (!isRepeat)
                {
                    this.calculatedCost = null;
                }
                if (doUpdateCost)
                {
                    this.cost = null;
                }
                if (this.cancellationTokenSourceCreate !=  null)
                {
                    try
                    {
                        this.cancellationTokenSourceCreate.Cancel();
                    }
                    catch { }
                    this.cancellationTokenSourceCreate = null;
                }
                // Closing runs in the background with up to five attempts, and the local Id is
                // cleared without waiting.
                if (!String.IsNullOrEmpty(_order.Id))
                {
                    App.Current.Configuration.Client_ClearPopularPlacesTask();
                    var closeOrderTask = CloseOrder(_order.Id);
                    this._order.Id = null;
                }
                isCreateStatus = false;
                IsLayoutModalProgressBarVisible = !isCreateStatus;
                IsLayoutModalProgressBarCarSearchContainerVisible = isCreateStatus;
                CreateStatusOldOrderMode = null;
            }
            // Cleared on every path, so any reply still stamped with the old Guid is ignored.
            cancellationTokenSourceCreate = null;
            createGuid = Guid.Empty;

            if (!doCancel && !(ct?.IsCancellationRequested ?? false))
            {
                if (result != null && result.IsOk)
                {
                    orderFindCarTimeout = result.FindCarTimeout;
                    orderFindCarDelay = result.FindCarDelay;
                    // The find-car window is measured from local time when the reply is handled;
                    // restored orders therefore restart their countdown here.
                    orderFindCarStartDatetime = DateTime.Now;
                    setToolbarValues(false, App.Current.TranslateEngine.GetString("Car search"));
                    // CreatedDatetime is set only when the order had no Id before this reply.
                    if(String.IsNullOrEmpty(this._order.Id))
                    {
                        _order.CreatedDatetime = DateTime.Now;
                    }
                    _order.Id = result.Id;
                    App.Current.Preferences.Order = _order;
                    // A repeat keeps the original calculated cost as the base for later repeat
                    // prices.
                    if (!isRepeat)
                    {
                        this.calculatedCost = result.Cost;
                    }
                    if (doUpdateCost)
                    {
                        this.cost = result.Cost;
                        if(this.IsLayoutModalVisible)
                        {
                            updateLayoutModalOrderDataCost();
                        }
                    }
                    isCreateStatus = true;
                    IsLayoutModalProgressBarVisible = !isCreateStatus;
                    IsLayoutModalProgressBarCarSearchContainerVisible = isCreateStatus;
                    updateLayoutModalProgressCarSearch();

                    CreateStatusOldOrderMode = oldOrderMode;
                    // Orders created in this session start polling at once; restored orders leave
                    // that to onStarted.
                    if (CreateStatusOldOrderMode == null)
                    {
                        isFirstStatus = true;
                        startStatusProcessing(true);
                    }
                }
                else
                {
                    // A failed or missing reply clears the search window and cost. An error is
                    // shown only when a reply object exists.
                    this.orderFindCarTimeout = null;
                    this.orderFindCarDelay = null;
                    this.orderFindCarStartDatetime = null;
                    this.cost = null;
                    if (result != null)
                    {
                        this.ShowError(result);
                    }
                }
            }
            else
            {
                if (doUpdateCost)
                {
                    this.cost = null;
                }
            }

            // Whenever the order is not in car search, the main layout comes back. Refreshing
            // positions also recalculates cost for the route.
            if (!this.isCreateStatus)
            {
                IsLayoutMainVisible = true;
                IsLayoutModalVisible = false;
                updatePointPositions();
                IsLayoutModalButtonCancelVisible = false;

                setToolbarValues(true);
            }
        }

        /// <summary>
        /// Rounds away from zero to whole seconds: 2.1 s becomes 3 s and -2.1 s becomes -3 s.
        /// </summary>
        private TimeSpan roundTimeSpanToSeconds(TimeSpan timeSpan)
        {
            var timeSpanTotalSeconds = timeSpan.TotalSeconds;
            return TimeSpan.FromSeconds((timeSpanTotalSeconds >= 0) ? Math.Ceiling(timeSpanTotalSeconds) : Math.Floor(timeSpanTotalSeconds));
        }

        /// <summary>
        /// Fills the arc angle and time text. It counts down the delay, then the search timeout,
        /// and otherwise counts up from the order's own times in five-minute turns when no deadline
        /// applies.
        /// </summary>
        void updateLayoutModalProgressCarSearch()
        {
            DateTime now = DateTime.Now;
            var order = this._order;
            TimeSpan? timeSpan = null;
            TimeSpan? timeSpanDifference = null;
            bool isUp = true;
            if (this.orderFindCarStartDatetime != null && this.orderFindCarTimeout != null)
            {
                if (this.orderFindCarDelay != null)
                {
                    timeSpan = now - this.orderFindCarStartDatetime.Value;
                    // Example: delay 30 s and 10.4 s elapsed give 19.6 s rounded to 20 s
                    // remaining, so the arc is 20 × 360 / 30 = 240 degrees.
                    if (timeSpan > TimeSpan.Zero && timeSpan < this.orderFindCarDelay.Value)
                    {
                        isUp = false;
                        timeSpan = roundTimeSpanToSeconds(this.orderFindCarDelay.Value - timeSpan.Value);
                        timeSpanDifference = roundTimeSpanToSeconds(this.orderFindCarDelay.Value);
                    }
                }
                if (timeSpanDifference == null)
                {
                    timeSpan = now - this.orderFindCarStartDatetime.Value;
                    // Example: timeout 180 s, delay 30 s and 60 s elapsed give 150 s remaining
                    // over a 180 s period, an arc of 300 degrees.
                    if (timeSpan > TimeSpan.Zero && timeSpan < (this.orderFindCarTimeout.Value + (this.orderFindCarDelay ?? TimeSpan.Zero)))
                    {
                        isUp = false;
                        timeSpan = roundTimeSpanToSeconds(this.orderFindCarTimeout.Value + (this.orderFindCarDelay ?? TimeSpan.Zero) - timeSpan.Value);
                        timeSpanDifference = roundTimeSpanToSeconds(this.orderFindCarTimeout.Value);
                    }
                }
            }
            if (timeSpanDifference == null)
            {
                timeSpan = null;
                DateTime? orderOldFindCarEndDatetime = null;
                // Without a live window, an order time still ahead with a creation time behind
                // gives progress from creation to that time.
                if (order.Datetime != null)
                {
                    orderOldFindCarEndDatetime = order.Datetime.Value;
                    if (orderOldFindCarEndDatetime > now)
                    {
                        if (order.CreatedDatetime != null)
                        {
                            if (order.CreatedDatetime.Value < now)
                            {
                                isUp = false;
                                timeSpan = roundTimeSpanToSeconds(now - order.CreatedDatetime.Value);
                                timeSpanDifference = roundTimeSpanToSeconds(orderOldFindCarEndDatetime.Value - order.CreatedDatetime.Value);
                            }
                        }
                    }
                }
                if (order.CreatedDatetime != null)
                {
                    if (orderOldFindCarEndDatetime == null)
                    {
                        orderOldFindCarEndDatetime = order.CreatedDatetime;
                    }
                }
                else
                {
                    // An order with no creation time gets the current time, so later ticks have a
                    // starting point.
                    order.CreatedDatetime = now;
                }
                if (timeSpan == null)
                {
                    if (orderOldFindCarEndDatetime != null && now != orderOldFindCarEndDatetime.Value)
                    {
                        timeSpan = roundTimeSpanToSeconds(now - orderOldFindCarEndDatetime.Value);
                        if (timeSpanDifference == null)
                        {
                            timeSpanDifference = SWEEP_ANGLE_DEFAULT_TIMESPAN;
                        }
                    }
                    else
                    {
                        timeSpanDifference = null;
                    }
                }
            }
            float sweepAngle;
            if (timeSpan != null && timeSpanDifference != null)
            {
                var timeSpanMilliseconds = timeSpan.Value.TotalMilliseconds;
                if (isUp)
                {
                    // When counting up, elapsed time wraps at the period. Example: 7 minutes over
                    // 5 gives 2 minutes, 144 degrees, drawn as 144 − 360 = −216.
                    timeSpanMilliseconds %= timeSpanDifference.Value.TotalMilliseconds;
                }
                sweepAngle = (float)((timeSpanMilliseconds * ANGLE_FULL_CIRCLE) / timeSpanDifference.Value.TotalMilliseconds);
                if (isUp)
                {
                    sweepAngle = timeSpan.Value >= TimeSpan.Zero ? sweepAngle - ANGLE_FULL_CIRCLE : ANGLE_FULL_CIRCLE + sweepAngle;
                }
            }
            else
            {
                timeSpan = TimeSpan.FromMilliseconds(0);
                sweepAngle = 0;
            }
            // A NaN angle is shown as 0 rather than passed to the view.
            this.LayoutModalProgressCarSearchSweepAngle = (float.IsNaN(sweepAngle)) ? 0 : sweepAngle;
            // Example: 1 h 5 min 3 s formats as 01:05:03, and 42 s as 00:42.
            this.LayoutModalProgressCarSearchText = (timeSpan.Value).ToString(((timeSpan.Value.TotalDays >= 1) ? @"d\ " : "") + ((timeSpan.Value.TotalHours >= 1) ? @"hh\:" : "") + @"mm\:ss");
        }

        /// <summary>Обработать статус</summary>
        /// <param name="result">Ответ сервера, или null, если запрос не удался.</param>
        private void processStatusResult(OrderStatusResult result)
        {
            // Callers of this overload do not need to know whether polling should continue.
            var doContinueProcessing = true;
            processStatusResult(result, ref doContinueProcessing);
        }

        /// <summary>
        /// Handles one status. A closed order ends the search (NoCar offers a repeat), an assigned
        /// car opens the status view, an open search refreshes cost and countdown, and errors are
        /// shown. doContinueProcessing tells onStarted whether to start polling.
        /// </summary>
        private void processStatusResult(OrderStatusResult result, ref Boolean doContinueProcessing)
        {
            // A status arriving after car search ended only stops the timer.
            if (!isCreateStatus)
            {
                statusTimerLastChecked = null;
                cancelTimer();
                return;
            }
            if (result != null && result.IsOk)
            {
                Boolean doUpdateCostTextView = false;
                if (this.cost != result.Cost)
                {
                    this.cost = result.Cost;
                    doUpdateCostTextView = true;
                }

                if (result.IsClosed)
                {
                    statusTimerLastChecked = null;
                    cancelTimer();

                    // A saved order that is already closed on its first status is cleared quietly,
                    // with no repeat offer.
                    if (CreateStatusOldOrderMode != null && this.isFirstStatus)
                    {
                        switch (CreateStatusOldOrderMode.Value)
                        {
                        case MainViewOldOrderMode.Saved:
                            doContinueProcessing = false;
                            this._order.Id = null;
                            this.clearOrder(false);
                            return;
                        }
                    }

                    Boolean doRepeat = false;
                    if (result.ClosedStatus.HasValue)
                    {
                        switch (result.ClosedStatus.Value)
                        {
                        case OrderStatus.NoCar:
                            doRepeat = true;
                            break;
                        }
                    }

                    // Only NoCar keeps the Id, and processCreateResult then closes that order on
                    // the server and clears it; other closures clear it here, so no close request
                    // is sent.
                    if (!doRepeat)
                    {
                        this._order.Id = null;
                    }
                    // Leaves car search while keeping cost and, for NoCar, the calculated cost for
                    // the repeat price.
                    this.processCreateResult(null, true, doRepeat, false);

                    if (doRepeat)
                    {
                        RepeatDialogViewModel repeatDialog = new RepeatDialogViewModel(result.Cost);
                        RepeatDialog viewRepeatDialog = new RepeatDialog(repeatDialog);
                        viewRepeatDialog.ShowForResult().ContinueWith((task) =>
                        {
                            var (isSuccess, repeatResult) = task.Result;

                            if (isSuccess)
                            {
                                // ContinueWith runs off the UI thread, so the repeat is marshalled
                                // back. Example: calculated 100 and chosen 130 send an additional
                                // cost of 30; without both values it is null.
                                Views.Utilities.RunOnUiThread(() => onButtonCalculateCreateClicked(false, true, false, (calculatedCost != null && repeatResult != null) ? (repeatResult.Value - calculatedCost.Value) : (double?)null));
                            }
                        });
                    }

                    doContinueProcessing = false;
                    return;
                }
                else
                {
                    isFirstStatus = false;
                }

                // A car is assigned: polling stops while the status view (request code 10) decides
                // whether to finish, cancel or keep searching.
                if (result.IsRun)
                {
                    statusTimerLastChecked = null;
                    cancelTimer();
                    doContinueProcessing = false;

                    var viewModelChangeCar = new ViewModels.Order.StatusViewViewModel
                    {
                        StatusResult = result,
                    };
                    Views.Utilities.ShowViewForResult<StatusView, StatusViewViewModel, bool?>(viewModelChangeCar, 10, (App.Current as App).FindActivity(this)).ContinueWith(async t => {
                        var requestTuple = await t;
                        Views.Utilities.RunOnUiThread(() =>
                        {
                            if (requestTuple.IsSuccess)
                            {
                                // A true result means the user cancelled; a history order then
                                // closes the screen, other orders go through clearOrder.
                                var isCanceled = (requestTuple.Result != null && requestTuple.Result.Value);
                                if(CreateStatusOldOrderMode != null)
                                {
                                    switch(CreateStatusOldOrderMode.Value)
                                    {
                                    case MainViewOldOrderMode.History:
                                        if (isCanceled)
                                        {
                                            App.Current.Configuration.Client_ClearPopularPlacesTask();
                                            _result.OnNext((false, null));
                                            this.SendClose(false);
                                            return;
                                        }
                                        break;
                                    }
                                }
                                this.clearOrder(isCanceled);
                            }
                            else
                            {
                                isFirstStatus = false; // Пока делали запрос, уже совершилась первый переход и машина назначилась.
                                // Resuming restarts the search window from now and polls without
                                // an immediate request, under a new toolbar title.
                                this.orderFindCarStartDatetime = DateTime.Now;
                                this.startStatusProcessing(false);
                                this.setToolbarValues(false, App.Current.TranslateEngine.GetString("Car change"));
                            }
                        });
                    });
                    return;
                }
                else
                {
                    if (doUpdateCostTextView)
                    {
                        updateLayoutModalOrderDataCost();
                    }
                    updateLayoutModalProgressCarSearch();
                }
            }
            else
            {
                this.cost = null;
                // A restored order whose first status is an external error is dropped: a saved one
                // is cleared, a history one closes the screen.
                if (CreateStatusOldOrderMode != null && this.isFirstStatus && result != null && result.IsExternalError)
                {
                    statusTimerLastChecked = null;
                    cancelTimer();

                    switch (CreateStatusOldOrderMode.Value)
                    {
                    case MainViewOldOrderMode.Saved:
                        this._order.Id = null;
                        this.clearOrder(false);
                        break;
                    case MainViewOldOrderMode.History:
                        _result.OnNext((false, null));
                        this.SendClose(false);
                        break;
                    }
                    doContinueProcessing = false;
                    return;
                }

                // Other failures are shown, and polling keeps running for the next attempt.
                this.ShowError(result);
            }
            doContinueProcessing = true;
        }

        /// <summary>
        /// Applies a calculation reply or a cancel. Cancelled work clears cost and hides the row,
        /// success shows the cost, and errors hide the row and show only external errors.
        /// doUpdateCost decides whether the stored cost changes.
        /// </summary>
        private void processCalculateResult(OrderResult result, bool doCancel, bool doUpdateCost = true)
        {
            this.IsLayoutCostProgressBarVisible = false;
            CancellationToken? ct = null;
            Boolean doCancellationTokenSourceCancel = false;
            if (this.cancellationTokenSourceCalculate != null)
            {
                ct = this.cancellationTokenSourceCalculate.Token;
                if (doCancel)
                {
                    doCancellationTokenSourceCancel = true;
                    try
                    {
                        this.cancellationTokenSourceCalculate.Cancel();
                    }
                    catch { }
                }
            }

            if (doCancel || (ct?.IsCancellationRequested ?? false))
            {
                if (doUpdateCost)
                {
                    this.cost = null;
                }
                // On an explicit cancel the row is hidden only if a calculation was pending; a
                // reply whose token was cancelled always hides it.
                if (!doCancel || doCancellationTokenSourceCancel)
                {
                    this.IsLayoutCostVisible = false;
                }
            }
            else if (result != null && result.IsOk)
            {
                if (doUpdateCost)
                {
                    this.cost = result.Cost;
                }
                updateCostText(result.Cost);
            }
            else
            {
                if (doUpdateCost)
                {
                    this.cost = null;
                }
                if (result != null && result.IsExternalError)
                {
                    this.ShowError(result);
                }
                this.IsLayoutCostVisible = false;
            }
            // Clearing both makes any later reply from this calculation stale.
            cancellationTokenSourceCalculate = null;
            calculateGuid = Guid.Empty;
        }

        void updateCostText(double? cost)
        {
            // Uses the configured number of decimal places and a dash when there is no cost.
            CostText = cost.HasValue ? Utilities.DoubleToString(cost.Value, decimalPlaces: App.Current.Configuration.Cost_DecimalPlaces) : "—";
        }

        void onPointListItemSelected(PointViewModel viewModel)
        {
            startPointView(viewModel);
        }

        void startPointView(int index)
        {
            startPointView(null, index);
        }

        /// <summary>
        /// Opens the editor either for a given item, using its own Index, or for an index into the
        /// collection. A missing or negative index does nothing.
        /// </summary>
        async void startPointView(PointViewModel pointViewModel, int? index = null)
        {
            if (pointViewModel == null)
            {
                if (index == null)
                {
                    return;
                }
                pointViewModel = _pointItemCollection.ElementAtOrDefault(index.Value);
            }
            else
            {
                index = pointViewModel.Index;
            }

            if (index == null || index.Value < 0)
            {
                return;
            }

            var point = pointViewModel?.Model;

            var viewModel = new PointViewViewModel
            {
                Point = point,
                PointIndex = index.Value,
                IsViaCity = (index.Value == 1) && _pointItemCollection.Count == 2,
                Notes = (index.Value == 0) ? _order.Notes : null
            };
            var (isSuccess, result) = await Views.Utilities.ShowViewForResult<PointView, PointViewViewModel, PointViewResult>(viewModel, 1, (App.Current as App).FindActivity(this));

            processPointViewResult(isSuccess, result);
        }

        /// <summary>
        /// Closes an order on the server with up to five immediate attempts. Exceptions and failed
        /// replies count as failed attempts, and it returns true on the first OK reply. An empty Id
        /// returns false without a call.
        /// </summary>
        public static async Task<Boolean> CloseOrder(string id)
        {
            if (String.IsNullOrEmpty(id))
            {
                return false;
            }
            var orderClose = new Models.Order.Order
            {
                Id = id
            };
            for (Int32 loop = 0; loop < CLOSE_ORDER_MAX_ATTEMPTS; loop++)
            {
                try
                {
                    var result = await App.Current.Configuration.OrderApi.Close(orderClose, null);
                    if (result != null && result.IsOk)
                    {
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        public void OnPointItemDeleted(PointViewModel viewModel)
        {
            if (viewModel != null)
            {
                // Position is looked up in the live collection, so a stale Index on the item does
                // not matter.
                var index = _pointItemCollection.ToList().IndexOf(viewModel);
                var point = viewModel.Model;
                // The first point can never be deleted.
                if (index >= 0 && index != 0)
                {
                    // Deleting the via-city item clears the order flag only; other items with a
                    // model are removed from the list.
                    if (viewModel is PointViewModelViaCity)
                    {
                        this._order.IsViaCity = false;
                    }
                    else if (point != null)
                    {
                        this._pointItemCollection.RemoveAt(index);
                    }

                    updatePointControls(doNotifyListViewPointsAdapter: true);
                    {
                        // Renumbers every item so Index matches its position again after a
                        // removal.
                        index = 0;
                        foreach (var item in this._pointItemCollection)
                        {
                            item.Index = index++;
                        }
                    }
                }
            }
        }

        public void OnPointItemMoved(PointViewModel fromViewModel, PointViewModel toViewModel)
        {
            if (fromViewModel != null)
            {
                var fromPosition = fromViewModel.Index;
                // Both positions must be past the first point; the first point never moves.
                if (fromPosition >= 0 && fromPosition != 0)
                {
                    var toPosition = toViewModel.Index;
                    if (toPosition >= 0 && toPosition != 0)
                    {
                        if (fromPosition == toPosition)
                        {
                            return;
                        }

                        // Fresh view models are created so each keeps its positional Index.
                        // Example: swapping 2 and 3 puts the model from 3 at index 2 and the model
                        // from 2 at index 3.
                        _pointItemCollection[fromPosition] = createPointViewModel(toViewModel.Model, fromPosition);
                        _pointItemCollection[toPosition] = createPointViewModel(fromViewModel.Model, toPosition);

                        updatePointControls(doNotifyListViewPointsAdapter: true);
                    }
                }
            }
        }

        /// <summary>
        /// Redraws markers, then lets MapViewViewModel supply position lookups. Once those tasks
        /// finish, or fail together, onPointsPositionUpdated runs on the UI thread; with no tasks
        /// it runs at once.
        /// </summary>
        private async void updatePointPositions()
        {
            updatePointMarkers();

            Task<AsyncResult> calculateTask = null;
            IList<Task<AsyncResult>> taskList = null;
            MapViewViewModel.UpdatePointPositions(null, ref calculateTask, ref taskList);
            if (taskList != null)
            {
                AsyncResult[] resultList = null;
                try
                {
                    resultList = await Task.WhenAll(taskList);
                }
                catch
                {
                    resultList = null;
                }

                Views.Utilities.RunOnUiThread(() =>
                {
                    onPointsPositionUpdated(resultList);
                });
            }
            else
            {
                onPointsPositionUpdated(null);
            }
        }

        /// <summary>
        /// Redraws markers, runs a silent recalculation, and refits the map unless the user moved
        /// it.
        /// </summary>
        void onPointsPositionUpdated(IEnumerable<AsyncResult> resultList)
        {
            updatePointMarkers();
            onButtonCalculateCreateClicked(false, false, true);

            if (!hasMapMoved && calculateMapRegion(out var mapRegion))
            {
                MapRegion = mapRegion;
            }
        }

        /// <summary>
        /// Collects each valid point location into locationList and builds bounds that include
        /// every entry. With no locations it returns false and null bounds.
        /// </summary>
        public static bool CalculateMapRegion(IList<ILocationPosition> locationList, IEnumerable<PointViewModel> pointList, out LatLngBounds bounds)
        {
            foreach (var point in pointList)
            {
                var location = point?.Model?.Location;
                if (location != null && location.IsValid)
                {
                    Utilities.AddListItem(ref locationList, location, false);
                }
            }

            if (locationList == null || !locationList.Any())
            {
                bounds = null;
                return false;
            }

            var builder = new LatLngBounds.Builder();
            foreach (var location in locationList)
            {
                builder = builder.Include(new Android.Gms.Maps.Model.LatLng(location.Latitude, location.Longitude));
            }
            bounds = builder.Build();
            return true;
        }

        private bool calculateMapRegion(out LatLngBounds bounds)
        {
            return CalculateMapRegion(null, PointItemCollection, out bounds);
        }

        private void updatePointMarkers()
        {
            // While the modal is open the overlays stay cleared.
            if (IsLayoutModalVisible)
            {
                return;
            }
            // currentGuid is read and written only through these two delegates.
            MapViewViewModel.UpdatePointObjects(_mapPinCollection, _mapLineCollection, new System.Func<Guid>(() => {
                return currentGuid;
            }), new System.Action<Guid>((guid) => {
                currentGuid = guid;
            }), null);
        }

        private void updateLayoutModalOrderDataCost()
        {
            // Shows the stored cost, not the last calculated one.
            updateCostText(cost);
        }

        private void updateLayoutModalOrderData()
        {
            var order = _order;

            var isRouteEmpty = order == null || order.IsRouteEmpty;

            IsLayoutModalOrderDataTextRouteEmptyVisible = isRouteEmpty;
            IsLayoutModalOrderDataListVisible = !isRouteEmpty;

            updateLayoutModalOrderDataCost();
        }

        /// <summary>
        /// Switches to the modal, clears map overlays and shows the spinner. The cancel button
        /// appears immediately only for restored orders; new ones get it from the create timer.
        /// </summary>
        void onButtonCreateClickedPrepareUI(bool isNewOrder)
        {
            IsLayoutMainVisible = false;
            IsLayoutModalVisible = true;
            MapPinCollection.Clear();
            MapLineCollection.Clear();
            updateLayoutModalOrderData();
            IsLayoutModalProgressBarVisible = true;
            IsLayoutModalProgressBarCarSearchContainerVisible = false;
            IsLayoutModalButtonCancelVisible = !isNewOrder;
        }

        private void updatePointControls(Boolean doNotifyListViewPointsAdapter = false)
        {
            var isValid = _order.IsRouteValid;
            isValid &= this._pointItemCollection.Count > 1;

            // Only when asked are positions, markers and cost refreshed.
            if (doNotifyListViewPointsAdapter)
            {
                updatePointPositions();
            }
        }

        public override void OnWindowClosed()
        {
            base.OnWindowClosed();
            // Stops the status or create timer so no further polls run after the window closes.
            cancelTimer();
        }
    }
}
