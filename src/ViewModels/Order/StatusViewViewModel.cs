/*
 * View model for the order status screen, in ReactiveUI style: it shows either a live order or a
 * historical one, and reports how the screen ended through Result. Most display properties are
 * derived in the constructor from IsHistory, StatusResult, IsDropUp and the shared
 * App.Current.Order. Activation calls onStarted, which runs processResult on the stored
 * StatusResult and, for live orders, starts a 5-second poll. Each poll calls onTimerElapsed, which
 * queries OrderApi.Status and hands the reply to processResult on the UI thread. processResult
 * then sets titles, buttons, texts and the driver pin, or opens the rating modal or closes the
 * view. Only IsHistory and StatusResult are serialized, because of OptIn, so they are the state a
 * restored screen starts from.
 */
using CalveVia.Client.Common;
using CalveVia.Client.Controls.Maps;
using CalveVia.Client.Models.Order;
using CalveVia.Client.ViewModels.Map;
using CalveVia.Client.ViewModels.Order.List;
using CalveVia.Client.ViewModels.Payment;
using CalveVia.Client.ViewModels.Geo;
using Android.Gms.Maps.Model;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Point = CalveVia.Client.Models.Order.Point;

namespace CalveVia.Client.ViewModels.Order
{
    [JsonObject(MemberSerialization.OptIn)]
    public partial class StatusViewViewModel : BaseDraweredViewViewModel, IViewForResultViewModel<bool?>
    {
        public ViewModelActivator Activator{ get; protected set; }


        /// <summary>
        /// True only in history mode; live orders show their state in the toolbar title instead.
        /// </summary>
        public bool IsLayoutStatusVisible { get { return _isLayoutStatusVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isLayoutStatusVisible;

        public string StatusText { get { return _statusText.Value; } }
        private readonly ObservableAsPropertyHelper<string> _statusText;

        /// <summary>
        /// Null whenever IsHistory is false, which also hides the status icon; StatusColor below
        /// substitutes a fixed fallback so the view never binds null.
        /// </summary>
        private Common.Color StatusColorNullable { get { return _statusColorNullable.Value; } }
        private readonly ObservableAsPropertyHelper<Common.Color> _statusColorNullable;

        public Common.Color StatusColor { get { return _statusColor.Value; } }
        private readonly ObservableAsPropertyHelper<Common.Color> _statusColor;

        public bool IsStatusIconVisible { get { return _isStatusIconVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isStatusIconVisible;

        public MethodViewModel PaymentMethod { get; set; }

        /// <summary>
        /// Starts true, so the panel opens collapsed: only the first route point is shown and the
        /// date, parameter, notes and idle-time layouts are hidden.
        /// </summary>
        private bool _isDropUp = true;


        public string CostText { get { return _costText; } set { this.RaiseAndSetIfChanged(ref _costText, value); } }
        private string _costText;

        /// <summary>
        /// Always true, so the cost row is shown for every order; CostText shows "—" when the
        /// result has no cost.
        /// </summary>
        public bool IsLayoutCostVisible { get { return true; } }

        public string CurrencyText { get { return _currencyText.Value; } }
        private readonly ObservableAsPropertyHelper<string> _currencyText;

        public bool IsLayoutCarDataVisible { get { return _isLayoutCarDataVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isLayoutCarDataVisible;

        public string CarDataText { get { return _carDataText; } set { this.RaiseAndSetIfChanged(ref _carDataText, value); } }
        private string _carDataText;


        /// <summary>
        /// Set by processResult per status branch; IsLayoutServeVisible shows the serve time either
        /// when this is true or when the panel is expanded.
        /// </summary>
        private bool IsLayoutServeAlwaysVisible { get { return _isLayoutServeAlwaysVisible; } set { this.RaiseAndSetIfChanged(ref _isLayoutServeAlwaysVisible, value); } }
        private bool _isLayoutServeAlwaysVisible;

        public bool IsLayoutServeVisible { get { return _isLayoutServeVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isLayoutServeVisible;

        public string ServeDatetimeText { get { return _serveDatetimeText; } set { this.RaiseAndSetIfChanged(ref _serveDatetimeText, value); } }
        private string _serveDatetimeText;

        public bool IsTextRouteEmptyVisible { get { return _isTextRouteEmptyVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isTextRouteEmptyVisible;

        public bool IsPointListVisible { get { return _isPointListVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isPointListVisible;

        /// <summary>
        /// Swaps between the full live point collection and a one-item copy, depending on
        /// IsDropDown; the copy is a snapshot and does not follow later changes to the points.
        /// </summary>
        public ReadOnlyObservableCollection<PointViewModel> PointItemCollection { get { return _shownPointItemCollection.Value; } }
        private readonly ObservableAsPropertyHelper<ReadOnlyObservableCollection<PointViewModel>> _shownPointItemCollection;
        private readonly PointViewModelCollection _pointItemCollection;

        public bool IsLayoutDatetimeVisible { get { return _isLayoutDatetimeVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isLayoutDatetimeVisible;

        public string DatetimeText { get { return _datetimeText.Value; } }
        private readonly ObservableAsPropertyHelper<string> _datetimeText;


        public CarTypeViewModel CarType { get; set; }


        public bool IsLayoutParametersVisible { get { return _isLayoutParametersVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isLayoutParametersVisible;

        public bool IsLayoutParametersContainerVisible { get { return _isLayoutParametersContainerVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isLayoutParametersContainerVisible;

        public bool IsLayoutParametersTextNotSelectedVisible { get { return _isLayoutParametersTextNotSelectedVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isLayoutParametersTextNotSelectedVisible;

        public ReadOnlyObservableCollection<ParameterViewModel> ParameterItemCollection { get { return _parameterItemCollection; } }
        private readonly ReadOnlyObservableCollection<ParameterViewModel> _parameterItemCollection;


        public bool IsLayoutNotesVisible { get { return _isLayoutNotesVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isLayoutNotesVisible;

        public string NotesText { get { return _notesText.Value; } }
        private readonly ObservableAsPropertyHelper<string> _notesText;


        public bool IsLayoutIdleTimeVisible { get { return _isLayoutIdleTimeVisible.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isLayoutIdleTimeVisible;

        public string IdleTimeText { get { return _idleTimeText.Value; } }
        private readonly ObservableAsPropertyHelper<string> _idleTimeText;


        public bool IsDropUp { get { return _isDropUp; } set { this.RaiseAndSetIfChanged(ref _isDropUp, value); } }
        public bool IsDropDown { get { return _isDropDown.Value; } }
        private readonly ObservableAsPropertyHelper<bool> _isDropDown;


        public bool IsLayoutModalVisible { get { return isLayoutModalVisible; } set { this.RaiseAndSetIfChanged(ref isLayoutModalVisible, value); } }
        private bool isLayoutModalVisible;

        public int RatingStarCount { get { return App.Current.Configuration.OrderApi.RatingStarCount; } }
        public float RatingStepSize { get { return App.Current.Configuration.OrderApi.RatingStepSize; } }

        /// <summary>
        /// Defaults to 5; onRatingChanged writes the field directly, so rating changes raise no
        /// property notification.
        /// </summary>
        private float _rating = 5.0f;
        public float Rating { get { return _rating; }  set { this.RaiseAndSetIfChanged(ref _rating, value); } }

        public string RatingCommentText { get { return _ratingCommentText; } set { this.RaiseAndSetIfChanged(ref _ratingCommentText, value); } }
        private string _ratingCommentText;

        public bool IsButtonConfirmVisible { get { return _isButtonConfirmVisible; } set { this.RaiseAndSetIfChanged(ref _isButtonConfirmVisible, value); } }
        private bool _isButtonConfirmVisible;

        public ReactiveCommand<Unit, Unit> ButtonDropDownClickedCommand{ get; }
        public ReactiveCommand<Unit, Unit> ButtonDropUpClickedCommand{ get; }
        public ReactiveCommand<(bool IsUserRateChange, float Rating), Unit> RatingChangedCommand { get; }

        public ReactiveCommand<MoveReason, Unit> MapMoveBeginCommand { get; }
        public ReactiveCommand<(ILocationPosition Position, MoveReason? Reason), Unit> MapMoveEndCommand { get; }


        public bool IsButtonRepeatVisible { get { return _isButtonRepeatVisible; } set { this.RaiseAndSetIfChanged(ref _isButtonRepeatVisible, value); } }
        private bool _isButtonRepeatVisible;

        public ReactiveCommand<Unit, Unit> ButtonRepeatClickedCommand{ get; }


        public bool IsButtonCallDriverVisible { get { return _isButtonCallDriverVisible; } set { this.RaiseAndSetIfChanged(ref _isButtonCallDriverVisible, value); } }
        private bool _isButtonCallDriverVisible;

        public ReactiveCommand<Unit, Unit> ButtonCallDriverClickedCommand{ get; }


        public bool IsButtonFinishVisible { get { return _isButtonFinishVisible; } set { this.RaiseAndSetIfChanged(ref _isButtonFinishVisible, value); } }
        private bool _isButtonFinishVisible;

        public ReactiveCommand<Unit, Unit> ButtonFinishClickedCommand { get; }


        public bool IsButtonCancelVisible { get { return _isButtonCancelVisible; } set { this.RaiseAndSetIfChanged(ref _isButtonCancelVisible, value); } }
        private bool _isButtonCancelVisible;

        public ReactiveCommand<Unit, Unit> ButtonCancelClickedCommand { get; }


        public ReactiveCommand<Unit, Unit> ButtonConfirmClickedCommand { get; }


        public ReactiveCommand<Unit, Unit> LayoutModalButtonCancelClickedCommand { get; }


        /// <summary>
        /// Emits (IsClosed, Result) tuples: (false, null) when leaving history or when a live order
        /// is no longer running, (true, true) after cancel, and (true, null) after the rating is
        /// confirmed.
        /// </summary>
        public IObservable<(bool, bool?)> Result { get { return _result.AsObservable(); } }
        protected readonly System.Reactive.Subjects.Subject<(bool IsClosed, bool? Result)> _result = new System.Reactive.Subjects.Subject<(bool, bool?)>();


        public LatLngBounds MapRegion { get { return _mapRegion; } set { this.RaiseAndSetIfChanged(ref _mapRegion, value); } }
        private LatLngBounds _mapRegion;

        public ObservableCollection<PinViewModel> MapPinCollection { get { return _mapPinCollection; } }
        private ObservableCollection<PinViewModel> _mapPinCollection = new ObservableCollection<PinViewModel>();

        public ObservableCollection<LineViewModel> MapLineCollection { get { return _mapLineCollection; } }
        private ObservableCollection<LineViewModel> _mapLineCollection = new ObservableCollection<LineViewModel>();

        [JsonProperty]
        public bool IsHistory { get { return _isHistory; } set { this.RaiseAndSetIfChanged(ref _isHistory, value); } }
        private bool _isHistory;

        [JsonProperty]
        public OrderApi.OrderStatusResult StatusResult { get { return _statusResult; } set { this.RaiseAndSetIfChanged(ref _statusResult, value); } }
        private OrderApi.OrderStatusResult _statusResult;

        private Models.Order.Order _order;
        /// <summary>
        /// Set once the map region has been fitted to a valid driver location, so later driver
        /// updates no longer move the camera.
        /// </summary>
        private bool isDriverBoundsProcessed;
        /// <summary>
        /// Guards onStarted so reactivating the view neither replays the stored result nor starts a
        /// second timer.
        /// </summary>
        private bool wasStarted;
        private bool hasMapMoved;
        private bool isRatingChanged;
        /// <summary>
        /// Set when a live poll reports the order closed; it locks the rating modal open, because
        /// back presses are swallowed and the toolbar back button is hidden.
        /// </summary>
        private bool isOrderClosed;


        public StatusViewViewModel()
        {
            Activator = new ViewModelActivator();
            // The order is read once, here; all order-based properties, point collections and the
            // repeat action work on this same instance.
            _order = App.Current.Order;

            this.WhenActivated((Action<IDisposable> d) => { onStarted(); });


            IObservable<bool> isHistoryO = this.WhenAnyValue(x => x.IsHistory);
            _isLayoutStatusVisible = isHistoryO.ToProperty(this, x => x.IsLayoutStatusVisible);

            IObservable<(string StatusText, Common.Color StatusColor)> statusObservable =
				this.WhenAnyValue(x => x.IsHistory, x => x.StatusResult, (isHistory, statusResult) => (isHistory, statusResult)).Select(
					(x) =>
					{
						// Status text and color are computed only for history; live mode returns
						// nulls.
						if (x.isHistory)
						{
                            string statusText = null;
							Common.Color statusColor = null;
							OrderItemViewModel.FillOrderStatusProperties(_order, x.statusResult, out statusText, out statusColor);
							return (statusText, statusColor);
						}
						else
							return (null, null);
					});

			_statusText = statusObservable.Select(x => x.StatusText).ToProperty(this, x => x.StatusText);
			_statusColorNullable = statusObservable.Select(x => x.StatusColor).ToProperty(this, x => x.StatusColorNullable);

            IObservable<bool> isDropUpO = this.WhenAnyValue(x => x.IsDropUp);
            _isDropDown = isDropUpO.Select(x => !x).ToProperty(this, x => x.IsDropDown);

            IObservable<Common.Color> statusColorNullableO = this.WhenAnyValue(x => x.StatusColorNullable);
            _isStatusIconVisible = statusColorNullableO.Select(x => x != null).ToProperty(this, x => x.IsStatusIconVisible);
            // A null status color becomes a fixed fallback color, so IsStatusIconVisible carries
            // the "no status" case.
            _statusColor = statusColorNullableO.Select(x => x ?? new Common.Color(0xFF, 0x00, 0x00, 0x00)).ToProperty(this, x => x.StatusColor);


			PaymentMethod = new MethodViewModel(_order.Payment);


            _currencyText = Observable.Return(App.Current.Configuration.Currency).ToProperty(this, x => x.CurrencyText);

			_isLayoutCarDataVisible = this.WhenAnyValue(x => x.CarDataText).Select(x => !string.IsNullOrEmpty(x)).ToProperty(this, x => x.IsLayoutCarDataVisible);

			// Example: a serve time of "14:30" with the panel collapsed is shown only if
			// IsLayoutServeAlwaysVisible is true; an empty serve text hides the row in every case.
			_isLayoutServeVisible = this.WhenAnyValue(x => x.IsDropDown, x => x.IsLayoutServeAlwaysVisible, x => x.ServeDatetimeText, (isDropDown, isLayoutServeAlwaysVisible, serveDatetimeText) => { return (!string.IsNullOrEmpty(serveDatetimeText) && (isDropDown || isLayoutServeAlwaysVisible)); })
				.ToProperty(this, x => x.IsLayoutServeVisible);


			_pointItemCollection = new PointViewModelCollection(_order, PointViewModelTypeEnum.OrderList);
			// When collapsed and the collection has points, only the first point is wrapped; an
			// empty collection is passed through as is, so IsTextRouteEmptyVisible can still
			// detect it.
			_shownPointItemCollection =
                this.WhenAnyValue(x => x.IsDropDown).
                Select((isDropDown) => { return new ReadOnlyObservableCollection<PointViewModel>(!isDropDown && _pointItemCollection.Any() ? new ObservableCollection<PointViewModel>(_pointItemCollection.Take(1)) : _pointItemCollection); }).
                ToProperty(this, x => x.PointItemCollection);
            IObservable<bool> isTextRouteEmptyObservable =
                this.WhenAnyValue(x => x.PointItemCollection).Select(x => (x == null || !x.Any()));
			_isTextRouteEmptyVisible = isTextRouteEmptyObservable.ToProperty(this, x => x.IsTextRouteEmptyVisible);
			_isPointListVisible = isTextRouteEmptyObservable.Select(x => !x).ToProperty(this, x => x.IsPointListVisible);


			// Reads _order.Datetime each time IsDropUp changes, not when Datetime changes, unlike
			// DatetimeText below, which follows the order's Datetime.
			_isLayoutDatetimeVisible = isDropUpO.Select(x => _order?.Datetime != null && !x).ToProperty(this, x => x.IsLayoutDatetimeVisible);

            _datetimeText = _order.WhenAnyValue(x => x.Datetime).Select(x => OptionsViewViewModel.GetDateTimeText(x)).ToProperty(this, x => x.DatetimeText, initialValue: null);


            CarType = new CarTypeViewModel(_order?.CarType);


            ObservableCollection<Parameter> parameterItemCollectionSource = _order?.ParameterSet;
            _parameterItemCollection = new ReadOnlyObservableCollection<ParameterViewModel>(new ParameterViewModelCollection(parameterItemCollectionSource));

            // Observable.Return fixes these flags at construction, so parameters added to the
            // order later do not change visibility.
            IObservable<bool> isLayoutParametersContainerVisible = Observable.Return(_parameterItemCollection.Any());
            _isLayoutParametersContainerVisible = isLayoutParametersContainerVisible.ToProperty(this, x => x.IsLayoutParametersContainerVisible);
            _isLayoutParametersTextNotSelectedVisible = isLayoutParametersContainerVisible.Select(x => !x).ToProperty(this, x => x.IsLayoutParametersTextNotSelectedVisible);
            // Reads the IsLayoutParametersContainerVisible property, so
            // _isLayoutParametersContainerVisible must be assigned before this line.
            _isLayoutParametersVisible = isDropUpO.Select(x => IsLayoutParametersContainerVisible && !x).ToProperty(this, x => x.IsLayoutParametersVisible);


            _isLayoutNotesVisible = isDropUpO.Select(x => !string.IsNullOrEmpty(_order?.Notes) && !x).ToProperty(this, x => x.IsLayoutNotesVisible);
            _notesText = Observable.Return(_order?.Notes).ToProperty(this, x => x.NotesText);


            // Visible only when expanded and IdleTime is above zero; a null or zero idle time
            // hides the row.
            _isLayoutIdleTimeVisible = isDropUpO.Select(x => !x ? _order?.IdleTime : default(int?)).Select(x => (x != null && x.Value > 0)).ToProperty(this, x => x.IsLayoutIdleTimeVisible);
            _idleTimeText = Observable.Return(_order?.IdleTime).Select(x => !x.HasValue ? null : x.Value.ToString()).ToProperty(this, x => x.IdleTimeText);


            // The guid lives only in these closures; this is the only call here that is handed the
            // pin and line collections, and it happens once at construction.
            Guid currentGuid = Guid.Empty;
            MapViewViewModel.UpdatePointObjects(_mapPinCollection, _mapLineCollection, () => currentGuid, (guid) => { currentGuid = guid; }, null);


            // Uses whatever StatusResult holds at construction; without a usable driver location
            // or points, the region collapses to a zero-size box on the configured default
            // location.
            if (!calculateMapRegion(_statusResult?.DriverLatestLocation, out _mapRegion))
            {
                Common.ILocationPosition defaultLocation = App.Current.Configuration.Map_DefaultLocation;
                LatLng latLng = new LatLng(defaultLocation.Latitude, defaultLocation.Longitude);
                _mapRegion = new LatLngBounds(latLng, latLng);
            }


            ButtonDropDownClickedCommand = ReactiveCommand.Create(() => { onButtonDropDownClicked(); });
            ButtonDropUpClickedCommand = ReactiveCommand.Create(() => { onButtonDropUpClicked(); });

            MapMoveBeginCommand = ReactiveCommand.Create<MoveReason>((reason) => { onMapMoveBegin(reason); });
            MapMoveEndCommand = ReactiveCommand.Create<(ILocationPosition Position, MoveReason? Reason)>((x) => { onMapMoveEnd(x.Position, x.Reason); });

            RatingChangedCommand = ReactiveCommand.Create<(bool IsUserRateChange, float Rating)>((x) => { onRatingChanged(x.IsUserRateChange, x.Rating); });

            ButtonRepeatClickedCommand = ReactiveCommand.Create(() => { onButtonRepeatClicked(); });

            ButtonCallDriverClickedCommand = ReactiveCommand.Create(() => { onButtonCallDriverClicked(); });

            ButtonFinishClickedCommand = ReactiveCommand.Create(() => { onButtonFinishClicked(); });

            ButtonCancelClickedCommand = ReactiveCommand.Create(() => { onButtonCancelClicked(); });

            ButtonConfirmClickedCommand = ReactiveCommand.Create(() => { onButtonConfirmClicked(); });

            LayoutModalButtonCancelClickedCommand = ReactiveCommand.Create(() => { onLayoutModalButtonCancelClicked(); });


            // The drawer is hidden in history and while the rating modal is open.
            isHistoryO.CombineLatest(this.WhenAnyValue(x => x.IsLayoutModalVisible),
                                     (isHistory, isLayoutModalVisible) => !_isHistory && !isLayoutModalVisible).
                       BindTo(this, x => x.IsToolbarDrawerVisible);

            // While the modal is open, the back button follows the app's back-button setting but
            // is hidden for a closed order; otherwise it is shown only in history.
            isHistoryO.CombineLatest(this.WhenAnyValue(x => x.IsLayoutModalVisible),
                                     (isHistory, isLayoutModalVisible) => isLayoutModalVisible ? (App.Current.HasBackButton && !isOrderClosed) : isHistory).
                       BindTo(this, x => x.IsToolbarBackButtonVisible);
        }


        /// <summary>
        /// Fits the driver location plus the first route point, or, with no valid driver location,
        /// the first two route points. Example: a valid driver location with three points gives
        /// bounds over the driver and point 1. Returns whatever
        /// MainViewViewModel.CalculateMapRegion returns, and marks driver bounds as processed
        /// whenever a valid driver location was added.
        /// </summary>
        private bool calculateMapRegion(Common.ILocationPosition driverLocation, out LatLngBounds bounds)
        {
            IList<Common.ILocationPosition> locationList = null;
            bool isDriverLocationIncluded = false;

            if ((driverLocation != null) && driverLocation.IsValid)
            {
                Utilities.AddListItem(ref locationList, driverLocation, false);
                isDriverBoundsProcessed = isDriverLocationIncluded = true;
            }

            return MainViewViewModel.CalculateMapRegion(locationList, _pointItemCollection.Take(isDriverLocationIncluded ? 1 : 2), out bounds);
        }

        /// <summary>
        /// Enables every drawer button this screen offers each time a drawer view model is
        /// attached; a null drawer is ignored.
        /// </summary>
        protected override void onDrawerViewModelChanged()
        {
            base.onDrawerViewModelChanged();


            DrawerViewModel drawerViewModel = DrawerViewModel;
            if (drawerViewModel == null)
                return;

            drawerViewModel.IsButtonNewOrderVisible = true;
            drawerViewModel.IsButtonCurrentOrdersVisible = true;
            drawerViewModel.IsButtonOrderHistoryVisible = true;
            drawerViewModel.IsButtonPaymentMethodVisible = true;
            drawerViewModel.IsButtonChangeAccountVisible = true;
        }

        /// <summary>
        /// Hold the title and subtitle from the latest processResult, so they can be put back when
        /// the rating modal is dismissed.
        /// </summary>
        private string title;
        private string subtitle;

        private IDisposable timerSubscriber;

        private void onStarted()
        {
            if (wasStarted)
                return;
            wasStarted = true;


            // processResult clears this flag when the stored result already shows the order closed
            // or not running, so no poll is started for it.
            bool doStartTimer = true;

            processResult(_statusResult, ref doStartTimer);

			if (doStartTimer && !_isHistory)
				timerSubscriber = Observable.Interval(TimeSpan.FromMilliseconds(STATUS_REQUEST_INTERVAL)).Subscribe((x) => { onTimerElapsed(); });
        }

        public bool HasMapMoved { get { return hasMapMoved; } }

        /// <summary>
        /// Latches true on the first user-driven move; programmatic moves are ignored, and the flag
        /// is never reset.
        /// </summary>
        private void onMapMoveBegin(MoveReason reason)
        {
            if (hasMapMoved)
                return;

            switch (reason)
            {
                case MoveReason.User:
                case MoveReason.UserControl:
                    {
                        hasMapMoved = true;
                    }break;
            }
        }
        private void onMapMoveEnd(Common.ILocationPosition location, MoveReason? reason)
        {
        }
        /// <summary>
        /// The base class gets the first chance to handle the press. History closes the view. An
        /// open modal on a live order is dismissed and the status titles are restored. An open
        /// modal on a closed order swallows the press. Anything else returns false and falls
        /// through to default handling.
        /// </summary>
        public override bool ProcessBackButtonPress()
        {
            if (base.ProcessBackButtonPress())
                return true;


            if (_isHistory)
            {
                cancelTimer();

                _result.OnNext((false, default(bool?)));
                SendClose();

                return true;
            }

            if (isLayoutModalVisible)
            {
                if (!isOrderClosed)
                {
                    IsLayoutModalVisible = false;
                    ToolbarTitle = title;
                    ToolbarSubtitle = subtitle;
                    IsButtonConfirmVisible = false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Collapsing and expanding only toggle IsDropUp; every dependent visibility and the shown
        /// point list update through the constructor's bindings.
        /// </summary>
        private void onButtonDropDownClicked()
        {
            IsDropUp = false;
        }
        private void onButtonDropUpClicked()
        {
            IsDropUp = true;
        }


        /// <summary>
        /// Uses the first listed driver number, trimmed; does nothing when there is none.
        /// </summary>
        private void onButtonCallDriverClicked()
        {
            string phoneNumber = getDriverPhoneNumber(_statusResult);
            if (!string.IsNullOrEmpty(phoneNumber))
                App.Current.CallPhone(phoneNumber);
        }
        private void onButtonFinishClicked()
        {
            showRating();
        }

        /// <summary>
        /// Clearing statusGuid before the timer is cancelled makes any reply still in flight be
        /// dropped, and nulling the order Id detaches the shared order before the view reports
        /// (true, true) and closes.
        /// </summary>
        private void onButtonCancelClicked()
        {
            var t = MainViewViewModel.CloseOrder(App.Current.Order.Id);
            statusGuid = Guid.Empty;
            cancelTimer();

            App.Current.Order.Id = null;

            _result.OnNext((true, true));
            SendClose();
        }

        /// <summary>
        /// Runs only if the modal is not already open, so a repeated closed status leaves the
        /// user's rating progress intact; otherwise it resets isRatingChanged and shows the confirm
        /// button.
        /// </summary>
        private void showRating()
        {
            if (!isLayoutModalVisible)
            {
                IsLayoutModalVisible = true;
                ToolbarTitle = App.Current.TranslateEngine.GetString("Rate journey", "Status.Rate");
                ToolbarSubtitle = isOrderClosed ? App.Current.TranslateEngine.GetString("Order have been closed", "Status.Rate") : null;
                isRatingChanged = false;
                IsButtonConfirmVisible = true;
            }
        }



        /// <summary>
        /// Overload for poll replies; the timer flag is discarded here, so the running timer is
        /// stopped only by cancelTimer.
        /// </summary>
        private void processResult(OrderApi.OrderStatusResult result)
        {
            bool doStartTimer = true;
            processResult(result, ref doStartTimer);
        }
        /// <summary>
        /// Does nothing for a null or not-OK result. For live orders, a closed status opens the
        /// rating modal, and a missing serve time or non-running status closes the view with
        /// (false, null). Either case returns before the stored result, titles or buttons are
        /// touched.
        /// </summary>
        private void processResult(OrderApi.OrderStatusResult result, ref bool doStartTimer)
        {
            if (result == null)
                return;

            if (result.IsOk)
            {
                if (!_isHistory && result.IsClosed)
                {
                    statusGuid = Guid.Empty;


                    doStartTimer = false;

                    isOrderClosed = true;
                    showRating();
                    return;
                }


                DateTime? serveDateTime = result.ServeDateTime;
                if (!_isHistory)
                {
                    if ((serveDateTime == null) || !result.IsRun)
                    {
                        statusGuid = Guid.Empty;


                        doStartTimer = false;

                        _result.OnNext((false, default(bool?)));
                        SendClose();
                        return;
                    }
                }


                // Assigned to the field, so no change notification is raised and the history
                // status bindings are not re-run by polls.
                _statusResult = result;


                // Minutes until serve time, or 0 if there is none. Example: a serve time 7.2
                // minutes ahead falls into the "Car will arrive" branch with subtitle "in 8 min",
                // from Math.Ceiling; 0 or less counts as started.
                double minutes = serveDateTime?.Subtract(DateTime.Now).TotalMinutes ?? 0;
                bool tookPassengers = false;
                bool isArrived = false;

                // Any of the take-out, with-passengers or arrived times counts as the car having
                // reached the passenger.
                if (result.TakeOutPassengersDateTime != null || result.WithPassengersDateTime != null || result.ArrivedDateTime != null)
                    tookPassengers = true;

                if (_isHistory && result.IsClosed)
                {
                    title = App.Current.TranslateEngine.GetString("Order history");
                    subtitle = null;
                    IsLayoutServeAlwaysVisible = false;
                }
                else if ((result.WithPassengersDateTime != null) || (minutes <= 0))
                {
                    title = App.Current.TranslateEngine.GetString("Journey has started", "Status");
                    subtitle = null;
                    IsLayoutServeAlwaysVisible = !_isHistory && (result.WithPassengersDateTime == null);
                }
                else if (tookPassengers)
                {
                    title = App.Current.TranslateEngine.GetString("Car has arrived", "Status");
                    // "Driver is waiting" appears only when take-out is set but arrived is not.
                    subtitle = (result.TakeOutPassengersDateTime != null) && (result.ArrivedDateTime == null) ? App.Current.TranslateEngine.GetString("Driver is waiting", "Status") : null;
                    IsLayoutServeAlwaysVisible = !_isHistory;
                }
                else
                {
                    title = App.Current.TranslateEngine.GetString("Car will arrive", "Status");
                    subtitle = string.Format(App.Current.TranslateEngine.GetString("in {0} min", "Status"), (int)Math.Ceiling(minutes));
                    isArrived = true;
                    IsLayoutServeAlwaysVisible = !_isHistory;
                }

                IsButtonCallDriverVisible = !_isHistory && !string.IsNullOrEmpty(getDriverPhoneNumber(result));
                IsButtonRepeatVisible = _isHistory;
                // Cancel is offered only in the "Car will arrive" branch, where isArrived is set,
                // and Finish in every other live branch, so at most one of the two is visible.
                IsButtonCancelVisible = (!_isHistory) && isArrived;
                IsButtonFinishVisible = (!_isHistory) && !isArrived;

                // While the rating modal is open its title stays in place; the new status title is
                // kept in the fields for later restore.
                if (!isLayoutModalVisible)
                {
                    ToolbarTitle = title;
                    ToolbarSubtitle = subtitle;
                }


                CostText = result.Cost.HasValue ? Utilities.DoubleToString(result.Cost.Value, App.Current.Configuration.Cost_DecimalPlaces) : "—";
                CarDataText = result.CarData;
                // History shows the date and time, live orders show only the time; a null serve
                // time gives a null text, which hides the serve row.
                ServeDatetimeText = serveDateTime?.ToString((_isHistory ? "dd.MM.yyyy " : "") + "HH:mm");


                if (!_isHistory)
                    updateDriverMarker(result.DriverLatestLocation);
            }
        }


        /// <summary>
        /// Safe to call repeatedly; it disposes the poll subscription if there is one and forgets
        /// it.
        /// </summary>
        private void cancelTimer()
        {
            timerSubscriber?.Dispose();
            timerSubscriber = null;
        }


        /// <summary>
        /// Tag of the most recent status request; replies are applied only while their tag still
        /// matches, and setting it to Guid.Empty drops any outstanding reply.
        /// </summary>
        private Guid statusGuid = Guid.Empty;

        /// <summary>
        /// async void, so failures are turned into an error result rather than thrown. Each tick
        /// tags its request with a fresh guid, and a slower reply from an earlier tick is discarded
        /// once a newer request has replaced the tag. Because the tag is checked and cleared on the
        /// UI thread, each tick's reply is processed at most once.
        /// </summary>
        private async void onTimerElapsed()
        {
            Guid guid = Guid.NewGuid();
            OrderApi.OrderStatusResult result = null;

            try
            {
                var cts = new System.Threading.CancellationTokenSource();
                var cancellationToken = cts.Token;

                statusGuid = guid;
                result = await App.Current.Configuration.OrderApi.Status(App.Current.Order, null, cancellationToken);
            }
            catch (Exception e)
            {
                // An exception becomes an error result, which processResult ignores because it is
                // not OK, so polling simply continues.
                result = AsyncResult.CreateError<OrderApi.OrderStatusResult>(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), e.Message));
            }


            Views.Utilities.RunOnUiThread(() =>
            {
                if (!guid.Equals(statusGuid))
                    return;
                statusGuid = Guid.Empty;


                processResult(result);
            });
        }


        /// <summary>
        /// Once any user-driven change has been seen, the flag stays true until showRating resets
        /// it; programmatic changes only update the value.
        /// </summary>
        private void onRatingChanged(bool isUser, float rating)
        {
            isRatingChanged |= isUser;
            _rating = rating;
        }


		/// <summary>
		/// SendRating is started but its result is not awaited, and exceptions thrown while
		/// starting it are swallowed. After that the view always stops polling, detaches the order
		/// Id, reports (true, null) and closes.
		/// </summary>
		private void onButtonConfirmClicked()
        {
			try
			{
                var cts = new System.Threading.CancellationTokenSource();
				var cancellationToken = cts.Token;

                App.Current.Configuration.OrderApi.SendRating(App.Current.Order, _rating, _ratingCommentText, isRatingChanged, cancellationToken);
				statusGuid = Guid.Empty;
			}
            catch (Exception)
            {
            }


            cancelTimer();

            App.Current.Order.Id = null;
            _result.OnNext((true, default(bool?)));
            SendClose();
        }


        /// <summary>
        /// Returns null for a null result, a null number list or an empty list.
        /// </summary>
        private string getDriverPhoneNumber(OrderApi.OrderStatusResult statusResult)
		{
			if (statusResult == null)
				return null;

			var driverPhoneNumbers = statusResult.DriverPhoneNumbers;
			if (driverPhoneNumbers == null)
				return null;

			return driverPhoneNumbers.FirstOrDefault()?.Trim();
		}


		/// <summary>
		/// Compared against TimeSpan ticks of 100 ns, so this is 180 seconds; older driver
		/// positions are treated as missing.
		/// </summary>
		private const long DRIVER_LATEST_LOCATION_MAX_AGE = 1800000000L;
		/// <summary>
		/// Keeps at most one driver pin, removing the rest, and removes that pin too when the
		/// location is absent, invalid, undated or stale. A missing bearing is filled in from a
		/// pivot, either the pin's previous position or the first order point, toward the new
		/// position. A location equal to the current pin's causes no update. Returns false only
		/// when no valid location could be shown.
		/// </summary>
		private bool updateDriverMarker(DriverLocation location)
        {
			var driverPinCollection = _mapPinCollection.Select((item, index) => (item, index)).Where(x => x.item is DriverPinViewModel).ToList();
			var driverPinItem = driverPinCollection.FirstOrDefault();
			driverPinCollection.Where((x, index) => index > 0).ToList().ForEach(x => _mapPinCollection.RemoveAt(x.index));

			// When no driver pin exists, FirstOrDefault yields a default tuple whose item is null,
			// which the null checks below rely on.
			PinViewModel driverPin = driverPinItem.item;

			if ((location == null) || !location.IsValid || ((location.Datetime == null) || ((DateTime.Now - location.Datetime.Value).Ticks > DRIVER_LATEST_LOCATION_MAX_AGE)))
            {
                if (driverPin != null)
                    _mapPinCollection.RemoveAt(driverPinItem.index);

				return false;
            }


            if (location.Bearing == null)
            {
                ILocationPosition pivotPosition = null;

                if (driverPin != null && driverPin.Location != null && driverPin.Location.IsValid)
                    pivotPosition = driverPin.Location;
                else
                {
                    ILocationPosition pointPosition = App.Current.Order.PointList?.FirstOrDefault()?.Location;
                    if (pointPosition != null && pointPosition.IsValid)
                        pivotPosition = pointPosition;
                }

                if ((pivotPosition != null) && pivotPosition.IsValid)
				{
					Location pivotLocation = new Location(pivotPosition);
					Location driverLocation = new Location() { Latitude = location.Latitude, Longitude = location.Longitude };
					location.Bearing = pivotLocation.BearingTo(driverLocation);
				}
            }


            if (driverPin != null && location.Equals(driverPin.Location))
                return true;


            LatLngBounds bounds;
            // The first valid driver location refits the map once; calculateMapRegion then sets
            // isDriverBoundsProcessed, which blocks later refits.
            if (!isDriverBoundsProcessed && calculateMapRegion(location, out bounds))
                MapRegion = bounds;


            // The pin is replaced at its index rather than mutated, so the collection raises a
            // change the map can react to.
            var driverPinViewModel = new DriverPinViewModel(location);
			if (driverPinItem.item != null)
				_mapPinCollection[driverPinItem.index] = driverPinViewModel;
            else
                _mapPinCollection.Add(driverPinViewModel);
            return true;
        }


        /// <summary>
        /// Acts only for a live order with the modal open, reusing the back-button path so
        /// dismissal restores the same titles.
        /// </summary>
        private void onLayoutModalButtonCancelClicked()
        {
            if (!_isHistory && isLayoutModalVisible)
            {
                ProcessBackButtonPress();
            }
        }

        /// <summary>
        /// Stops polling when the window closes, so no further status requests or UI updates
        /// follow.
        /// </summary>
        public override void OnWindowClosed()
        {
            base.OnWindowClosed();
            cancelTimer();
        }


        public const int STATUS_REQUEST_INTERVAL = 5000; // ms

        /// <summary>
        /// Copies the order by a JSON round-trip, so edits to the new order leave the displayed one
        /// unchanged. Clearing Id, creation time and Datetime makes it a fresh order, which then
        /// replaces App.Current.Order before the main view opens.
        /// </summary>
        void onButtonRepeatClicked()
        {
            var order = JsonConvert.DeserializeObject<Models.Order.Order>(Json.Utilities.SerializeObject(_order));
            order.Id = null;
            order.CreatedDatetime = null;
            order.Datetime = null;
            App.Current.Order = order;
            ShowView<Views.MainView, MainViewViewModel>(new MainViewViewModel(), true);
        }
}
}
