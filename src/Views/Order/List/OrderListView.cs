/*
 * Shows the order history as a paged, pull-to-refresh list in which each row is an order with
 * status, time, route points, cost, payment method and car, and any item that is not an order is
 * drawn as a progress row. Views are looked up after inflation, the list adapter is created once
 * both the RecyclerView and the view model exist, and bindings are attached on activation and
 * disposed with it. Scrolling close to the end asks the view model for more items. Row holders are
 * recycled, so each one rebinds to the item view model it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Support.V7.Widget;
using Android.Support.V4.Widget;
using DynamicData.Binding;
using CalveVia.Client.ViewModels.Order;
using CalveVia.Client.Common;
using CalveVia.Client.ViewModels.Order.List;
using ReactiveUI;
using ua.com.calvevia.online;
using ua.com.calvevia.online.ui;
using ua.com.calvevia.online.ui.Payment;
using Android.Content;
using Android.Views;

namespace CalveVia.Client.Views.Order.List
{
    [Activity(
        Label = "@string/calvevia.order_history",
        Theme = "@style/CalveViaTheme.Default",
        ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait,
        WindowSoftInputMode = SoftInput.AdjustPan)]
    public partial class OrderListView: BaseDraweredView<OrderListViewViewModel>
    {
        /// <summary>
        /// Shown when the view model reports no orders; null if the layout lacks the id.
        /// </summary>
        private TextView textViewNoData;
        /// <summary>
        /// Hosts the list and the pull-to-refresh spinner; the list itself is looked up inside it.
        /// </summary>
        private SwipeRefreshLayout listRefreshLayout;
        private RecyclerView recyclerView;
        /// <summary>
        /// Created at most once, by setRecyclerViewAdapter, and kept for the life of the activity.
        /// </summary>
        private ItemAdapter recyclerViewAdapter;

        protected override int? InflateResourceId => Resource.Layout.order_list_view;
        
        protected override void OnAfterInflate()
        {
            base.OnAfterInflate();
            
            textViewNoData = FindViewById<TextView>(Resource.Id.text_view_no_data);
            listRefreshLayout = FindViewById<SwipeRefreshLayout>(Resource.Id.list_layout);
            // Without the refresh layout neither the list nor its adapter is set up, and scroll
            // paging never starts.
            if(listRefreshLayout != null)
            {
                recyclerView = listRefreshLayout.FindViewById<RecyclerView>(Android.Resource.Id.List);
                if(recyclerView != null)
                    recyclerView.ScrollChange += onRecyclerViewScrollChange;
                // Runs here and again in onViewModelChanged, because either the view or the view
                // model may arrive second; the guards inside make only the call that finds both
                // build the adapter.
                setRecyclerViewAdapter();
            }
        }

        protected override void OnWhenActivated(CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);
            
            // Text No Data
            this.OneWayBind(ViewModel, x => x.IsTextNoDataVisible, x => x.textViewNoData.Visibility, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);

            // Recycler View
            this.OneWayBind(ViewModel, x => x.IsListVisible, x => x.recyclerView.Visibility, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            
            // Order List Refreshing
            var listRefreshLayout_RefreshEvent = Observable.FromEventPattern(
                handler => this.listRefreshLayout.Refresh += handler, 
                handler => this.listRefreshLayout.Refresh -= handler);
            // Each subscription to the FromEventPattern observable attaches its own Refresh
            // handler, so a single pull both copies the spinner state into the view model and runs
            // the refresh command.
            listRefreshLayout_RefreshEvent
                .Select(x => listRefreshLayout.Refreshing)
                .BindTo(ViewModel, x => x.IsListLayoutRefreshing)
                .DisposeWith(disposables);
            listRefreshLayout_RefreshEvent.Select(x => Unit.Default)
                .InvokeCommand(ViewModel.ListLayoutRefreshCommand)
                .DisposeWith(disposables);
            // Two-way, so the view model can stop the spinner by setting IsListLayoutRefreshing to
            // false once loading ends.
            this.Bind(ViewModel, x => x.IsListLayoutRefreshing, x => x.listRefreshLayout.Refreshing)
                .DisposeWith(disposables);
        }

        protected override void onViewModelChanged()
        {
            base.onViewModelChanged();
            setRecyclerViewAdapter();
        }

        private void setRecyclerViewAdapter()
        {
            // Returning when an adapter already exists keeps a second view model change from
            // replacing the adapter bound to the first view model.
            if(ViewModel == null || recyclerView == null || recyclerViewAdapter != null)
                return;
            
            recyclerViewAdapter = new ItemAdapter(ViewModel);
            recyclerView.HasFixedSize = true;
            // The layout manager must be a LinearLayoutManager, because the scroll handler reads
            // the last visible position from it and does nothing otherwise.
            var layoutManager = new LinearLayoutManager(this);
            recyclerView.SetLayoutManager(layoutManager);
            recyclerView.SetAdapter(recyclerViewAdapter);
        }

        /// <summary>
        /// Triggers paging when the last visible row is within three of the end. With 20 loaded
        /// items: last visible index 16 gives 20 &gt; 19 and returns; index 17 gives 20 &gt; 20
        /// false, so more items are requested.
        /// </summary>
        private void onRecyclerViewScrollChange(object sender, View.ScrollChangeEventArgs e)
        {
            var layoutManager = recyclerView.GetLayoutManager() as LinearLayoutManager;
            if(layoutManager == null)
                return;
            
            var itemCount = layoutManager.ItemCount; // all loaded items count.
            var lastVisibleIndex = layoutManager.FindLastVisibleItemPosition(); // last visible item index.

            // IsLoading and HasMore stop repeated scroll events from starting a second load or
            // asking again after the end.
            if(ViewModel == null
               || ViewModel.IsLoading // list is not loading.
               || !ViewModel.HasMore // has more items to scroll.
               || itemCount > lastVisibleIndex + 3)
                return;

            // Posting defers the command to the UI queue instead of running it inside the scroll
            // callback; Subscribe is what makes the command execute.
            recyclerView?.Post(() => ViewModel.ListScrolledCommand.Execute().Subscribe());
        }
        
        private partial class ItemAdapter: BaseSelectableRecyclerViewAdapter<OrderListViewViewModel, IItemViewModel, ItemViewHolder>
        {
            /// <summary>
            /// The base adapter follows the change set of ItemCollection and the view model's
            /// SelectedItem, while the same collection is kept here to choose row types by
            /// position.
            /// </summary>
            public ItemAdapter(OrderListViewViewModel viewModel) : base(viewModel.ItemCollection.ToObservableChangeSet(), viewModel, x => x.SelectedItem) => itemCollection = viewModel.ItemCollection;


            protected override int InflateResourceId => Resource.Layout.order_list_item;

            protected override RecyclerView.ViewHolder OnCreateViewHolder(View view)
            {
                return new ItemViewHolder(this, view);
            }
            
            /// <summary>
            /// Must differ from any type base.GetItemViewType returns for order rows, or those rows
            /// would get the progress holder.
            /// </summary>
            private const int VIEW_TYPE_PROGRESS = 1;
            private ICollection<IItemViewModel> itemCollection;

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                if(viewType == VIEW_TYPE_PROGRESS)
                {
                    // attachToRoot is false because the RecyclerView adds the row view itself; the
                    // parent is passed only so layout parameters resolve.
                    var view = LayoutInflater.From(parent.Context.GetContext())
                        .Inflate(Resource.Layout.order_list_horizontal_progress, parent, false);
                    return new ProgressViewHolder(this, view);
                }

                return base.OnCreateViewHolder(parent, viewType);
            }

            public override int GetItemViewType(int position)
            {
                // A position outside the collection, or a null collection, yields null, which is
                // not an OrderItemViewModel and so also becomes a progress row.
                var itemViewModel = itemCollection?.ElementAtOrDefault(position);
                if(!(itemViewModel is OrderItemViewModel))
                   return VIEW_TYPE_PROGRESS;
                return base.GetItemViewType(position);
            }
        }

        /// <summary>
        /// Holds the progress row, which needs no child views and no bindings.
        /// </summary>
        private class ProgressViewHolder: BaseRecyclerViewViewHolder<ItemAdapter, IItemViewModel>
        {
            public ProgressViewHolder(ItemAdapter adapter, View view): base(adapter, view)
            {
            }

            protected override void OnCreateView(View view)
            {
            }
        }
        
        /// <summary>
        /// Any field below stays null when the row layout lacks the matching id; the bindings in
        /// onViewModelChanged target these fields.
        /// </summary>
        private class ItemViewHolder: BaseSelectableRecyclerViewViewHolder<ItemAdapter, OrderListViewViewModel, IItemViewModel>
        {
            public PointTextView IconStatus;
            public TextView TextStatus;
            public TextView TextDatetime;
            public TextView TextRouteEmpty;
            public RecyclerView RecyclerView;
            public PointItemAdapter<OrderListViewViewModel> RecyclerViewAdapter;
            public TextView TextCostPaymentMethod;
            public ImageView IconCostPaymentMethod;
            public View LayoutCostValue;
            public TextView TextCost;
            public TextView TextCurrency;
            public View LayoutBottom;
            public TextView TextCar;
            
            public ItemViewHolder(ItemAdapter adapter, View view): base(adapter, view)
            {
            }

            protected override void OnCreateView(View itemView)
            {
                // Lookups are nested, so a missing container skips all the views inside it while
                // the rest of the row is still found.
                if(itemView.FindViewById(Resource.Id.layout_top) is View layoutTop)
                {
                    // Status
                    if(layoutTop.FindViewById(Resource.Id.layout_order_status_body) is View layoutStatusBody)
                    {
                        IconStatus = layoutStatusBody.FindViewById<PointTextView>(Android.Resource.Id.Icon);
                        if(IconStatus != null)
                            IconStatus.HasTextColorStroke = false;
                        
                        TextStatus = layoutStatusBody.FindViewById<TextView>(Android.Resource.Id.Text1);
                    }
                    
                    // Datetime
                    if(layoutTop.FindViewById(Resource.Id.layout_datetime) is View layoutDatetime)
                    {
                        TextDatetime = layoutDatetime.FindViewById<TextView>(Android.Resource.Id.Text1);
                    }
                }
                
                // Route points
                if(itemView.FindViewById(Resource.Id.layout_points) is View layoutPoints)
                {
                    // Empty text view
                    TextRouteEmpty = layoutPoints.FindViewById<TextView>(Android.Resource.Id.Text1);
                    // Recycler view
                    RecyclerView = layoutPoints.FindViewById<RecyclerView>(Android.Resource.Id.List);
                }

                if(itemView.FindViewById(Resource.Id.layout_cost_payment_method) is View layoutCostPaymentMethod)
                {
                    if(layoutCostPaymentMethod.FindViewById(Resource.Id.layout_cost_payment_method_body) is View layoutCostPaymentMethodBody)
                    {
                        // Icon of Cost Payment Method.
                        IconCostPaymentMethod = layoutCostPaymentMethodBody.FindViewById<ImageView>(Android.Resource.Id.Icon);
                        TextCostPaymentMethod = layoutCostPaymentMethodBody.FindViewById<TextView>(Android.Resource.Id.Text1);
                    }
                
                    if(layoutCostPaymentMethod.FindViewById(Resource.Id.layout_cost_value) is View layoutCostValue)
                    {
                        // Text View of Cost to value number.
                        LayoutCostValue = layoutCostValue;
                        TextCost = layoutCostValue.FindViewById<TextView>(Android.Resource.Id.Text1);
                        TextCurrency = layoutCostValue.FindViewById<TextView>(Android.Resource.Id.Text2);
                    }
                }
                
                // Bottom
                if(itemView.FindViewById(Resource.Id.layout_bottom) is View layoutBottom)
                {
                    LayoutBottom = layoutBottom;
                    if(layoutBottom.FindViewById(Resource.Id.layout_car) is View layoutCar)
                        TextCar = layoutCar.FindViewById<TextView>(Android.Resource.Id.Text1);
                }
            }
            
            /// <summary>
            /// The holder is recycled for another order, so the point adapter is dropped and the
            /// next item builds one over its own PointItemCollection.
            /// </summary>
            protected override void onViewModelChanging()
            {
                base.onViewModelChanging();
                
                RecyclerViewAdapter = null;
            }

            protected override void onViewModelChanged()
            {
                base.onViewModelChanged();
                // Progress items and any other item types get no bindings; everything bound here
                // is disposed through BindingDisposable when the holder's view model changes.
                if(ViewModel is OrderItemViewModel viewModel)
                {
                    // Status
                    this.OneWayBind(viewModel, x => x.StatusText, x => x.TextStatus.Text)
                        .DisposeWith(BindingDisposable);
                    this.OneWayBind(viewModel, x => x.IsStatusIconVisible, x => x.IconStatus.Visibility, BooleanToViewStatesTypeConverter.Default)
                        .DisposeWith(BindingDisposable);
                    // StatusColor is cast to an Android color and painted as the icon's
                    // background; this is a plain subscription, so it assumes IconStatus was
                    // found.
                    viewModel.WhenAnyValue(x => x.StatusColor).Subscribe(x => IconStatus.SetBackgroundColor((Android.Graphics.Color)x)).DisposeWith(BindingDisposable);
                    
                    // Datetime
                    this.OneWayBind(viewModel, x => x.DatetimeText, x => x.TextDatetime.Text)
                        .DisposeWith(BindingDisposable);
                    
                    // Route Points
                    this.OneWayBind(viewModel, x => x.IsTextRouteEmptyVisible, x => x.TextRouteEmpty.Visibility, BooleanToViewStatesTypeConverter.Default)
                        .DisposeWith(BindingDisposable);
                    // The same observable feeds two subscribers: one drives the list's visibility,
                    // the other attaches or detaches the point adapter.
                    var isPointListVisible = viewModel.WhenAnyValue(x => x.IsPointListVisible);
                    isPointListVisible.BindTo(this, x => x.RecyclerView.Visibility, BooleanToViewStatesTypeConverter.Default)
                        .DisposeWith(BindingDisposable);
                    // Skips everything when the row layout has no point list, so neither the
                    // visibility nor the adapter code dereferences a missing view.
                    isPointListVisible.Where(x => RecyclerView != null)
                        .Subscribe(x =>
                        {
                            if(x && viewModel.PointItemCollection != null)
                            {
                                if(RecyclerViewAdapter == null)
                                {
                                    RecyclerViewAdapter = new PointItemAdapter<OrderListViewViewModel>(
                                        viewModel.PointItemCollection.ToObservableChangeSet(), null, null, PointViewModelTypeEnum.OrderList);
                                    RecyclerView.HasFixedSize = true;
                                    // A recycled RecyclerView keeps its layout manager, so one is
                                    // created only the first time.
                                    if(RecyclerView.GetLayoutManager() == null)
                                    {
                                        var layoutManager = new LinearLayoutManager(View.Context);
                                        RecyclerView.SetLayoutManager(layoutManager);
                                    }

                                    RecyclerView.SetAdapter(RecyclerViewAdapter);
                                }
                            }
                            else if(RecyclerView.GetAdapter() != null)
                            {
                                // Detaching the adapter when the list is hidden or has no points
                                // keeps a previous order's points from staying attached to a
                                // recycled row.
                                RecyclerView.SetAdapter(null);
                            }
                        })
                        .DisposeWith(BindingDisposable);
                    
                    // Payment method
                    viewModel.WhenAnyValue(x => x.PaymentMethod.Text)
                        .BindTo(this, x => x.TextCostPaymentMethod.Text)
                        .DisposeWith(BindingDisposable);
                    // Both image values are combined so the icon is set again whenever either one
                    // changes.
                    viewModel
                        .WhenAnyValue(x => x.PaymentMethod.ImageResource, x => x.PaymentMethod.IsStandardImageResource,
                            (imageResource, isStandard) => (imageResource, isStandard))
                        .Subscribe(x => MethodFragment.SetImageViewResource(IconCostPaymentMethod, x.imageResource, x.isStandard))
                        .DisposeWith(BindingDisposable);
                    
                    // Cost
                    this.OneWayBind(viewModel, x => x.CostText, x => x.TextCost.Text)
                        .DisposeWith(BindingDisposable);
                    this.OneWayBind(viewModel, x => x.CurrencyText, x => x.TextCurrency.Text)
                        .DisposeWith(BindingDisposable);
                    this.OneWayBind(viewModel, x => x.IsLayoutCostVisible, x => x.LayoutCostValue.Visibility, BooleanToViewStatesTypeConverter.Default)
                        .DisposeWith(BindingDisposable);
                    
                    // Layout Bottom
                    this.OneWayBind(viewModel, x => x.IsLayoutBottomVisible, x => x.LayoutBottom.Visibility, BooleanToViewStatesTypeConverter.Default)
                        .DisposeWith(BindingDisposable);
                    
                    // Car
                    this.OneWayBind(viewModel, x => x.CarText, x => x.TextCar.Text)
                        .DisposeWith(BindingDisposable);
                }
            }
        }
    }
}
