/*
 * Drives the screen for choosing and detailing one route point of an order, picked by PointIndex,
 * where index 0 alone shows notes and sections. On first activation it starts the popular-address
 * search and may open the map or search screen at once. Results from those child screens come back
 * through processMapViewResult and processSearchViewResult. These either store the returned point
 * and refresh the derived text and visibility properties, or pass the result to this screen's
 * caller through _result and close. Subscriptions set up in the constructor keep the toolbar,
 * notes, via-city button and confirm item in step with Point, PointIndex and IsViaCity.
 */
using System;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using Newtonsoft.Json;
using CalveVia.Client.Models.Order;
using CalveVia.Client.Common;
using CalveVia.Client.Views.Order;
using CalveVia.Client.Views.Geo;
using CalveVia.Client.ViewModels.Geo;
using CalveVia.Client.Views;
using System.Reactive.Subjects;
using Android.Graphics.Drawables;
using ua.com.calvevia.online;

namespace CalveVia.Client.ViewModels.Order
{
    /// <summary>
    /// With OptIn serialization only the five [JsonProperty] members (Point, PointIndex, IsViaCity,
    /// IsNewOrder, Notes) are written; the display properties are rebuilt from them by the
    /// subscriptions.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PointViewViewModel : ClientPopularAddressViewViewModel<PointViewResult>, IPointViewViewModel
    {
		/// <summary>
		/// Hides the base Activator with one created in the constructor, before the WhenActivated
		/// block there is registered.
		/// </summary>
		public new ViewModelActivator Activator { get; protected set; }
        /// <summary>
        /// Stays null until a toolbar height is set; while null, the toolbar logo binding in
        /// CreateToolbarPropertyObservables yields null.
        /// </summary>
        public Int32? ToolbarHeight { get => toolbarHeight; set => this.RaiseAndSetIfChanged(ref toolbarHeight, value); }
        Int32? toolbarHeight;

		public String AddressText { get => _addressText; set => this.RaiseAndSetIfChanged(ref _addressText, value); }
        private String _addressText;

		public Boolean IsLayoutBuildingVisible { get => _isLayoutBuildingVisible; set => this.RaiseAndSetIfChanged(ref _isLayoutBuildingVisible, value); }
        private Boolean _isLayoutBuildingVisible;

		public String BuildingText { get => _buildingText; set => this.RaiseAndSetIfChanged(ref _buildingText, value); }
        private String _buildingText;

		public Boolean IsLayoutSectionVisible { get => _isLayoutSectionVisible; set => this.RaiseAndSetIfChanged(ref _isLayoutSectionVisible, value); }
        private Boolean _isLayoutSectionVisible;

        public String SectionText { get => _sectionText; set => this.RaiseAndSetIfChanged(ref _sectionText, value); }
        private String _sectionText;

        /// <summary>
        /// True only for the first point (PointIndex 0).
        /// </summary>
        public Boolean IsLayoutNotesVisible => _isLayoutNotesVisible.Value;
        private readonly ObservableAsPropertyHelper<Boolean> _isLayoutNotesVisible;

        /// <summary>
        /// Simply mirrors IsViaCity.
        /// </summary>
        public Boolean IsButtonViaCityVisible => _isButtonViaCityVisible.Value;
        private readonly ObservableAsPropertyHelper<Boolean> _isButtonViaCityVisible;

        public Boolean IsToolbarMenuConfirmVisible => _isToolbarMenuConfirmVisible.Value;
        private readonly ObservableAsPropertyHelper<Boolean> _isToolbarMenuConfirmVisible;

        /// <summary>
        /// A selected popular address is never stored here: the setter hands it to
        /// onListItemSelected, which returns it to the caller and closes the screen.
        /// </summary>
        public override PointViewModel PopularAddressSelectedItem { get => base.PopularAddressSelectedItem; set => onListItemSelected(value); }

        public ReactiveCommand<Unit, Unit> LayoutAddressClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> LayoutBuildingClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonViaCityClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ButtonMapClickedCommand { get; }
        public ReactiveCommand<Unit, Unit> ToolbarMenuConfirmClickedCommand { get; }

        [JsonProperty]
        public Point Point { get => _point; set => this.RaiseAndSetIfChanged(ref _point, value); }
        private Point _point = null;

        [JsonProperty]
        public Int32 PointIndex { get => _pointIndex; set => this.RaiseAndSetIfChanged(ref _pointIndex, value); }
        private Int32 _pointIndex = 0;

        [JsonProperty]
        public Boolean IsViaCity { get => _isViaCity; set => this.RaiseAndSetIfChanged(ref _isViaCity, value); }
        private Boolean _isViaCity = false;

        /// <summary>
        /// Plain auto-property with no change notification; onStarted reads it once to decide
        /// whether the map opens first.
        /// </summary>
        [JsonProperty]
        public Boolean IsNewOrder { get; set; } = false;

        [JsonProperty]
        public String Notes { get => _notes; set => this.RaiseAndSetIfChanged(ref _notes, value); }
        private String _notes = null;

		public PointViewViewModel()
			: base()
		{
			Activator = new ViewModelActivator();

			// Activation can happen more than once, so onStarted guards itself with wasStarted.
			this.WhenActivated(d => {
				onStarted();
			});

			IsPopularAddressNeigbourViewVisible = true;
			IsToolbarBackButtonVisible = true;
			ToolbarSubtitle = App.Current.TranslateEngine.GetString("Enter details", "Point");
			CreateToolbarPropertyObservables(this);

			_isLayoutNotesVisible = this
				.WhenAnyValue(x => x.PointIndex)
				.Select(x => x == 0)
				.ToProperty(this, x => x.IsLayoutNotesVisible);

			_isButtonViaCityVisible = this
				.WhenAnyValue(x => x.IsViaCity)
				.ToProperty(this, x => x.IsButtonViaCityVisible);

			// Confirm shows only when a point exists, is valid and has a valid details place; the
			// member chains let this follow changes inside Point as well as its replacement.
			_isToolbarMenuConfirmVisible = this
				.WhenAnyValue(x => x.Point, x => x.Point.IsValid, x => x.Point.IsDetailsPlaceValid, (p, v, d) => p != null && p.IsValid && p.IsDetailsPlaceValid)
				.ToProperty(this, x => x.IsToolbarMenuConfirmVisible);

			this
				.WhenAnyValue(x => x.Point)
				.Subscribe(x => updateAddressProperties());

			// Section visibility depends on both the point and its index, so either one changing
			// triggers a refresh.
			this
				.WhenAnyValue(x => x.Point, x => x.PointIndex, (p, i) => p)
				.Subscribe(x => updateSectionProperties());

			LayoutAddressClickedCommand = ReactiveCommand.Create(() => onLayoutGeoClicked(true));
			LayoutBuildingClickedCommand = ReactiveCommand.Create(() => onLayoutGeoClicked(false));
			ButtonViaCityClickedCommand = ReactiveCommand.Create(() => onButtonViaCityClicked());
			ButtonMapClickedCommand = ReactiveCommand.Create(() => onButtonMapClickedCommand());
			ToolbarMenuConfirmClickedCommand = ReactiveCommand.Create(() => onToolbarMenuConfirmClicked());
		}

		/// <summary>
		/// Set on the first onStarted call so later activations do not reopen the child screens.
		/// </summary>
		Boolean wasStarted = false;
		async void onStarted()
		{
									if (wasStarted) return;
											wasStarted = true;

			startPopularAddressSearch();

			// A new order opens the map first and passes IsNewOrder on; an existing order whose
			// point is missing or invalid opens an empty search instead; otherwise the current
			// point is simply shown.
			if (IsNewOrder)
			{
                var viewModel = new MapViewViewModel { Point = _point, PointIndex = _pointIndex, IsNewOrder = IsNewOrder };
				var (isSuccess, result) = await Views.Utilities.ShowViewForResult<MapView, MapViewViewModel, PointViewResult>(viewModel, 2, (App.Current as App).FindActivity(this));

				processMapViewResult(isSuccess, result);
			}
			else if (_point == null || !_point.IsValid)
			{
				var viewModel = new SearchViewViewModel { Point = _point, PointIndex = _pointIndex, IsEmpty = true, IsViaCity = _isViaCity };
				var (isSuccess, result) = await Views.Utilities.ShowViewForResult<SearchView, SearchViewViewModel, PointViewResult>(viewModel, 4, (App.Current as App).FindActivity(this));

                processSearchViewResult(isSuccess, result);
			}
		}

		void updateProperties()
		{
			updateAddressProperties();
			updateSectionProperties();
		}
		void updateAddressProperties()
		{
			AddressText = _point?.GetSecondaryText();
			IsLayoutBuildingVisible = _point?.IsStreet == true;
			BuildingText = _point?.GetPrimaryText();
		}
		void updateSectionProperties()
		{
			// Sections apply only to the first point, and only when it is a building.
			IsLayoutSectionVisible = _pointIndex == 0 && _point?.IsBuilding == true;
			// An empty section is stored as null.
			SectionText = String.IsNullOrEmpty(_point?.Section) ? null : _point.Section;
		}

		async void onLayoutGeoClicked(Boolean isAddress)
		{
            var viewModel = new SearchViewViewModel { Point = _point, PointIndex = _pointIndex, IsViaCity = _isViaCity };
            // A result that carries HasParent is not followed by another automatic building search
            // in processSearchViewResult.
            if (isAddress == false) viewModel.HasParent = true;
            var (isSuccess, result) = await Views.Utilities.ShowViewForResult<SearchView, SearchViewViewModel, PointViewResult>(viewModel, 4, (App.Current as App).FindActivity(this));

			processSearchViewResult(isSuccess, result);
		}
		void onButtonViaCityClicked()
		{
			// Reports only the index and the via-city flag, with no point, then closes.
			_result.OnNext((true, new PointViewResult { PointIndex = _pointIndex, IsViaCity = true }));
			SendClose();
		}
		async void onButtonMapClickedCommand()
		{
            // Unlike the map opened in onStarted, this one is not told IsNewOrder.
            var viewModel = new MapViewViewModel { Point = _point, PointIndex = _pointIndex };
			var (isSuccess, result) = await Views.Utilities.ShowViewForResult<MapView, MapViewViewModel, PointViewResult>(viewModel, 2, (App.Current as App).FindActivity(this));

			processMapViewResult(isSuccess, result);
		}
		/// <summary>
		/// A successful null result does nothing. A fallthrough result is returned at once, with
		/// via-city ones going through onButtonViaCityClicked. Any other success, and every
		/// failure, continues in processSearchViewResult.
		/// </summary>
		void processMapViewResult(Boolean isSuccess, PointViewResult result)
		{
			if (isSuccess)
			{
				if (result != null)
				{
                    if (result.IsFallthrough)
                    {
						if (result.IsViaCity) onButtonViaCityClicked();
                        else
                        {
							saveNotesToResult(result);
                            _result.OnNext((true, result));
                            SendClose();
                        }
                    }
                    else processSearchViewResult(true, result);
                }
            }
            else processSearchViewResult(false, result);
		}
        /// <summary>
        /// A fallthrough result is handed straight to the caller. Otherwise a returned point
        /// replaces the current one, and a search result may then chain a building search or close
        /// the screen. A failed call closes only when its result is a fallthrough.
        /// </summary>
        void processSearchViewResult(Boolean isSuccess, PointViewResult result)
        {
            if (isSuccess)
            {
                if (result != null && result.IsFallthrough)
                {
					if (result.IsViaCity) onButtonViaCityClicked();
                    else
                    {
						saveNotesToResult(result);
						_result.OnNext((true, result));
                        SendClose();
                    }
                }
                else
                {
                    Point point = null;
                    var pointIndex = 0;
                    var hasParent = false;

                    if (result != null)
                    {
                        pointIndex = result.PointIndex;
                        point = result.Point;
                        hasParent = result.HasParent;
                    }

                    // With no point returned, the current point and display stay as they were.
                    if (point == null) return;

                    Point = null; // the map gives back, changed, the point it was given (equal by id)
                    Point = point;
                    updateProperties();

                    // Only search results go further. A street chosen at top level (no parent)
                    // opens the building search next; otherwise a later point is returned at once.
                    // For example, result.PointIndex 2 closes here, while index 0 stays open so
                    // section and notes can be entered.
                    if (result == null || result.IsSearch != true) return;
                    if (!hasParent && IsLayoutBuildingVisible) onLayoutGeoClicked(false);
					else if (pointIndex > 0)
					{
						saveNotesToResult(result);
						_result.OnNext((true, result));
						SendClose();
					}
                }
            }
            else if (result != null && result.IsFallthrough)
            {
                ProcessBackButtonPress();
                SendClose();
            }
        }
		/// <summary>
		/// A point without a Place is dropped to null before it is reported; otherwise the edited
		/// SectionText is written into it. _point is set directly, so no change notification fires.
		/// </summary>
		void onToolbarMenuConfirmClicked()
        {
			if (_point != null)
            {
                if (_point.Place != null) _point.Section = SectionText;
                else _point = null;
            }
            var result = new PointViewResult
            {
                Point = _point,
                PointIndex = _pointIndex
            };
			saveNotesToResult(result);
			_result.OnNext((true, result));
            SendClose();
        }
		void saveNotesToResult(PointViewResult result)
		{
			// Notes belong only to the first point; results for other indices keep whatever Notes
			// they already carry.
			if (result == null || _pointIndex != 0 || !IsLayoutNotesVisible) return;
			result.Notes = _notes;
		}
		public override Boolean UseBaseBackButtonProcessing => true;
        /// <summary>
        /// Returns true when the base handled the press; otherwise it reports a cancelled (false,
        /// null) result to the caller and returns false.
        /// </summary>
        public override Boolean ProcessBackButtonPress()
        {
            if (base.ProcessBackButtonPress()) return true;

            _result.OnNext((false, null));
            return false;
        }

		public static String GetPointText(Int32 index)
		{
			// Index 0 gets one prompt and every other index gets the other.
			return index == 0 ? App.Current.TranslateEngine.GetString("Where are you at?", "Point") : App.Current.TranslateEngine.GetString("Where are you going?", "Point");
		}
		/// <summary>
		/// Static, so any IPointViewViewModel can share the title and logo bindings. The logo is
		/// rebuilt whenever the index or toolbar height changes, and stays null until a height
		/// exists.
		/// </summary>
		public static void CreateToolbarPropertyObservables(IPointViewViewModel viewModel)
		{
			viewModel
				.WhenAnyValue(x => x.PointIndex)
				.Select(x => GetPointText(x))
				.BindTo(viewModel, x => x.ToolbarTitle);

			viewModel
				.WhenAnyValue(x => x.PointIndex, x => x.ToolbarHeight, (pointIndex, toolbarHeight) => (pointIndex, toolbarHeight))
				.Select(x => x.toolbarHeight == null ? null : PointView.GetPointToolbarDrawable(PlatformUtilities.Context, x.toolbarHeight.Value, x.pointIndex))
				.BindTo(viewModel, x => x.ToolbarLogo);
		}
		/// <summary>
		/// Index 0 always takes the first colour, even when count is 1. Any index at or past
		/// count-1 takes the last-point colour, then isCurrent decides between the other two. With
		/// count 3: index 0 is first, index 2 is last, and index 1 is current or regular. The font
		/// colour is the same for all.
		/// </summary>
		public static void GetPointColors(Int32 index, Boolean isCurrent, ref Common.Color backgroundColor, ref Common.Color fontColor, Int32? count = null)
		{
			// Without an explicit count, the current order's point count is used.
			count = count ?? App.Current.Order.PointCount;

			backgroundColor = index == 0 ? new Common.Color(0x00, 0x64, 0x00) : index >= count.Value - 1 ? new Common.Color(0x8B, 0x00, 0x00) : isCurrent ? new Common.Color(0xFF, 0x8C, 0x00) : new Common.Color(0x00, 0x00, 0x8B);
			fontColor = new Common.Color(0xFF, 0xFF, 0xFF);
		}

		void onListItemSelected(PointViewModel viewModel)
		{
			// A null item or an item without a model is ignored.
			var point = viewModel?.Model;
			if (point == null) return;

			// Marked fallthrough so the receiving screen passes it on without further editing.
			var result = new PointViewResult { Point = point, PointIndex = _pointIndex, IsFallthrough = true };
			_result.OnNext((true, result));
			SendClose();
		}
	}
}
