/*
 * Shows a paged list of the client's orders, either open ones or history depending on IsOnlyOpen.
 * The first activation triggers a full load. The refresh command reloads from offset zero and the
 * scroll command appends the next page; both go through loadMore, which requests up to ten orders
 * and applies the reply on the UI thread. During scroll loads a progress row shares the collection
 * with the order rows, and two flags, each checking the other, control it. IsOnlyOpen sets the
 * toolbar title and logo and the drawer buttons, and chooses which screen a tapped order opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using CalveVia.Client.OrderApi;
using CalveVia.Client.Common;
using CalveVia.Client.ViewModels.Order;
using CalveVia.Client.Views;
using CalveVia.Client.Views.Order;
using Newtonsoft.Json;
using ReactiveUI;

namespace CalveVia.Client.ViewModels.Order.List
{
    [JsonObject(MemberSerialization.OptIn)]
    public class OrderListViewViewModel : BaseDraweredViewViewModel, ISupportsActivation
    {
        public const Int32 VisibleThreshold = 3;

        private Boolean _isListLayoutRefreshing;

        public Boolean IsListLayoutRefreshing
        {
            get => _isListLayoutRefreshing;
            set => this.RaiseAndSetIfChanged(ref _isListLayoutRefreshing, value);
        }

        private Boolean _isLoadingItemVisible;

        /// <summary>
        /// This is set true only for scroll loads; a change while a load is running adds or removes
        /// the progress row at once.
        /// </summary>
        private Boolean IsLoadingItemVisible
        {
            get => _isLoadingItemVisible;
            set
            {
                if (_isLoadingItemVisible == value)
                {
                    return;
                }
                _isLoadingItemVisible = value;
                if (_isLoading)
                {
                    updateLoadingItemVisibility();
                }
            }
        }

        private Boolean _isLoading;

        public Boolean IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value)
                {
                    return;
                }
                _isLoading = value;
                // The row depends on both flags, so each setter updates it only when the other
                // flag is true; otherwise no row exists.
                if (_isLoadingItemVisible)
                {
                    updateLoadingItemVisibility();
                }
            }
        }

        private Boolean _isTextNoDataVisible;

        public Boolean IsTextNoDataVisible
        {
            get => _isTextNoDataVisible;
            set => this.RaiseAndSetIfChanged(ref _isTextNoDataVisible, value);
        }

        private Boolean _isListVisible;

        public Boolean IsListVisible
        {
            get => _isListVisible;
            set => this.RaiseAndSetIfChanged(ref _isListVisible, value);
        }

        private const Int32 requestLimit = 10;

        public Boolean HasMore { get; set; }

        /// <summary>
        /// The getter always returns null, and a non-null set raises a change notification so bound
        /// views re-read that null before the item goes to onItemSelected.
        /// </summary>
        public IItemViewModel SelectedItem
        {
            get
            {
                return null;
            }
            set
            {
                if (value != null)
                {
                    this.RaisePropertyChanged(nameof(SelectedItem));
                    onItemSelected(value);
                }
            }
        }

        private readonly ObservableCollection<IItemViewModel> _itemCollection = new ObservableCollection<IItemViewModel>();

        public ObservableCollection<IItemViewModel> ItemCollection => _itemCollection;
        public ReactiveCommand<Unit, Unit> ListLayoutRefreshCommand { get; }
        public ReactiveCommand<Unit, Unit> ListScrolledCommand { get; }

        /// <summary>
        /// Null is treated as false by the toolbar and drawer, while onItemSelected then decides
        /// per order by its closed status.
        /// </summary>
        private Boolean? _isOnlyOpen = false;

        [JsonProperty]
        public Boolean? IsOnlyOpen
        {
            get => _isOnlyOpen;
            set => this.RaiseAndSetIfChanged(ref _isOnlyOpen, value);
        }

        /// <summary>
        /// This flag guards onStarted so that only the first activation loads; later activations
        /// keep the existing list.
        /// </summary>
        private Boolean wasStarted = false;

        public ViewModelActivator Activator { get; protected set; }

        public OrderListViewViewModel(Boolean isOnlyOpen)
        {
            _isOnlyOpen = isOnlyOpen;
            Activator = new ViewModelActivator();
            this.WhenActivated(d =>
            {
                onStarted();
            });
            ListLayoutRefreshCommand = ReactiveCommand.Create(() =>
            {
                loadMore(true);
            });
            ListScrolledCommand = ReactiveCommand.Create(() =>
            {
                loadMore(false);
            });
            IsToolbarDrawerVisible = true;
            IsToolbarBackButtonVisible = false;
            var isOnlyOpenObservable = this.WhenAnyValue(x => x.IsOnlyOpen).Select(x => x.HasValue && x.Value);
            isOnlyOpenObservable.Select(x => App.Current.TranslateEngine.GetString(x ? "Current orders" : "Order history")).BindTo(this, x => x.ToolbarTitle);
            isOnlyOpenObservable.Select(x => x ? Resource.Drawable.ic_timelapse : Resource.Drawable.ic_history).BindTo(this, x => x.ToolbarLogoResource);
            // These bindings attach only if a drawer exists at construction;
            // onDrawerViewModelChanged sets the same buttons when a drawer is assigned later.
            if (DrawerViewModel != null)
            {
                isOnlyOpenObservable.Select(x => !x).BindTo(DrawerViewModel, x => x.IsButtonCurrentOrdersVisible);
                isOnlyOpenObservable.BindTo(DrawerViewModel, x => x.IsButtonOrderHistoryVisible);
            }

        }

        private void onStarted()
        {
            if (wasStarted)
            {
                return;
            }
            wasStarted = true;
            IsTextNoDataVisible = false;
            IsListVisible = false;
            // The refresh spinner serves as the indicator on this first load, because
            // loadMore(true) keeps the progress row hidden.
            IsListLayoutRefreshing = true;
            loadMore(true);
        }


        protected override void onDrawerViewModelChanged()
        {
            base.onDrawerViewModelChanged();
            var drawerViewModel = DrawerViewModel;
            if (drawerViewModel == null)
            {
                return;
            }
            drawerViewModel.IsButtonNewOrderVisible = true;
            // Showing open orders exposes the history button and hides current orders; a null
            // filter gives the same buttons as history.
            drawerViewModel.IsButtonOrderHistoryVisible = _isOnlyOpen.HasValue && _isOnlyOpen.Value;
            drawerViewModel.IsButtonCurrentOrdersVisible = !drawerViewModel.IsButtonOrderHistoryVisible;
            drawerViewModel.IsButtonPaymentMethodVisible = true;
            drawerViewModel.IsButtonChangeAccountVisible = true;
        }

        /// <summary>
        /// This is the marker row for scroll loads; it is told apart from orders only by not being
        /// an OrderItemViewModel.
        /// </summary>
        private class ProgressItemViewModel : ReactiveObject, IItemViewModel
        {
        }


        private async void loadMore(Boolean doClear)
        {
            IsLoadingItemVisible = !doClear;
            IsLoading = true;
            // The snapshot of order rows is taken before any removal, and its count is the next
            // page's offset: 23 loaded rows request offset 23 with limit 10.
            var loadedItems = _itemCollection.Where(item => item is OrderItemViewModel).ToList();
            if (doClear && loadedItems.Any())
            {
                foreach (var item in loadedItems)
                {
                    _itemCollection.Remove(item);
                }
            }
            // Each call tags itself with a fresh id, and a reply is applied only if no later call
            // has replaced requestGuid, so a slower earlier response cannot add its rows.
            var guid = Guid.NewGuid();
            var task = App.Current.Configuration.OrderApi.GetOrderList(doClear ? 0 : loadedItems.Count, requestLimit, IsOnlyOpen, null);
            if (task == null)
            {
                // With no request started, a refresh shows the no-data text, while a scroll load
                // only stops the indicators and keeps the rows.
                if (doClear)
                {
                    IsTextNoDataVisible = true;
                    IsListVisible = false;
                }
                IsLoading = false;
                IsListLayoutRefreshing = false;
                requestGuid = Guid.Empty;
                return;
            }
            requestGuid = guid;
            var result = await task;
            Views.Utilities.RunOnUiThread(() =>
            {
                if (!guid.Equals(requestGuid))
                {
                    return;
                }
                requestGuid = Guid.Empty;
                IsLoading = false;
                IsListLayoutRefreshing = false;
                // A missing order list counts as empty, so the indicators still stop and the
                // no-data text appears if nothing was loaded before.
                var orderList = result.OrderList?.ToList() ?? new List<ClientOrderListResultItem>();
                foreach (var order in orderList)
                {
                    _itemCollection.Add(new OrderItemViewModel(order));
                }
                // A full page of ten leaves more possible, while fewer marks the end.
                HasMore = orderList.Count >= requestLimit;
                ShowError(result);
                // Visibility follows the whole collection, so earlier pages keep the list shown
                // even when this page is empty.
                IsListVisible = _itemCollection.Any();
                IsTextNoDataVisible = !IsListVisible;
            });
        }
        private Guid requestGuid = Guid.Empty;

        private void updateLoadingItemVisibility()
        {
            // Non-order items are progress rows; one is added only when none exists, and all are
            // removed when either flag turns false.
            var otherItems = _itemCollection.Where(item => !(item is OrderItemViewModel)).ToList();
            if (_isLoading && _isLoadingItemVisible)
            {
                if (!otherItems.Any())
                {
                    _itemCollection.Add(new ProgressItemViewModel());
                }
            }
            else
            {
                if (otherItems.Any())
                {
                    foreach (var item in otherItems)
                    {
                        _itemCollection.Remove(item);
                    }
                }
            }
        }

        private void onItemSelected(IItemViewModel viewModel)
        {
            (viewModel as OrderItemViewModel)?.Model?.Apply(async (order) =>
            {
                Boolean openStatusView;
                // A set filter decides the screen: the history list opens the status view and the
                // open list opens the main view. With no filter, only orders that have an id and a
                // closed status open the status view.
                if (_isOnlyOpen.HasValue)
                {
                    openStatusView = !_isOnlyOpen.Value;
                }
                else
                {
                    openStatusView = !String.IsNullOrEmpty(order.Id) && order.StatusResult != null && order.StatusResult.IsClosed;
                }
                // The chosen order is stored on the app before either screen is shown.
                App.Current.Order = order;
                if (openStatusView)
                {
                    await Views.Utilities.ShowViewForResult<StatusView, StatusViewViewModel, Boolean?>(new StatusViewViewModel
                    {
                        IsHistory = true,
                        StatusResult = order.StatusResult
                    }, 10, (App.Current as App).FindActivity(this));
                }
                else
                {
                    await Views.Utilities.ShowViewForResult<MainView, MainViewViewModel, Int32?>(new MainViewViewModel
                    {
                        IsHistory = true,
                        StatusResult = order.StatusResult
                    }, 0, (App.Current as App).FindActivity(this));
                }
            });
        }
    }
}
