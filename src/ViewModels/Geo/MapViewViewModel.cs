/*
 * Backs a map screen where the user picks or confirms the location and address of one point of the
 * current order. Each map move ends in a delayed reverse-geocode lookup of the map centre, and its
 * result fills the point and the texts shown above the map. On activation it asks for device
 * location updates and looks up missing locations of the order's points. It then redraws markers
 * for the other points and driving-route lines between consecutive ones, fetched from the Google
 * Maps Directions API and cached in a static map. Device fixes re-centre the map only until the
 * user drags it, which also stops location updates. Closing emits an (IsOk, PointViewResult) pair
 * through Result, and GUID tokens drop geocode replies and route redraws that newer requests have
 * replaced.
 */
namespace CalveVia.Client.ViewModels.Geo
{
    using CalveVia.Client.Common;
    using CalveVia.Client.Controls.Maps;
    using CalveVia.Client.Models.Order;
    using CalveVia.Client.ViewModels.Map;
    using CalveVia.Client.ViewModels.Map.Order;
    using CalveVia.Client.ViewModels.Order;
    using CalveVia.Client.Views.Order;
    using ReactiveUI;
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using ua.com.calvevia.online;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Представляет ViewModel представления карты.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MapViewViewModel : BaseDraweredViewViewModel, IViewForResultViewModel<Views.Order.PointViewResult>, IPointViewViewModel, ISupportsActivation
    {
#region " Constants "

        /// <summary>
        /// Представляет минимальный интервал запросов геокода в миллисекундах.
        /// </summary>
        public const int GEOCODE_MINIMAL_INTERVAL = 500;

        /// <summary>
        /// Цвета линий маршрута.
        /// </summary>
        private static int[] colorList =
        {
            0xE41A1C, // #e41a1c
            0x4DAF4A, // #4daf4a
            0x377EB8, // #377eb8
            0x984EA3, // #984ea3
            0xFF7F00, // #ff7f00
            0xFFFF33, // #ffff33
            0xA65628, // #a65628
            0xF781BF, // #f781bf
            0x999999  // #999999
        };
#endregion " Constants "

        /// <summary>
        /// Представляет высоту тулбара (для установки прямо из кода).
        /// </summary>
        /// <value>Высота тулбара в пикселах.</value>
        private int? toolbarHeight;
        /// <summary>
        /// Представляет или устанавливает высоту тулбара (для установки прямо из кода).
        /// </summary>
        /// <value>Высота тулбара в пикселах.</value>
        public int? ToolbarHeight
        {
            // Nullable, so null can mean that no height has been set from code.
            get { return this.toolbarHeight; }
            set { this.RaiseAndSetIfChanged(ref this.toolbarHeight, value); }
        }

        /// <summary>
        /// Представляет коллекцию точек маршрута.
        /// </summary>
        private ObservableCollection<PinViewModel> _mapPinCollection = new ObservableCollection<PinViewModel>();
        /// <summary>
        /// Представляет коллекцию линий маршрута.
        /// </summary>
        private ObservableCollection<LineViewModel> _mapLineCollection = new ObservableCollection<LineViewModel>();

        /// <summary>
        /// Представляет собственный объект ViewModelActivator.
        /// </summary>
        public ViewModelActivator Activator { get; protected set; }

        /// <summary>
        /// The WhenAnyValue subscription, onMapMoveEnd and onGeolocationAddress write this backing
        /// field directly, so those writes raise no change notification and do not move the map.
        /// Only assignments through MapCenter notify the view.
        /// </summary>
        private ILocationPosition _mapCenter;
        /// <summary>
        /// Получает или устанавливает центр карты.
        /// </summary>
        public ILocationPosition MapCenter
        {
            get { return this._mapCenter; }
            set { this.RaiseAndSetIfChanged(ref this._mapCenter, value); }
        }

        /// <summary>
        /// Получает коллекцию маркеров карты.
        /// </summary>
        public ObservableCollection<PinViewModel> MapPinCollection { get { return this._mapPinCollection; } }

        /// <summary>
        /// Получает коллекцию линий карты.
        /// </summary>
        public ObservableCollection<LineViewModel> MapLineCollection { get { return this._mapLineCollection; } }

        /// <summary>
        /// Main address line for the point, filled from Point.GetPrimaryText when the point is
        /// valid or a geocode reply arrives.
        /// </summary>
        private string _primaryText;
        public string PrimaryText
        {
            get { return this._primaryText; }
            set { this.RaiseAndSetIfChanged(ref this._primaryText, value); }
        }

        /// <summary>
        /// Second address line, filled from Point.GetSecondaryText at the same moments as
        /// PrimaryText.
        /// </summary>
        private string _secondaryText;
        public string SecondaryText
        {
            get { return this._secondaryText; }
            set { this.RaiseAndSetIfChanged(ref this._secondaryText, value); }
        }

        /// <summary>
        /// Section text for the first order point, copied into Point.Section by closeView when
        /// index 0 is confirmed.
        /// </summary>
        private string _sectionText;
        public string SectionText
        {
            get { return this._sectionText; }
            set { this.RaiseAndSetIfChanged(ref this._sectionText, value); }
        }

        /// <summary>
        /// Reads as false whatever is assigned, and the setter stores nothing.
        /// </summary>
        public bool IsLayoutSectionVisible
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// Shown while a reverse-geocode request from timerElapsed is running and hidden in
        /// onGeolocationAddress.
        /// </summary>
        private bool _isLayoutProgressBarVisible;
        public bool IsLayoutProgressBarVisible
        {
            get { return this._isLayoutProgressBarVisible; }
            set { this.RaiseAndSetIfChanged(ref this._isLayoutProgressBarVisible, value); }
        }

        /// <summary>
        /// Derived in the constructor from PointIndex, so it changes whenever the point's index
        /// changes.
        /// </summary>
        private readonly ObservableAsPropertyHelper<Android.Graphics.Bitmap> _markerImage;
        /// <summary>
        /// Получает изображение маркера текущей точки.
        /// </summary>
        public Android.Graphics.Bitmap MarkerImage { get { return this._markerImage.Value; } }

        /// <summary>
        /// Controls whether the user can confirm. It is hidden while geocoding and shown again by
        /// onGeolocationAddress only when a usable point and location exist.
        /// </summary>
        private bool _isButtonConfirmVisible;
        public bool IsButtonConfirmVisible
        {
            get { return this._isButtonConfirmVisible; }
            set { this.RaiseAndSetIfChanged(ref this._isButtonConfirmVisible, value); }
        }

        /// <summary>
        /// Invoked by the view when the map starts moving. The reason decides whether the move
        /// counts as the user's.
        /// </summary>
        public ReactiveCommand<MoveReason, Unit> MapMoveBeginCommand { get; }

        /// <summary>
        /// Invoked by the view when a map move ends, with the new centre and optionally the reason.
        /// The end of every move can start a delayed geocode lookup.
        /// </summary>
        public ReactiveCommand<(ILocationPosition LatLng, MoveReason? Reason), Unit> MapMoveEndCommand { get; }

        /// <summary>
        /// Delivers the device's last known location, once, at start. Its output is observed on the
        /// main-thread scheduler.
        /// </summary>
        public ReactiveCommand<ILocationPosition, Unit> LastLocationCommand { get; }

        /// <summary>
        /// Delivers location fixes tagged as GPS or network. Each source is acted on only for its
        /// first fix.
        /// </summary>
        public ReactiveCommand<(ILocationPosition Location, bool IsGPS), Unit> LocationChangedCommand { get; }

        /// <summary>
        /// BehaviorSubject starting at false, so a subscriber gets the latest request at once.
        /// onStarted pushes true only when the map is unmoved and the point has no valid location.
        /// </summary>
        private ISubject<bool> _startLocationUpdates = new BehaviorSubject<bool>(false);
        /// <summary>
        /// Сообщает о необходимости запуска обновлений местоположения.
        /// </summary>
        public IObservable<bool> StartLocationUpdates { get { return _startLocationUpdates.AsObservable(); } }

        /// <summary>
        /// Pushes null on deactivation, on the user's first move and on window close. After the
        /// first network fix it pushes false, and after the first GPS fix it pushes null.
        /// </summary>
        private ISubject<bool?> _stopLocationUpdates = new BehaviorSubject<bool?>(false);
        /// <summary>
        /// Сообщает о необходимости остановки обновлений местоположения.
        /// </summary>
        public IObservable<bool?> StopLocationUpdates { get { return _stopLocationUpdates.AsObservable(); } }

        /// <summary>
        /// Closes the view as a non-confirm result through closeView(false, null).
        /// </summary>
        public ReactiveCommand<Unit, Unit> LayoutTopClickedCommand { get; }

        /// <summary>
        /// Confirms the current point together with the last geocoded map location.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ButtonConfirmClickedCommand { get; }

        /// <summary>
        /// The point being edited; serialized with PointIndex, IsEmpty and IsNewOrder because of
        /// MemberSerialization.OptIn.
        /// </summary>
        private Point _point;
        [JsonProperty]
        public Point Point
        {
            get { return this._point; }
            set { this.RaiseAndSetIfChanged(ref this._point, value); }
        }

        /// <summary>
        /// Position of the point in the order, used for marker colours, for the section logic at
        /// index 0 and to skip the point's own marker.
        /// </summary>
        private int _pointIndex;
        [JsonProperty]
        public int PointIndex
        {
            get { return this._pointIndex; }
            set { this.RaiseAndSetIfChanged(ref this._pointIndex, value); }
        }

        /// <summary>
        /// When true, a Back press on an existing order reports a result flagged IsFallthrough
        /// instead of a null value.
        /// </summary>
        [JsonProperty]
        public bool IsEmpty { get; set; }

        /// <summary>
        /// For a new order the point is never treated as valid, and the toolbar drawer is shown.
        /// </summary>
        private bool _isNewOrder;
        [JsonProperty]
        public bool IsNewOrder
        {
            get { return this._isNewOrder; }
            set { this.RaiseAndSetIfChanged(ref this._isNewOrder, value); }
        }

        /// <summary>
        /// True only when the order is not new and the point reports IsValid. Later steps clear it
        /// when the point's location cannot be found.
        /// </summary>
        private bool isPointValid;

        /// <summary>
        /// Wires reactive pipelines and commands. The map work itself waits for activation because
        /// onStarted runs from WhenActivated.
        /// </summary>
        public MapViewViewModel()
            : base()
        {
            Activator = new ViewModelActivator();
            // onStarted runs on every activation, and the disposable asks for location updates to
            // stop on each deactivation.
            this.WhenActivated(d =>
            {
                this.onStarted();
                d(Disposable.Create(() =>
                {
                    _stopLocationUpdates.OnNext(null);
                }));
            });

            // Translated toolbar subtitle taken from the translation engine.
            this.ToolbarSubtitle = App.Current.TranslateEngine.GetString("Enter address", "Point");
            this.IsToolbarBackButtonVisible = true;

            // The drawer toggle follows IsNewOrder, so editing a point of an existing order shows
            // only the back button.
            this
                .WhenAnyValue(x => x.IsNewOrder)
                .BindTo(this, x => x.IsToolbarDrawerVisible);

            // Builds the marker bitmap for the current index. A missing background colour from
            // GetPointColors yields no image, and a missing App or utilities instance also gives
            // null.
            this
                .WhenAnyValue(x => x.PointIndex)
                .Select(x =>
                {
                    Color backgroundColor = null, foregroundColor = null;
                    PointViewViewModel.GetPointColors(x, true, ref backgroundColor, ref foregroundColor);
                    if (backgroundColor == null)
                    {
                        return null;
                    }
                    return App.Current?.AppUtilities?.GetOrderPointMarkerImage(x, backgroundColor, foregroundColor);
                })
                .ToProperty(this, x => x.MarkerImage, out this._markerImage, initialValue: null);

            // Sets up toolbar-related observables on this view model.
            CalveVia.Client.ViewModels.Order.PointViewViewModel.CreateToolbarPropertyObservables(this);

            // Recomputes validity and the displayed texts whenever the order flag, the point or
            // its index changes.
            this
                .WhenAnyValue(x => x.IsNewOrder, x => x.Point, x => x.PointIndex, (isNewOrder, point, pointIndex) => new { IsNewOrder = isNewOrder, Point = point, PointIndex = pointIndex })
                .Subscribe(x =>
                {
                    // Example: IsNewOrder=false with a Point whose IsValid is true gives valid,
                    // while any new order gives false.
                    this.isPointValid = !x.IsNewOrder && x.Point != null && x.Point.IsValid;
                    if (x.PointIndex == 0)
                    {
                        this.IsLayoutSectionVisible = true;
                        this.SectionText = isPointValid ? x.Point.Section : "";
                    }
                    else
                    {
                        this.IsLayoutSectionVisible = false;
                    }

                    // Texts are left untouched for an invalid point, so earlier geocoded texts
                    // stay on screen.
                    if (isPointValid)
                    {
                        this.PrimaryText = x.Point.GetPrimaryText();
                        this.SecondaryText = x.Point.GetSecondaryText();
                    }

                    // The centre falls back to the configured default location when the point has
                    // no valid location, so _mapCenter is non-null after this block.
                    _mapCenter = null;
                    if (isPointValid && (x.Point.Location != null) && x.Point.Location.IsValid)
                    {
                        _mapCenter = x.Point.Location;
                    }
                    if (_mapCenter == null)
                    {
                        _mapCenter = new Common.Location(App.Current.Configuration.Map_DefaultLocation.Latitude, App.Current.Configuration.Map_DefaultLocation.Longitude);
                    }
                });

            // The map commands run their handlers synchronously on the invoking thread.
            this.MapMoveBeginCommand = ReactiveUI.ReactiveCommand.Create<MoveReason>(reason => this.onMapMoveBegin(reason));
            this.MapMoveEndCommand = ReactiveUI.ReactiveCommand.Create<(ILocationPosition LatLng, MoveReason? Reason)>(x => this.onMapMoveEnd(x.LatLng, x.Reason));

            // Location commands publish their output on the main-thread scheduler because their
            // handlers change MapCenter, which the view binds to.
            this.LastLocationCommand = ReactiveUI.ReactiveCommand.Create<ILocationPosition>(location => this.onLastLocation(location), outputScheduler: RxApp.MainThreadScheduler);
            this.LocationChangedCommand = ReactiveUI.ReactiveCommand.Create<(ILocationPosition Location, bool IsGPS)>(x => this.onLocationChanged(x.Location, x.IsGPS), outputScheduler: RxApp.MainThreadScheduler);

            // The top layout tap goes through the same closing path as a non-confirm close.
            this.LayoutTopClickedCommand = ReactiveUI.ReactiveCommand.Create(() => this.onLayoutTopClicked());

            this.ButtonConfirmClickedCommand = ReactiveUI.ReactiveCommand.Create(() => this.onButtonConfirmClicked());
        }

        /// <summary>
        /// Adjusts the shared drawer's buttons whenever a drawer view model is attached. Only the
        /// new-order button is hidden here.
        /// </summary>
        protected override void onDrawerViewModelChanged()
        {
            base.onDrawerViewModelChanged();

            var drawerViewModel = this.DrawerViewModel;
            if (drawerViewModel == null)
            {
                return;
            }
            drawerViewModel.IsButtonNewOrderVisible = false;
            drawerViewModel.IsButtonCurrentOrdersVisible = true;
            drawerViewModel.IsButtonOrderHistoryVisible = true;
            drawerViewModel.IsButtonPaymentMethodVisible = true;
            drawerViewModel.IsButtonChangeAccountVisible = true;
        }

        /// <summary>
        /// Closes without fallthrough. An invalid point is then returned as null instead of
        /// blocking the close.
        /// </summary>
        private void onLayoutTopClicked()
        {
            this.closeView(false, null);
        }

        /// <summary>
        /// Guards the one-time start work, so reactivation only re-sends the location-updates
        /// request.
        /// </summary>
        private bool wasStarted = false;
        /// <summary>
        /// Runs on each activation. The first run starts location lookups for the order points,
        /// decides confirm visibility and draws the markers.
        /// </summary>
        private void onStarted()
        {
            // Example: unmoved map with an invalid point gives true; a user-moved map or a valid
            // point gives false.
            this._startLocationUpdates.OnNext(!this.hasMapMoved && !this.isPointValid);

            if (this.wasStarted)
            {
                return;
            }
            this.wasStarted = true;

            Task<AsyncResult> currentPointTask = null;
            IList<Task<AsyncResult>> taskList = null;
            // Collects pending location lookups. currentPointTask stays null when the point is
            // absent from the order list or already has a valid location.
            MapViewViewModel.UpdatePointPositions(this._point, ref currentPointTask, ref taskList);
            // With no pending lookup for this point, it stays valid only if it already carries a
            // valid location.
            if (isPointValid && currentPointTask == null)
            {
                isPointValid = ((this._point.Location != null) && this._point.Location.IsValid);
            }
            this.IsButtonConfirmVisible = isPointValid;

            // Both continuations report back on the UI thread.
            this.updatePointTaskList(currentPointTask, taskList);

            // Обновление маркеров для точек
            this.updatePointMarkers();
        }

        /// <summary>
        /// Awaits the current point's location lookup and turns any exception into an error result.
        /// A null task reports null at once, on the calling thread.
        /// </summary>
        private async void updatePointTaskList(Task<AsyncResult> task)
        {
            if (task == null)
            {
                this.onCurrentPointPositionUpdated(null);
            }
            else
            {
                AsyncResult result = null;
                try
                {
                    result = await task;
                }
                catch
                {
                    // Any exception becomes an error result, so onCurrentPointPositionUpdated
                    // treats it as a failed lookup.
                    result = AsyncResult.CreateError();
                }

                // The await may resume off the UI thread, so the handler that touches bound
                // properties is posted back.
                Views.Utilities.RunOnUiThread(() =>
                {
                    this.onCurrentPointPositionUpdated(result);
                });
            }
        }

        /// <summary>
        /// Waits for all other points' lookups so their markers can be redrawn. The individual
        /// results are not used.
        /// </summary>
        private async void updatePointTaskList(IList<Task<AsyncResult>> taskList)
        {
            if (taskList == null)
            {
                this.onPointsPositionUpdated(null);
            }
            else
            {
                AsyncResult[] resultList = null;
                try
                {
                    resultList = await Task.WhenAll(taskList);
                }
                catch
                {
                    // A failing task faults WhenAll; markers are still redrawn with whatever
                    // locations the points now hold.
                    resultList = null;
                }

                Views.Utilities.RunOnUiThread(() =>
                {
                    this.onPointsPositionUpdated(resultList);
                });
            }
        }

        /// <summary>
        /// Starts both waits without awaiting them, since both overloads are async void.
        /// </summary>
        private void updatePointTaskList(Task<AsyncResult> task, IList<Task<AsyncResult>> taskList)
        {
            this.updatePointTaskList(task);
            this.updatePointTaskList(taskList);
        }

        /// <summary>
        /// Redraws markers after other points may have gained locations.
        /// </summary>
        private void onPointsPositionUpdated(IEnumerable<AsyncResult> resultList)
        {
            // Обновление маркеров для точек
            this.updatePointMarkers();
        }

        /// <summary>
        /// Handles the outcome of the current point's location lookup.
        /// </summary>
        private void onCurrentPointPositionUpdated(AsyncResult result)
        {
            // A null result means no lookup was needed. Together with a successful result, it
            // centres the map on the point unless the user has already moved the map.
            if ((result == null && isPointValid) || ((result != null) && result.IsOk))
            {
                if (isPointValid)
                {
                    if (!this.hasMapMoved)
                    {
                        // Marks the coming map move as programmatic before MapCenter is set.
                        this.hasMapMovedFromCode = true;
                        this.MapCenter = this._point.Location;
                    }
                }
            }
            else if (isPointValid)
            {
                // Failed lookup: the point becomes invalid, confirm is hidden, and an end-of-move
                // is simulated so the current map centre is geocoded instead.
                this.isPointValid = false;
                // Инициируем событие MapMoveEnd для текущей позиции
                this.IsButtonConfirmVisible = false;
                this.onMapMoveEnd(null, null);
            }
        }

        /// <summary>
        /// Redraws the other points' markers and route lines. The currentGuid accessors let stale
        /// route completions skip their redraw.
        /// </summary>
        private void updatePointMarkers()
        {
            // Passing _pointIndex makes UpdatePointObjects skip the current point by index rather
            // than by Equals.
            UpdatePointObjects(this._mapPinCollection, this._mapLineCollection, () => this.currentGuid, guid => this.currentGuid = guid, this._point, this._pointIndex);
        }

        /// <summary>
        /// Асинхронно обновляет местоположения заданной точки.
        /// </summary>
        /// <remarks>Результат операции сообщается асинхронно через возвращаемую задачу.</remarks>
        private static Task<AsyncResult> UpdatePointPosition(Point point)
        {
            // Returns null both for a null point and for one that already has a valid location, so
            // callers treat null as nothing to wait for.
            if (point == null)
            {
                return null;
            }
            if ((point.Location != null) && point.Location.IsValid)
            {
                return null;
            }
            return point.GetLocationAsync();
        }

        /// <summary>
        /// Асинхронно обновляет местоположения всех точек из коллекции App.Current.Order.PointList, за исключением указанной точки.
        /// </summary>
        /// <param name="currentPoint">Указанная точка. Если равно <c>null</c>, то обновляются все точки.</param>
        /// <param name="currentPointTask">Будет содержать экземпляр <seealso cref="System.Threading.Tasks.Task"/>,
        /// сообщающий об обновлении местоположения указанной точки.
        /// Если параметр currentPoint равен <c>null</c> или местоположение указанной точки уже известно, то значение не изменяется.</param>
        /// <param name="taskList">Будет дополнен экземплярами <seealso cref="System.Threading.Tasks.Task"/>,
        /// сообщающими об обновлении местоположений всех точек, за исключением указанной.</param>
        public static void UpdatePointPositions(Point currentPoint, ref Task<AsyncResult> currentPointTask, ref IList<Task<AsyncResult>> taskList)
        {
            // Nothing is collected when the order has no point list, and the ref arguments stay as
            // passed.
            if (App.Current.Order.PointList == null)
            {
                return;
            }

            // found makes sure only the first point equal to currentPoint is taken as the current
            // one.
            var found = false;
            var isPoint = false;
            Task<AsyncResult> task = null;
            foreach (var point in App.Current.Order.PointList)
            {
                isPoint = false;
                if ((currentPoint != null) && !found)
                {
                    if (point.Equals(currentPoint))
                    {
                        isPoint = true;
                        found = true;
                    }
                }
                // For the matching point the caller's instance is queried rather than the list's,
                // so the caller's object receives the location.
                task = MapViewViewModel.UpdatePointPosition(isPoint ? currentPoint : point);
                // The current point's task is assigned even when it is null.
                if (isPoint)
                {
                    currentPointTask = task;
                }
                else if (task != null)
                {
                    // Only non-null tasks are added, and taskList is passed by ref because callers
                    // start with null.
                    Utilities.AddListItem(ref taskList, task);
                }
            }
        }

        /// <summary>
        /// Confirms using the map location from the last geocode reply, which may be null if none
        /// has arrived.
        /// </summary>
        private void onButtonConfirmClicked()
        {
            this.closeView(true, this.mapLatestLocation);
        }

        /// <summary>
        /// Becomes true after the first Back press on an existing order. Later Back presses then go
        /// to the base class.
        /// </summary>
        private bool doAllowClose = false;
        /// <summary>
        /// Получает значение, указывающее, должен ли базовый класс обрабатывать события нажатия кнопки Назад.
        /// </summary>
        /// <value>Значение false, если необходимо, чтобы обработка событий нажаний кнопки Назад была реализована в текущем классе
        /// (переопределением метода ProcessBackButtonPress), а не в базовом классе.</value>
        public override bool UseBaseBackButtonProcessing { get { return doAllowClose; } }

        /// <summary>
        /// Представляет реализацию логики нажатия кнопки Назад (при переопределении в дочернем классе, базовый метод отменяется).
        /// </summary>
        /// <returns>Значение true, если необходимо отменить действие кнопки Назад; false - если не следует блокировать событие кнопки Назад
        /// (весь стэк представлений закроется).</returns>
        public override bool ProcessBackButtonPress()
        {
            // Back presses the base handles, such as closing the drawer, are consumed here.
            if (base.ProcessBackButtonPress())
            {
                return true;
            }
            // New orders emit no result here, so Back is not blocked and the stack closes.
            if (!this._isNewOrder)
            {
                PointViewResult result = null;
                // Example: IsEmpty=true gives (false, {IsFallthrough=true}); otherwise (false,
                // null) is emitted.
                if (this.IsEmpty)
                {
                    result = new PointViewResult() { IsFallthrough = true };
                }
                _result.OnNext((false, result));
                this.doAllowClose = true;
            }
            return false;
        }

        /// <summary>
        /// Set once the user moves the map. From then on device fixes no longer re-centre it and a
        /// valid point is re-geocoded on each move.
        /// </summary>
        private bool hasMapMoved = false;
        /// <summary>
        /// Значение, указывающее, была ли двигана карта.
        /// </summary>
        public bool HasMapMoved { get { return hasMapMoved; } }

        /// <summary>
        /// Starts true so the first map move is treated as programmatic. It is set again before
        /// each programmatic MapCenter change and cleared at the end of a move.
        /// </summary>
        private bool hasMapMovedFromCode = true;
        /// <summary>
        /// Значение, указывающее, была ли двигана карта программно.
        /// </summary>
        public bool HasMapMovedFromCode
        {
            get { return hasMapMovedFromCode; }
            set { hasMapMovedFromCode = value; }
        }

        /// <summary>
        /// A new move cancels any pending geocode timer, so only a move that stays still for the
        /// full interval is geocoded.
        /// </summary>
        private void onMapMoveBegin(MoveReason reason)
        {
            this.mapMovedSubscriber?.Dispose();
            this.mapMovedSubscriber = null;
            // The first user-caused move stops location updates, so later fixes cannot re-centre
            // the map away from the user's choice.
            if (MapViewViewModel.isMoveReasonUserRelated(reason))
            {
                if (!this.hasMapMoved)
                {
                    this.hasMapMoved = true;
                    _stopLocationUpdates.OnNext(null);
                }
            }
            // Reasons build up until the move ends.
            Utilities.AddListItem(ref this.mapMoveReasonList, reason);
        }

        /// <summary>
        /// Relies on the enum ordering: every reason whose integer value is at or below User counts
        /// as user-initiated.
        /// </summary>
        private static bool isMoveReasonUserRelated(MoveReason reason)
        {
            return (int)reason <= ((int)MoveReason.User);
        }

        /// <summary>
        /// Map centre of the last applied geocode reply. Confirming stores it in the point when the
        /// point has no location of its own.
        /// </summary>
        private ILocationPosition mapLatestLocation = null;
        /// <summary>
        /// Pending geocode timer, replaced or disposed on each move start, timer tick and window
        /// close.
        /// </summary>
        private System.IDisposable mapMovedSubscriber = null;
        /// <summary>
        /// Reasons gathered between move begin and move end, taken and reset when the move ends.
        /// </summary>
        private IList<MoveReason> mapMoveReasonList = null;
        /// <summary>
        /// Finishes a move: stores the new centre, updates the user-moved state and schedules a
        /// debounced reverse-geocode lookup of the centre.
        /// </summary>
        private void onMapMoveEnd(ILocationPosition location, MoveReason? reason)
        {
            // A null location, as sent after a failed point lookup, keeps the current centre.
            if (location != null)
            {
                this._mapCenter = location;
            }
            var reasonList = this.mapMoveReasonList;
            this.mapMoveReasonList = null;
            // The end reason can also mark the first user move, covering moves with no begin
            // notification.
            if (reason != null)
            {
                if (!this.hasMapMoved)
                {
                    if (isMoveReasonUserRelated(reason.Value))
                    {
                        this.hasMapMoved = true;
                        _stopLocationUpdates.OnNext(null);
                    }
                }
                Utilities.AddListItem(ref reasonList, reason.Value);
            }
            if (this.hasMapMovedFromCode)
            {
                this.hasMapMovedFromCode = false;
            }
            // A valid point is geocoded only after the user has moved the map, so its original
            // address is kept until then.
            if (this.isPointValid && !this.hasMapMoved)
            {
                return;
            }
            if (_mapCenter == null)
            {
                return;
            }
            // По истечении минимального интервала запрашиваем адрес для текущего местоположения карты
            this.mapMovedSubscriber = Observable
                .Timer(TimeSpan.FromMilliseconds(GEOCODE_MINIMAL_INTERVAL), RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    // Disposing inside the tick clears the reference, so onMapMoveBegin will not
                    // dispose a finished timer.
                    this.mapMovedSubscriber?.Dispose();
                    this.mapMovedSubscriber = null;
                    // A fresh token per tick lets timerElapsed drop the reply if a later tick has
                    // started another request.
                    Guid guid = Guid.NewGuid();
                    geolocationGuid = guid;
                    timerElapsed(guid);
                });
        }

        /// <summary>
        /// Builds and emits the result and closes the view. It returns false without closing only
        /// when confirming an invalid point.
        /// </summary>
        private bool closeView(bool isFallthrough, ILocationPosition location)
        {
            // Если точка пустая, то закрываем без изменений
            if ((this._point == null) || !this._point.IsValid)
            {
                // Confirming with no valid point does nothing; a non-confirm close instead reports
                // a null point.
                if (isFallthrough)
                {
                    return false;
                }
                this._point = null;
            }

            // По мере необходимости корректируем данные точки (подъезд) и местоположение (по умолчанию не устанавливается)
            if (this._point != null)
            {
                // The map location is used only if the point has no location of its own behind
                // LocationPrivate.
                if ((location != null) && (this._point.LocationPrivate == null))
                {
                    this._point.Location = location;
                }
                // Only the first point stores a section, and it gets null when the section layout
                // is reported hidden.
                if (this._pointIndex == 0)
                {
                    this._point.Section = IsLayoutSectionVisible ? SectionText : null;
                }
            }

            (bool IsOk, PointViewResult Value) result = (true, new CalveVia.Client.Views.Order.PointViewResult() { Point = this._point, PointIndex = this._pointIndex, IsFallthrough = isFallthrough });
            // Emits IsOk=true for every close from here; IsFallthrough tells confirm (true) from
            // other closes (false).
            this._result.OnNext(result);

            SendClose();

            return true;
        }

        /// <summary>
        /// Token of the newest geocode request; Guid.Empty means none is pending.
        /// </summary>
        private Guid geolocationGuid = Guid.Empty;
        /// <summary>
        /// Reverse-geocodes the map centre in the background and applies the first suggestion on
        /// the UI thread if no newer request has replaced it.
        /// </summary>
        private async void timerElapsed(Guid guid)
        {
            // Drops a tick whose token has already been replaced.
            if (!guid.Equals(this.geolocationGuid))
            {
                return;
            }
            // Выбор местоположения
            var location = this._mapCenter;
            // The centre is read once, so the reply is applied to the exact location that was
            // queried.
            if (location == null)
            {
                return;
            }

            CalveVia.Client.Geo.EngineSuggestionListAsyncResult response = null;
            Point point = null;
            try
            {
                // Устанавливаем видимость контролов и элементов ввода
                this.IsButtonConfirmVisible = false;
                // Confirm stays hidden until the reply is applied.
                this.IsLayoutProgressBarVisible = true;

                // Выполняем запрос геокода
                var locationTask = CalveVia.Client.Geo.Engine.Instance.GetSuggestionListFromPositionAsync(location);
                // A null task from the engine is treated like an empty reply: point stays null and
                // only the location is applied.
                if (locationTask != null)
                {
                    response = await locationTask;
                    if (response != null)
                    {
                        if (response.IsOk)
                        {
                            // Only the first suggestion is used; an empty list leaves the point
                            // null.
                            point = response.SuggestionList?.FirstOrDefault();
                        }
                        else
                        {
                            // Error replies are only logged, and the location is still applied
                            // with no place.
                            Utilities.Debug.WriteLine(this, null, $"Position={{{location.Latitude},{location.Longitude}}},CodeString=\"{response.CodeString}\",Message=\"{response.Message}\"", "timerElapsed");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions are folded into an error result with a translated message, and the
                // location is still applied with no place.
                response = AsyncResult.CreateError<CalveVia.Client.Geo.EngineSuggestionListAsyncResult>(null, string.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), exception.Message));
                point = null;
            }

            // The same token is checked again on the UI thread because another tick may have
            // started while the request was awaited.
            Views.Utilities.RunOnUiThread(() =>
            {
                if (!guid.Equals(this.geolocationGuid))
                {
                    return;
                }
                // Clearing the token marks no request as pending.
                this.geolocationGuid = Guid.Empty;
                this.onGeolocationAddress(location, point);
            });
        }

        /// <summary>
        /// Writes the geocoded place into the point, which is created if absent, and sets its
        /// location to the queried centre before refreshing texts and confirm visibility.
        /// </summary>
        private void onGeolocationAddress(ILocationPosition mapLocation, Point point)
        {
            this.IsLayoutProgressBarVisible = false;

            this.mapLatestLocation = mapLocation;

            if (_point == null)
            {
                // A closed view can thus return a point built purely from the map.
                this._point = new Point();
            }
            // A null suggestion clears Place and BuildingPlace, leaving only the coordinates.
            this._point.Place = point?.Place;
            this._point.BuildingPlace = point?.BuildingPlace;

            // Форматируем название улицы с номером дома и названием населённого пункта
            this._point.Location = new Common.Location(mapLocation.Latitude, mapLocation.Longitude); // Устанавливаем местоположение
            // For the first point the section text is reset because the address may have changed.
            if (_pointIndex == 0)
            {
                this.IsLayoutSectionVisible = this._point.IsBuilding;
                this.SectionText = null;
            }
            this.PrimaryText = this._point.GetPrimaryText();
            this.SecondaryText = this._point.GetSecondaryText();
            
            // Example: an originally valid point keeps confirm visible, while a new point needs
            // IsValid plus a valid location and a stored map location.
            this.IsButtonConfirmVisible = this.isPointValid || (this._point.IsValid && this._point.Location != null && this._point.Location.IsValid && this.mapLatestLocation != null);
        }

        /// <summary>
        /// Flags that make each location source act once: the last-known location and the first
        /// network and GPS fixes.
        /// </summary>
        private bool isLastLocationProcessed = false;
        private bool isNetworkLocationProcessed = false;
        private bool isGPSLocationProcessed = false;
        /// <summary>
        /// Выполняет необходимые действия при определении наилучшего местоположения устройства.
        /// </summary>
        /// <param name="location">Местоположение устройства.</param>
        /// <remarks>Вызов данного метода можно выполнить только однократно при первоначальном запуске.</remarks>
        private void onLastLocation(ILocationPosition location)
        {
            // Only the first call acts; later calls return at once.
            if (isLastLocationProcessed)
            {
                return;
            }
            this.isLastLocationProcessed = true;
            if (!this.isPointValid)
            {
                if (location != null)
                {
                    // The last-known location is used only if no live GPS or network fix has
                    // arrived yet, since those are taken as more current.
                    if (!this.isGPSLocationProcessed && !this.isNetworkLocationProcessed)
                    {
                        if (!this.hasMapMoved)
                        {
                            this.hasMapMovedFromCode = true;
                            this.MapCenter = location;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Выполняет необходимые действия при изменении местоположения устройства.
        /// </summary>
        /// <param name="location">Местоположение устройства.</param>
        /// <remarks>Вызов данного метода возможен более одного раза.</remarks>
        private void onLocationChanged(ILocationPosition location, bool isGPS)
        {
            // Each source is handled only for its first fix; later fixes of the same kind are
            // ignored.
            if (isGPS ? this.isGPSLocationProcessed : this.isNetworkLocationProcessed)
            {
                return;
            }

            if (isGPS)
            {
                this.isGPSLocationProcessed = true;
            }
            else
            {
                this.isNetworkLocationProcessed = true;
            }

            if (location != null)
            {
                if (!this.hasMapMoved)
                {
                    if (!this.isPointValid)
                    {
                        // A network fix centres only before any GPS fix, and a GPS fix always
                        // takes precedence.
                        if (isGPS || !this.isGPSLocationProcessed)
                        {
                            this.hasMapMovedFromCode = true;
                            this.MapCenter = location;
                        }
                    }
                }
            }

            // Example: a network fix pushes false and a GPS fix pushes null.
            _stopLocationUpdates.OnNext(!isGPS ? (bool?)isGPS : null);
        }

        /// <summary>
        /// Обновляет коллекции маркеров.
        /// </summary>
        public static void UpdatePointObjects(ICollection<PinViewModel> pointCollection, ICollection<LineViewModel> lineCollection, Func<Guid> getCurrentGuidFunction, Action<Guid> setCurrentGuidFunction, Point currentPoint, int? currentPointIndex = null)
        {
            // A null marker collection means nothing is redrawn and no route requests are made.
            if (pointCollection == null)
            {
                return;
            }

            // Очищаем коллекцию от старых маркеров
            pointCollection.Where(item => item is PointPinViewModel).ToList().ForEach(item => pointCollection.Remove(item));
            // Only PointPinViewModel items were removed above, so other pins stay, while every
            // line is removed.
            if (lineCollection != null)
            {
                lineCollection.ToList().ForEach(item => lineCollection.Remove(item));
            }

            // index counts every point in PointList, including skipped ones, so it matches
            // PointIndex positions.
            var index = -1;
            var orderPointCount = App.Current.Order.PointCount;
            Color labelForegroundColor = null, labelBackgroundColor = null;
            Point lastPoint = null;

            // Устанавливаем GUID, связанный с данными о текущих точках
            var guid = System.Guid.NewGuid();
            // Without both GUID accessors no route lines are requested and no stale-completion
            // check is possible.
            var hasGuidFunctions = getCurrentGuidFunction != null && setCurrentGuidFunction != null;
            if (hasGuidFunctions)
            {
                // The new token makes earlier pending redraws skip themselves when their route
                // tasks finish.
                setCurrentGuidFunction(guid);
            }

            // Создаём список задач, по завершении которых будут известны данные, необходимые для установки линий маршрута
            IList<Task<IEnumerable<GoogleApi.Entities.Common.Location>>> taskList = null;

            foreach (var point in App.Current.Order.PointList)
            {
                // A point is skipped when it is the current one: by index if currentPointIndex is
                // given, otherwise by Equals.
                index++;

                // Создаём маркер, если данная точка не является текущей
                if ((currentPoint == null) || (currentPointIndex == null ? !point.Equals(currentPoint) : (index != currentPointIndex.Value)))
                {
                    if (point.Location != null && point.Location.IsValid)
                    {
                        labelForegroundColor = null;
                        labelBackgroundColor = null;
                        // Label colours come from the point's index, and index + 1 is passed as
                        // the extra value.
                        PointViewViewModel.GetPointColors(index, false, ref labelBackgroundColor, ref labelForegroundColor, index + 1);
                        pointCollection.Add(new PointPinViewModel() { Location = point.Location, Index = index, FontColor = labelForegroundColor, BackgroundColor = labelBackgroundColor, Label = point?.GetPrimaryText(point.BuildingPlace != null) });
                    }
                }

                // Создаём линии маршрута
                if ((lineCollection != null) && hasGuidFunctions && (lastPoint != null) && (lastPoint.Location != null) && lastPoint.Location.IsValid && (point.Location != null) && point.Location.IsValid)
                {
                    // Lines join each point to the previous one when both have valid locations,
                    // whether or not either is the current point.
                    var task = MapViewViewModel.getOrderPointRoute(lastPoint, point);
                    // Only finished route tasks are drawn now; pending ones trigger a full redraw
                    // when all complete.
                    if (task.IsCompleted)
                    {
                        var polyline = task.Result;
                        if (polyline != null)
                        {
                            if (polyline.Any())
                            {
                                // The colour keeps the low 24 bits of palette entry index-1 and
                                // sets the top byte to 0xC0. Example: for the second point,
                                // 0xE41A1C becomes 0xC0E41A1C.
                                lineCollection.Add(new LineViewModel()
                                {
                                    Coordinates = polyline.Select(l => new Common.Location(l.Latitude, l.Longitude)),
                                    Color = (Color)((int)(MapViewViewModel.colorList[index - 1] & 0x00ffffff | 0xc0000000))
                                });
                            }
                        }
                        else if (locationTaskMap != null)
                        {
                            // A failed route, returned as null, is evicted from the cache so the
                            // next redraw requests it again.
                            locationTaskMap.Remove(MapViewViewModel.getOrderRouteString(lastPoint, point));
                        }
                    }
                    else
                    {
                        // The list is passed by ref because it starts as null.
                        Utilities.AddListItem(ref taskList, task);
                    }
                }

                lastPoint = point;
            }
            // After pending routes finish, the whole update reruns and finds them completed in the
            // cache.
            if (taskList != null)
            {
                Task.WhenAll(taskList).ContinueWith(_ =>
                {
                    Views.Utilities.RunOnUiThread(() =>
                    {
                        // Пропускаем обновление, если уже запрошено более новое
                        if (guid.Equals(getCurrentGuidFunction()))
                        {
                            // The rerun makes a new token, so any older continuation that fires
                            // later is skipped.
                            MapViewViewModel.UpdatePointObjects(pointCollection, lineCollection, getCurrentGuidFunction, setCurrentGuidFunction, currentPoint, currentPointIndex);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Static route cache shared by every instance, keyed by the coordinate pair string.
        /// Storing tasks lets concurrent requests for the same segment share one call.
        /// </summary>
        private static Dictionary<string, Task<IEnumerable<GoogleApi.Entities.Common.Location>>> locationTaskMap = null;
        private static string getOrderPointRouteString(Point point)
        {
            // Key part for one point. Example: latitude 50.45 and longitude 30.52 give
            // "50.45,30.52".
            return point.Location.Latitude.ToString() + "," + point.Location.Longitude.ToString();
        }

        /// <summary>
        /// Direction matters: A-B and B-A are separate cache entries.
        /// </summary>
        private static string getOrderRouteString(Point pointSource, Point pointDestination)
        {
            return getOrderPointRouteString(pointSource) + "-" + getOrderPointRouteString(pointDestination);
        }

        /// <summary>
        /// Returns the cached task for the segment, or starts a Directions request and caches it.
        /// Failed results stay cached until a redraw evicts them.
        /// </summary>
        private static Task<IEnumerable<GoogleApi.Entities.Common.Location>> getOrderPointRoute(Point pointSource, Point pointDestination)
        {
            var routeString = MapViewViewModel.getOrderRouteString(pointSource, pointDestination);
            if (locationTaskMap != null)
            {
                Task<IEnumerable<GoogleApi.Entities.Common.Location>> polyline = null;
                // A cached task is returned even if still running, so redraws wait on the same
                // request.
                if (locationTaskMap.TryGetValue(routeString, out polyline))
                {
                    return polyline;
                }
            }
            // The map is created only when the first request is stored.
            var polylineTask = MapViewViewModel.getOrderPointRouteAsync(pointSource, pointDestination);
            if (locationTaskMap == null)
            {
                locationTaskMap = new Dictionary<string, Task<IEnumerable<GoogleApi.Entities.Common.Location>>>();
            }

            locationTaskMap.Add(routeString, polylineTask);

            return polylineTask;
        }
        /// <summary>
        /// Queries Google Directions for a driving route and flattens the first route's step
        /// polylines into one point list. It returns null on a null reply, a non-OK status or an
        /// exception.
        /// </summary>
        private static async Task<IEnumerable<GoogleApi.Entities.Common.Location>> getOrderPointRouteAsync(Point pointSource, Point pointDestination)
        {
            try
            {
                var request = new GoogleApi.Entities.Maps.Directions.Request.DirectionsRequest();

                request.Origin = new GoogleApi.Entities.Common.Location(pointSource.Location.Latitude, pointSource.Location.Longitude);
                request.Destination = new GoogleApi.Entities.Common.Location(pointDestination.Location.Latitude, pointDestination.Location.Longitude);
                // One route with waypoints in the given order is requested, so only the first
                // route is read below.
                request.Alternatives = false;
                request.OptimizeWaypoints = false;
                request.TravelMode = GoogleApi.Entities.Maps.Common.Enums.TravelMode.Driving;

                request.Units = GoogleApi.Entities.Maps.Common.Enums.Units.Metric;

                // The request is sent even when no key is configured.
                AddRequestKey(request);

                var response = await GoogleApi.GoogleMaps.Directions.QueryAsync(request);

                if (response != null)
                {
                    // An OK reply with no routes or legs yields an empty list, which the caller
                    // skips without drawing.
                    if (response.Status == GoogleApi.Entities.Common.Enums.Status.Ok)
                    {
                        var result = new List<GoogleApi.Entities.Common.Location>();

                        if (response.Routes != null)
                        {
                            var route = response.Routes.FirstOrDefault();
                            if (route != null && route.Legs != null)
                            {
                                // Steps of all legs are appended in order, giving one continuous
                                // line from source to destination.
                                foreach (var leg in route.Legs)
                                {
                                    if (leg.Steps != null)
                                    {
                                        foreach (var step in leg.Steps)
                                        {
                                            if (step.PolyLine.Points != null)
                                            {
                                                result.AddRange(step.PolyLine.Line);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The list is returned even if empty, so the caller does not evict it from
                        // the cache.
                        return (result);
                    }
                    // Non-OK statuses are logged and fall through to null.
                    Utilities.Debug.WriteLine(PlatformUtilities.Context, null, $"response=[Error:Message={response.ErrorMessage},Status={response.Status}]", "getOrderPointRouteAsync");
                }
                else
                {
                    Utilities.Debug.WriteLine(PlatformUtilities.Context, null, "response=NULL", "getOrderPointRouteAsync");
                }
            }
            catch (Exception exception)
            {
                Utilities.Debug.WriteLine(PlatformUtilities.Context, null, $"exception:message={exception?.Message},stackTrace=[{exception?.StackTrace?.ToString()}];stackTrace.local=[{new Exception().StackTrace?.ToString()}]", "getOrderPointRouteAsync");
            }
            // Null tells UpdatePointObjects to evict the cached task so the segment is retried.
            return null;
        }

        /// <summary>
        /// Устанавливает в запросе ключ Google Maps Web API из конфигурации.
        /// </summary>
        /// <returns>Значение true, если ключ установлен.</returns>
        public static bool AddRequestKey(GoogleApi.Entities.BaseRequest request)
        {
            // Returns false and leaves the request unchanged when the request is null or no key is
            // configured.
            if (request == null)
            {
                return false;
            }
            var key = App.Current.Configuration.Geo_Google_MapsWebApiKey;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            request.Key = key;
            return true;
        }

        /// <summary>
        /// Stops location updates and cancels a pending geocode timer when the window closes.
        /// </summary>
        public override void OnWindowClosed()
        {
            base.OnWindowClosed();

            _stopLocationUpdates.OnNext(null);

            // An in-flight geocode request is not cancelled, and its reply is still applied if its
            // token matches.
            this.mapMovedSubscriber?.Dispose();
        }

#region " IViewForResultViewModel<PointViewResult> implementation "

        /// <summary>
        /// Emits one pair per close. Confirm and layout-tap closes send IsOk=true, while Back on an
        /// existing order sends IsOk=false.
        /// </summary>
        protected readonly Subject<(bool IsOk, PointViewResult Value)> _result = new Subject<(bool IsOk, PointViewResult Value)>();

        /// <summary>
        /// Получает результат закрытия представления.
        /// </summary>
        public IObservable<(bool, PointViewResult)> Result { get { return _result.AsObservable(); } }

#endregion " IViewForResultViewModel<PointViewResult> implementation "

        /// <summary>
        /// Token of the latest marker redraw, read and written through the accessors passed to
        /// UpdatePointObjects.
        /// </summary>
        private System.Guid currentGuid = System.Guid.Empty;
    }
}
