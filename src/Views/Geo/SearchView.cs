/*
 * Android activity for searching an address for an order point and returning it as a
 * PointViewResult. It finds its widgets after inflation and binds them to SearchViewViewModel on
 * each activation. It fills two lists, search results and popular addresses, through
 * PointItemAdapter. The toolbar's map item follows IsToolbarMenuMapVisible and runs the view
 * model's map command. Results go out through SetWindowResult, and OnDestroy reports an
 * unsuccessful result as the window goes away.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.App;
using Android.Content.PM;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using CalveVia.Client.ViewModels.Geo;
using CalveVia.Client.ViewModels.Order;
using CalveVia.Client.Views.Order;
using DynamicData.Binding;
using ReactiveUI;
using ua.com.calvevia.online.ui;

namespace CalveVia.Client.Views.Geo
{
    [Activity(Label = "@string/calvevia.search",
        Theme = "@style/CalveViaTheme.Default",
        ScreenOrientation = ScreenOrientation.Portrait,
        WindowSoftInputMode = SoftInput.AdjustResize)]
    public class SearchView : BaseView<SearchViewViewModel>, IViewForResult<SearchViewViewModel, PointViewResult>, IPointView<SearchViewViewModel>
    {
        private View layoutParent;
        private TextView textViewParent;
        private EditText editTextSearch;
        private View buttonViaCity;
        private RecyclerView recyclerView;
        private View layoutPopularAddress;
        private View layoutPopularAddressProgressBar;
        private RecyclerView recyclerViewPopularAddress;

        /// <summary>
        /// Passed by reference to the shared result helper on every SetWindowResult call, which
        /// keeps its state in this field.
        /// </summary>
        bool isResultSet;

        protected override int? InflateResourceId => Resource.Layout.View_Geo_Search;

        protected override void OnAfterInflate()
        {
            base.OnAfterInflate();

            layoutParent = FindViewById(Resource.Id.layoutParent);
            // Child lookups use ?., so a layout without layoutParent or layoutPopularAddress
            // leaves the dependent fields null instead of throwing.
            textViewParent = layoutParent?.FindViewById<TextView>(Android.Resource.Id.Text1);
            editTextSearch = FindViewById<EditText>(Resource.Id.editTextSearch);
            buttonViaCity = FindViewById(Resource.Id.buttonViaCity);
            recyclerView = FindViewById<RecyclerView>(Android.Resource.Id.List);
            layoutPopularAddress = FindViewById(Resource.Id.layoutPopularAddress);
            layoutPopularAddressProgressBar = layoutPopularAddress?.FindViewById(Resource.Id.layoutProgressBar);
            recyclerViewPopularAddress = layoutPopularAddress?.FindViewById<RecyclerView>(Resource.Id.listPopularAddress);

            // Shared point-view setup runs only after all fields have been looked up.
            this.DefaultPointViewOnAfterInflate();
        }

        protected override void onViewModelChanged()
        {
            base.onViewModelChanged();

            // Shared result and point-view wiring reruns every time the view model changes.
            this.DefaultViewForResultOnViewModelChanged(false);
            this.DefaultPointViewOnViewModelChanged(false);
        }

        protected override void OnWhenActivated(CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);

            this.DefaultViewForResultOnWhenActivated(disposables, false);

            // Every binding is added to disposables, so it is torn down when the view deactivates
            // and built again on the next activation.
            this.OneWayBind(ViewModel, x => x.IsLayoutParentVisible, x => x.layoutParent.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.ParentText, x => x.textViewParent.Text).DisposeWith(disposables);
            // Two-way binding: typing updates SearchText, and view-model changes rewrite the
            // field.
            this.Bind(ViewModel, x => x.SearchText, x => x.editTextSearch.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.SearchHint, x => x.editTextSearch.Hint).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsButtonViaCityVisible, x => x.buttonViaCity.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonViaCityClickedCommand, x => x.buttonViaCity).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsPopularAddressLayoutVisible, x => x.layoutPopularAddress.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsPopularAddressProgressBarVisible, x => x.layoutPopularAddressProgressBar.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsPopularAddressListVisible, x => x.recyclerViewPopularAddress.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
            // Each change of IsToolbarMenuMapVisible makes Android rebuild the menu, which calls
            // OnPrepareOptionsMenu to show or hide the map item.
            ViewModel.WhenAnyValue(x => x.IsToolbarMenuMapVisible)
                .Subscribe(x => InvalidateOptionsMenu())
                .DisposeWith(disposables);

            // Adapters are set only when absent, so repeated activations keep the adapter created
            // first, tied to the view model current at that time.
            if (recyclerView != null && recyclerView.GetAdapter() == null)
            {
                recyclerView.SetLayoutManager(new LinearLayoutManager(this));
                // The adapter receives ItemCollection's change stream, the view model and the
                // SelectedItem selector, and renders rows as the Search type.
                recyclerView.SetAdapter(new PointItemAdapter<SearchViewViewModel>(ViewModel.ItemCollection.ToObservableChangeSet(), ViewModel, x => x.SelectedItem, PointViewModelTypeEnum.Search));
            }
            if (recyclerViewPopularAddress != null && recyclerViewPopularAddress.GetAdapter() == null)
            {
                recyclerViewPopularAddress.SetLayoutManager(new LinearLayoutManager(this));
                // The popular-address list uses its own collection and selector, and renders rows
                // as PopularPlaces.
                recyclerViewPopularAddress.SetAdapter(new PointItemAdapter<SearchViewViewModel>(ViewModel.PopularAddressItemCollection.ToObservableChangeSet(), ViewModel, x => x.PopularAddressSelectedItem, PointViewModelTypeEnum.PopularPlaces));
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.search, menu);
            this.ColorizeToolbarMenu(menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            // The map item is shown while there is no view model yet, and afterwards follows
            // IsToolbarMenuMapVisible.
            menu?.FindItem(Resource.Id.action_map)?.SetVisible(ViewModel == null || ViewModel.IsToolbarMenuMapVisible);
            return base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.action_map)
            {
                // Subscribing makes the command run. Returning true marks the item handled even
                // when the view model is null.
                ViewModel?.ButtonMapClickedCommand.Execute().Subscribe();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public void SetWindowResult(bool isSuccess, PointViewResult result = default)
        {
            this.DefaultViewForResultSetWindowResult(isSuccess, result, ref isResultSet);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Reports an unsuccessful result as the activity is destroyed, going through the same
            // isResultSet-guarded helper.
            SetWindowResult(false);
        }
    }
}
