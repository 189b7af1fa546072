/*
 * Drives a place-search screen that feeds typed text to the autocomplete engine and shows the
 * suggestions. Text is throttled for 500 ms and trimmed before the engine is asked, and the
 * suggestions fill ItemCollection. Picking a suggestion or popular address, the via-city button,
 * the map screen and back press each push a (success, PointViewResult) pair into the inherited
 * _result subject, and most of them then close the window. HasParent switches between address and
 * building search: it hides the map menu and via-city button, focuses the search box, and drops
 * the three-character minimum. Each request gets a Guid and a cancellation token, so only the
 * latest response is applied.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Reactive;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ReactiveUI;
using CalveVia.Client.Views.Geo;
using CalveVia.Client.Views.Order;
using CalveVia.Client.Models.Order;
using CalveVia.Client.Geo;
using CalveVia.Client.ViewModels.Order;
using System.Threading;

namespace CalveVia.Client.ViewModels.Geo
{
    /// <summary>
    /// OptIn means only the [JsonProperty] members are serialized: Point, PointIndex, HasParent,
    /// IsEmpty and IsViaCity.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SearchViewViewModel: ClientPopularAddressViewViewModel<PointViewResult>, IPointViewViewModel, ISupportsActivation
    {
        #region Protected variables

        /// <summary>
        /// Backs ItemCollection; processRequestResult replaces its whole contents through
        /// Utilities.AssignCollection on each applied response.
        /// </summary>
        readonly ObservableCollection<PointViewModel> _itemCollection = new ObservableCollection<PointViewModel>();

        /// <summary>
        /// A BehaviorSubject, so a late subscriber to StartLocationUpdates still receives the
        /// latest value; onStarted pushes true on every activation.
        /// </summary>
        readonly ISubject<bool> _startLocationUpdates = new BehaviorSubject<bool>(false);
        /// <summary>
        /// Starts at false; OnWindowClosed pushes null to stop updates.
        /// </summary>
        readonly ISubject<bool?> _stopLocationUpdates = new BehaviorSubject<bool?>(false);

        #endregion

        #region Private variables

        int? toolbarHeight = null;

        readonly ObservableAsPropertyHelper<bool> _isLayoutParentVisible;

        readonly ObservableAsPropertyHelper<string> _parentText;

        string _searchText;

        bool _isSearchTextFocused = false;

        readonly ObservableAsPropertyHelper<string> _searchHint;

        readonly ObservableAsPropertyHelper<bool> _isButtonViaCityVisible;

        readonly ObservableAsPropertyHelper<bool> _isToolbarMenuMapVisible;

        readonly ObservableAsPropertyHelper<bool> _isPopularAddressDividerVisible;

        #endregion
        
        /// <summary>
        /// Id of the latest autocomplete request; a response carrying another id is dropped, and
        /// Guid.Empty means no response is wanted.
        /// </summary>
        Guid requestGuid = Guid.Empty;

        //Private variables

        Point _point;

        int _pointIndex;

        bool _hasParent;
        
        bool _isViaCity;
        
        /// <summary>
        /// Holds the parent Point only while HasParent is true and that point has non-empty
        /// secondary text, else null; it is passed to the autocomplete engine.
        /// </summary>
        Point parentPoint = null;

        /// <summary>
        /// Source of the in-flight request's token, or null when none is pending; cancelRequest
        /// cancels and clears it.
        /// </summary>
        CancellationTokenSource tokenSource = null;

        /// <summary>
        /// Makes the popular-address search start only on the first activation, while location
        /// updates are requested on every one.
        /// </summary>
        bool wasStarted = false;

        /// <summary>
        /// Turns true once ProcessBackButtonPress has published its result, which hands later back
        /// presses to the base processing.
        /// </summary>
        bool doAllowClose = false;

        // Properties

        #region Public properties

        public int? ToolbarHeight
        {
            get => toolbarHeight;
            set => this.RaiseAndSetIfChanged(ref toolbarHeight, value);
        }
        
        #endregion

        #region Protected properties
        
        public ViewModelActivator Activator { get; protected set; }

        public bool IsLayoutParentVisible => _isLayoutParentVisible.Value;

        public string ParentText => _parentText.Value;
        
        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        public bool IsSearchTextFocused
        {
            get => _isSearchTextFocused;
            set => this.RaiseAndSetIfChanged(ref _isSearchTextFocused, value);
        }

        public string SearchHint => _searchHint.Value;

        #endregion

        #region Properties

        /// <summary>
        /// Always reads null, and setting it never stores the value; it handles the tapped
        /// suggestion as a non-popular selection.
        /// </summary>
        public PointViewModel SelectedItem
        {
            get => null;
            set => onListItemSelected(value, false);
        }

        public ObservableCollection<PointViewModel> ItemCollection => _itemCollection;

        public bool IsButtonViaCityVisible => _isButtonViaCityVisible.Value;

        public bool IsToolbarMenuMapVisible => _isToolbarMenuMapVisible.Value;

        /// <summary>
        /// The getter returns the base value, but the setter never stores anything; it treats the
        /// item as a popular-address selection instead.
        /// </summary>
        public override PointViewModel PopularAddressSelectedItem
        {
            get => base.PopularAddressSelectedItem;
            set => onListItemSelected(value, true);
        }

        public bool IsPopularAddressDividerVisible => _isPopularAddressDividerVisible.Value;

        public IObservable<bool> StartLocationUpdates => _startLocationUpdates.AsObservable();

        public IObservable<bool?> StopLocationUpdates => _stopLocationUpdates.AsObservable();

        public ReactiveCommand<Unit, Unit> ButtonViaCityClickedCommand { get; }

        public ReactiveCommand<Unit, Unit> ButtonMapClickedCommand { get; }
        #endregion

        #region Protected properties

        [JsonProperty]
        public Point Point
        {
            get => _point;
            set => this.RaiseAndSetIfChanged(ref _point, value);
        }

        [JsonProperty]
        public int PointIndex
        {
            get => _pointIndex;
            set => this.RaiseAndSetIfChanged(ref _pointIndex, value);
        }

        [JsonProperty]
        public bool HasParent
        {
            get => _hasParent;
            set => this.RaiseAndSetIfChanged(ref _hasParent, value);
        }

        [JsonProperty]
        public bool IsEmpty { get; set; }

        [JsonProperty]
        public bool IsViaCity
        {
            get => _isViaCity;
            set => this.RaiseAndSetIfChanged(ref _isViaCity, value);
        }


        #endregion

        public SearchViewViewModel()
        {
            Activator = new ViewModelActivator();
            // onStarted runs on each activation, not only the first.
            this.WhenActivated(d => onStarted());

            IsToolbarBackButtonVisible = true;
            // Translated with the context "Point", taken from typeof(Point).Name.
            ToolbarSubtitle = App.Current.TranslateEngine.GetString("Enter details", typeof(Point).Name);
            PointViewViewModel.CreateToolbarPropertyObservables(this);

            ButtonViaCityClickedCommand = ReactiveCommand.Create(onButtonViaCityClicked);

            ButtonMapClickedCommand = ReactiveCommand.Create(onButtonMapClickedCommand);

            // The map menu is shown only for a search without a parent.
            _isToolbarMenuMapVisible = Observable.Select(
                this.WhenAnyValue(x => x.HasParent),
                x => !x)
                .ToProperty(this, x => x.IsToolbarMenuMapVisible);

            // Every HasParent change, including its first value, overwrites the focus: a parent
            // focuses the box, and no parent unfocuses it.
            this.WhenAnyValue(x => x.HasParent)
                .BindTo(this, x => x.IsSearchTextFocused);

            // Example: HasParent false and IsViaCity true shows the button; any parent hides it.
            _isButtonViaCityVisible = Observable.Select(
                this.WhenAnyValue(x => x.HasParent, x => x.IsViaCity, (hasParent, isViaCity) => !hasParent && isViaCity),
                x => x)
                .ToProperty(this, x => x.IsButtonViaCityVisible);

            // Yields (point, secondaryText) when there is a parent and GetSecondaryText(true) is
            // non-empty; otherwise (null, null), which hides the parent layout.
            var parentPointTuple = Observable.Select(
                this.WhenAnyValue(x => x.Point, x => x.HasParent, (parentPoint, hasParent) => (parentPoint, hasParent)),
                x =>
                {
                    if ((x.Item1 != null) && x.Item2)
                    {
                        string secondaryText = x.Item1.GetSecondaryText(true);
                        if (!String.IsNullOrEmpty(secondaryText))
                            return (x.Item1, secondaryText);
                    }

                    return (null, null);
                });

            parentPointTuple
                .Subscribe(x =>
                {
                    // Keeps the parent point for retrieveSuggestions, which reads it outside the
                    // observable chain.
                    parentPoint = x.Item1;
                });

            _isLayoutParentVisible = Observable.Select(
                parentPointTuple,
                x => x.Item1 != null)
                .ToProperty(this, x => x.IsLayoutParentVisible);

            _parentText = Observable.Select(
                parentPointTuple,
                x => x.Item2)
                .ToProperty(this, x => x.ParentText);

            // Picks one of four keys, all translated with context "Place search". Example:
            // HasParent true and focused gives "Building search", while HasParent false and
            // unfocused gives "Tap to begin address search".
            _searchHint = Observable.Select(
                this.WhenAnyValue(x => x.HasParent, x => x.IsSearchTextFocused, (hasParent, isSearchTextFocused) => (hasParent, isSearchTextFocused)),
                x => App.Current.TranslateEngine.GetString(x.Item1? (x.Item2? "Building search": "Tap to begin building search"): (x.Item2? "Address search": "Tap to begin address search"), "Place search"))
                .ToProperty(this, x => x.SearchHint);

            // Only text that stays unchanged for 500 ms passes, observed on the main thread. It is
            // then trimmed, and null or empty text is dropped. Without a parent at least three
            // characters are needed: "  ab " trims to "ab" and is dropped unless HasParent.
            // Clearing the box sends no request and leaves the previous suggestions.
            Observable.Throttle(this.WhenAnyValue(x => x.SearchText), TimeSpan.FromMilliseconds(500), RxApp.MainThreadScheduler)
                .Select(x =>
                {
                    if (!String.IsNullOrEmpty(x))
                        return x.Trim();

                    return null;
                })
                .Where(x => !String.IsNullOrEmpty(x) && (_hasParent || (x.Length >= 3)))
                .Subscribe(x =>
                {
                    retrieveSuggestions(x);
                });

            // The divider shows only when both popular-address views are visible and both the map
            // menu and the via-city button are hidden. A hidden map menu implies HasParent is
            // true.
            _isPopularAddressDividerVisible = Observable.Select(
                this.WhenAnyValue(x => x.IsPopularAddressLayoutVisible, x => x.IsPopularAddressNeigbourViewVisible, x => x.IsToolbarMenuMapVisible, x => x.IsButtonViaCityVisible, (isPopularAddressLayoutVisible, isPopularAddressNeigbourViewVisible, isToolbarMenuMapVisible, isButtonViaCityVisible) => (isPopularAddressLayoutVisible && isPopularAddressNeigbourViewVisible && !isToolbarMenuMapVisible && !isButtonViaCityVisible)),
                x => x)
                .ToProperty(this, x => x.IsPopularAddressDividerVisible);
        }

        /// <summary>
        /// Cancels and forgets the pending request's source; any exception thrown by Cancel is
        /// swallowed so clearing always completes.
        /// </summary>
        void cancelRequest()
        {
            if (tokenSource != null)
            {
                try
                {
                    tokenSource.Cancel();
                }
                catch
                {
                }

                tokenSource = null;
            }
        }

        /// <summary>
        /// Cancels the previous request, then tags this one with a new Guid and token. Any
        /// exception from the call becomes an error result. The outcome is applied on the UI thread
        /// only if the Guid is still current.
        /// </summary>
        async void retrieveSuggestions(string text)
        {
            cancelRequest();

            Guid queryGuid = Guid.NewGuid();
            tokenSource = new CancellationTokenSource();
            CancellationToken token = tokenSource.Token;

            EngineSuggestionListAsyncResult result = null;

            try
            {
                // Set before the call, so a newer request or a selection made while awaiting makes
                // this response stale.
                requestGuid = queryGuid;

                // Passes parentPoint, which is null without a parent, and the configured default
                // map location as the order location. If the engine returns no task, result stays
                // null and is handled as a failure.
                var responseTask = SingletonContainer<Engine>.Instance.GetAutocompleteSuggestionListAsync(text, parentPoint, App.Current.Configuration.Map_DefaultLocation, token);
                if (responseTask != null)
                    result = await responseTask;
            }
            catch(Exception error)
            {
                // Cancellation exceptions land here too, but their error is suppressed by the
                // token check below.
                result = AsyncResult.CreateError<EngineSuggestionListAsyncResult>(message: String.Format(App.Current.TranslateEngine.GetString("Unknown error: {0}"), error.Message));
            }

            Views.Utilities.RunOnUiThread(() =>
            {
                // Stale: a newer request or a selection changed requestGuid, so this response is
                // ignored entirely.
                if (!queryGuid.Equals(requestGuid))
                    return;

                // A missing or failed result passes null instead of a suggestion list.
                processRequestResult((result != null && result.IsOk) ? result.SuggestionList : null);

                if ((result == null) || !result.IsOk)
                {
                    // Cancelled requests fail quietly; only other failures, including a null
                    // result, reach ShowError.
                    if (!token.IsCancellationRequested)
                        ShowError(result);
                }
                // Reached only by the current request, so it clears its own source.
                tokenSource = null;
            });
        }

        /// <summary>
        /// Copies only Place and BuildingPlace of each suggestion into a new Point. Each is wrapped
        /// as a Search-type PointViewModel with index -1, and the collection is replaced. The
        /// neighbour view is visible exactly when at least one item results.
        /// </summary>
        void processRequestResult(IEnumerable<Point> pointList)
        {
            IList<Point> itemList = null;

            if(pointList != null)
            {
                foreach (Point suggestion in pointList)
                {
                    Point point = new Point();

                    point.Place = suggestion.Place;

                    point.BuildingPlace = suggestion.BuildingPlace;


                    Utilities.AddListItem(ref itemList, point, false);
                }
            }

            Utilities.AssignCollection(_itemCollection, itemList?.Select(item => new PointViewModel(item, PointViewModelTypeEnum.Search, -1)));

            IsPopularAddressNeigbourViewVisible = _itemCollection.Any();
        }

        void onStarted()
        {
            _startLocationUpdates.OnNext(true);
            if (wasStarted)
                return;
            wasStarted = true;

            // Popular addresses are searched only for a search without a parent.
            if (!_hasParent)
                startPopularAddressSearch();
        }

        /// <summary>
        /// Reports success with a fallthrough result that carries only the point index and
        /// IsViaCity, then closes.
        /// </summary>
        void onButtonViaCityClicked()
        {
            _result.OnNext((true, new PointViewResult()
            {
                PointIndex = _pointIndex,
                IsViaCity = true,
                IsFallthrough = true
            }));
            SendClose();
        }

        async void onButtonMapClickedCommand()
        {
            // Hands the current point, index and IsEmpty to the map screen and waits for its
            // PointViewResult.
            MapViewViewModel model = new MapViewViewModel() { Point = _point, PointIndex = _pointIndex, IsEmpty = IsEmpty };

            var (isSuccess, result) = await Views.Utilities.ShowViewForResult<MapView, MapViewViewModel, PointViewResult>(model, 2, (App.Current as App).FindActivity(this));

            // Success is forwarded and closes this screen; a failed result closes it only when it
            // is marked fallthrough, otherwise the search stays open.
            if (isSuccess)
            {
                _result.OnNext((isSuccess, result));
                SendClose();
            }
            else if ((result != null) && result.IsFallthrough)
            {
                _result.OnNext((isSuccess, result));
                SendClose();
            }
        }

        /// <summary>
        /// False until ProcessBackButtonPress has published a result, so the first back press goes
        /// through this class's own handling.
        /// </summary>
        public override bool UseBaseBackButtonProcessing => doAllowClose;
        
        /// <summary>
        /// If the base handles the press, nothing else happens. Otherwise it publishes a failure,
        /// carrying a fallthrough result only when IsEmpty is true, enables base back processing
        /// and returns false.
        /// </summary>
        public override bool ProcessBackButtonPress()
        {
            if (base.ProcessBackButtonPress())
                return true;

            PointViewResult result = null;
            
            if (IsEmpty)
                result = new PointViewResult() { IsFallthrough = true };

            _result.OnNext((false, result));

            doAllowClose = true;
            return false;
        }

        /// <summary>
        /// Null models are ignored. With a parent but no Point it publishes (false, null) and stays
        /// open. Otherwise it stops pending requests and publishes success with IsSearch set. A
        /// popular address is marked fallthrough, and a suggestion carries HasParent. Then the
        /// window closes.
        /// </summary>
        void onListItemSelected(PointViewModel viewModel, bool isPopularAddresses)
        {
            Point point = viewModel?.Model;
            if (point == null)
                return;

            if ((_point == null) && _hasParent)
            {
                _result.OnNext((false, null));
                return;
            }

            // requestGuid is cleared before cancelling, so a response already queued for the UI
            // thread fails the Guid check and cannot overwrite the list.
            requestGuid = Guid.Empty;
            cancelRequest();

            PointViewResult result = new PointViewResult()
            {
                Point = point, PointIndex = _pointIndex,
                IsSearch = true
            };

            if (isPopularAddresses)
            {
                result.IsFallthrough = true;
            }
            else
            {
                result.HasParent = _hasParent;
            }

            _result.OnNext((true, result));

            SendClose();
        }

        public override void OnWindowClosed()
        {
            base.OnWindowClosed();

            // null, unlike the initial false, signals the stop once the base close handling has
            // run.
            _stopLocationUpdates.OnNext(null);
        }

    }
}
