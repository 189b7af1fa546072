/*
 * Runs an Android screen that shows one order's status, cost, car, serve time, route points,
 * parameters, notes and idle time over a Google map, with action buttons below and a rating modal.
 * OnAfterInflate finds each view under its parent container and stores it in a field.
 * OnWhenActivated binds those fields to the view model's properties and commands through
 * ReactiveUI, and each binding ends with the activation. The map arrives asynchronously in
 * OnMapReady, and the view model can arrive before or after it, so map bindings are attached from
 * whichever of the two comes second. Map padding is recomputed from the sizes of the top scroll
 * view and the bottom bar whenever either is laid out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using Android.Annotation;
using Android.Content;
using Android.Graphics;
using Android.Support.V7.Graphics.Drawable;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.AndroidSupport;
using CalveVia.Client.Common;
using CalveVia.Client.Models.Order;
using CalveVia.Client.ViewModels.Order;
using CalveVia.Client.Views.Geo;
using CalveVia.Client.Views.Payment;
using ua.com.calvevia.online.ui;
using ua.com.calvevia.online.ui.Payment;

namespace CalveVia.Client.Views.Order
{
    /// <summary>
    /// Portrait-only activity. AdjustResize makes the window resize when the soft keyboard opens,
    /// for example while the rating comment is being typed.
    /// </summary>
    [Activity(Label = "@string/calvevia.status.status",
        Theme = "@style/CalveViaTheme.Map",
        ScreenOrientation = ScreenOrientation.Portrait,
        WindowSoftInputMode = SoftInput.AdjustResize)]
    public class StatusView :
        BaseLocationEnabledView<StatusViewViewModel>,
        IViewForResult<StatusViewViewModel, bool?>,
        IDraweredView<StatusViewViewModel>,
        global::Android.Gms.Maps.IOnMapReadyCallback
    {
        public const int REQUEST_CODE = 10;

        // View's region (top)
        View layoutTop;
        /// <summary>
        /// Holds the order details. Its layout passes trigger updateMapPadding, and its size gives
        /// the map's top padding.
        /// </summary>
        View scrollView;
        /// <summary>
        /// textViewStatusLabel is visible only while IsDropDown is true, and the other section
        /// labels follow the same rule.
        /// </summary>
        View layoutStatus, textViewStatusLabel;
        /// <summary>
        /// Status marker whose background is repainted from StatusColor. Its text stroke is turned
        /// off right after it is found.
        /// </summary>
        PointTextView iconStatus;
        TextView textViewStatus;
        View layoutCost;
        ImageView imageViewCostPaymentMethod;
        TextView textViewCostPaymentMethod;
        /// <summary>
        /// Only the currency-and-amount part of the cost row. IsLayoutCostVisible hides this part,
        /// while the payment method above it stays shown.
        /// </summary>
        View layoutCostValue;
        TextView textViewCostCurrency, textViewCost;
        View layoutCarData;
        View textViewCarDataLabel;
        TextView textViewCarData;
        View layoutServe;
        View textViewServeLabel;
        TextView textViewServe;
        View layoutRoute;
        View textViewRouteLabel;
        TextView textViewRouteEmpty;
        RecyclerView recyclerViewPoints;
        /// <summary>
        /// Replaced with a new adapter each time the view model publishes a new
        /// PointItemCollection.
        /// </summary>
        PointItemAdapter<StatusViewViewModel> recyclerViewPointsAdapter;
        View layoutDatetime;
        TextView textViewDatetime;
        View layoutCarType;
        ImageView imageViewCarType;
        TextView textViewCarType;
        View layoutParameters;
        TextView textViewParameters;
        /// <summary>
        /// Container of layoutParametersImages. IsLayoutParametersContainerVisible controls its
        /// visibility separately from the whole layoutParameters row.
        /// </summary>
        View layoutContainerParametersImages;
        OrderParameterLayout layoutParametersImages;
        View layoutNotes;
        TextView textViewNotes;
        View layoutIdleTime;
        TextView textViewIdleTime;
        /// <summary>
        /// Expand and collapse buttons. The binding is crossed: buttonDropDown is shown while
        /// IsDropUp is true, and buttonDropUp while IsDropDown is true.
        /// </summary>
        View buttonDropDown, buttonDropUp;

        // MapView's additional region (of the top)
        Collection<global::Android.Gms.Maps.Model.Marker> mapPinCollection = new Collection<global::Android.Gms.Maps.Model.Marker>();
        /// <summary>
        /// Polylines currently drawn on the map. They are kept in step with the view model's
        /// MapLineCollection in the same way.
        /// </summary>
        Collection<global::Android.Gms.Maps.Model.Polyline> mapLineCollection = new Collection<global::Android.Gms.Maps.Model.Polyline>();

        // View's region (bottom)
        View layoutBottom;
        /// <summary>
        /// Each bottom button gets its visibility from its own view model flag and its click from
        /// its own command.
        /// </summary>
        View buttonRepeatOrder, buttonCallDriver, buttonCancel, buttonFinish;

        // View's region (modal)
        View layoutModal;
        /// <summary>
        /// ratingBar and editTextComment sit in layoutModal. The star count, step size and value
        /// come from the view model, and user changes go back through RatingChangedCommand.
        /// </summary>
        RatingBar ratingBar;
        EditText editTextComment;

        // MapFragment & mapView
        protected override int GoogleApiClientId { get { return 3; } }
        /// <summary>
        /// Layout resource that the base class inflates before it calls OnAfterInflate.
        /// </summary>
        protected override int? InflateResourceId { get { return Resource.Layout.order_status; } }
        /// <summary>
        /// The fragment is found in OnAfterInflate and asked for its map there. map stays null
        /// until OnMapReady runs, and updateMapPadding and onViewModelChanged both check it.
        /// </summary>
        global::Android.Gms.Maps.SupportMapFragment mapFragment;
        global::Android.Gms.Maps.GoogleMap map;

        /// <summary>
        /// Drawer members that the DefaultDrawered* helper calls read and update.
        /// </summary>
        public DrawerLayout DrawerLayout { get; set; }
        public ActionBarDrawerToggle DrawerToggle { get; set; }
        public ua.com.calvevia.online.ui.Drawer Drawer { get; set; }
        /// <summary>
        /// Backing field that the shared SetToolbarDrawerVisible helper updates by reference. The
        /// helper also receives a setter for the base back-button property and the stored
        /// back-button value.
        /// </summary>
        bool isToolbarDrawerVisible;
        public bool IsToolbarDrawerVisible { get { return isToolbarDrawerVisible; } set { this.SetToolbarDrawerVisible(value, ref isToolbarDrawerVisible, baseValue => base.IsToolbarBackButtonVisible = baseValue, toolbarBackButtonVisibleValue); } }
        /// <summary>
        /// The back-button visibility the screen asked for, kept apart from the base value so that
        /// drawer handling can change the base value without losing it.
        /// </summary>
        bool toolbarBackButtonVisibleValue;
        public override bool IsToolbarBackButtonVisible
        {
            // True only when the base property and the stored value are both true. For example,
            // base true and stored false gives false.
            get { return base.IsToolbarBackButtonVisible && toolbarBackButtonVisibleValue; }
            set { this.DefaultDraweredViewSetToolbarBackButtonVisible(value, baseValue => base.IsToolbarBackButtonVisible = baseValue, ref toolbarBackButtonVisibleValue); }
        }

        /// <summary>
        /// Each lookup runs inside its parent's null check. If a container is missing, its field
        /// and every child field under it stay null.
        /// </summary>
        protected override void OnAfterInflate()
        {
            base.OnAfterInflate();

            // Lets the drawer helper set up its own views before this screen resolves its fields.
            this.DefaultDraweredViewOnAfterInflate();

            if ((layoutTop = this.FindViewById(Resource.Id.layoutTop)) != null)
            {
                if ((scrollView = layoutTop.FindViewById(Resource.Id.scrollView)) != null)
                {
                    // Each layout pass of the details may change their height, so the map padding
                    // is recomputed then.
                    if(scrollView.ViewTreeObserver != null)
                        scrollView.ViewTreeObserver.GlobalLayout += (o, e) => updateMapPadding();

                    if ((layoutStatus = scrollView.FindViewById(Resource.Id.layoutStatus)) != null)
                    {
                        // The status row uses the platform ids Text1, Icon and Text2 for its
                        // label, marker and value, as most rows below also do.
                        textViewStatusLabel = layoutStatus.FindViewById(Android.Resource.Id.Text1);
                        if ((iconStatus = layoutStatus.FindViewById<PointTextView>(Android.Resource.Id.Icon)) != null) iconStatus.HasTextColorStroke = false;
                        textViewStatus = layoutStatus.FindViewById<TextView>(Android.Resource.Id.Text2);
                    }
                    if ((layoutCost = scrollView.FindViewById(Resource.Id.layoutCost)) != null)
                    {
                        imageViewCostPaymentMethod = layoutCost.FindViewById<ImageView>(Android.Resource.Id.Icon);
                        // The payment method caption is a nested container whose Text2 child shows
                        // the method name.
                        var layoutCostPaymentMethodCaption = layoutCost.FindViewById(Resource.Id.textViewCostPaymentMethodCaption);
                        if (layoutCostPaymentMethodCaption != null)
                        {
                            textViewCostPaymentMethod = layoutCostPaymentMethodCaption.FindViewById<TextView>(Android.Resource.Id.Text2);
                        }
                        // The Content child groups the currency (Text1) and the amount (Text2).
                        if ((layoutCostValue = layoutCost.FindViewById(Android.Resource.Id.Content)) != null)
                        {
                            textViewCostCurrency = layoutCostValue.FindViewById<TextView>(Android.Resource.Id.Text1);
                            textViewCost = layoutCostValue.FindViewById<TextView>(Android.Resource.Id.Text2);
                        }
                    }
                    if ((layoutCarData = scrollView.FindViewById(Resource.Id.layoutCarData)) != null)
                    {
                        textViewCarDataLabel = layoutCarData.FindViewById(Android.Resource.Id.Text1);
                        textViewCarData = layoutCarData.FindViewById<TextView>(Android.Resource.Id.Text2);
                    }
                    if ((layoutServe = scrollView.FindViewById(Resource.Id.layoutServe)) != null)
                    {
                        textViewServeLabel = layoutServe.FindViewById(Android.Resource.Id.Text1);
                        textViewServe = layoutServe.FindViewById<TextView>(Android.Resource.Id.Text2);
                    }

                    if ((layoutRoute = scrollView.FindViewById(Resource.Id.layoutRoute)) != null)
                    {
                        textViewRouteLabel = layoutRoute.FindViewById(Android.Resource.Id.Text1);
                        var layoutPoints = layoutRoute.FindViewById(Resource.Id.layoutPoints);
                        if (layoutPoints != null)
                        {
                            // Inside layoutPoints, Text1 is the message for an empty route and
                            // List is the recycler of route points.
                            textViewRouteEmpty = layoutPoints.FindViewById<TextView>(Android.Resource.Id.Text1);
                            recyclerViewPoints = layoutPoints.FindViewById<RecyclerView>(Android.Resource.Id.List);
                        }
                    }
                    if ((layoutDatetime = scrollView.FindViewById(Resource.Id.layoutDatetime)) != null)
                    {
                        textViewDatetime = layoutDatetime.FindViewById<TextView>(Android.Resource.Id.Text2);
                    }

                    if ((layoutCarType = scrollView.FindViewById(Resource.Id.layoutCarType)) != null)
                    {
                        imageViewCarType = layoutCarType.FindViewById<ImageView>(Android.Resource.Id.Icon);
                        textViewCarType = layoutCarType.FindViewById<TextView>(Android.Resource.Id.Text2);
                    }
                    if ((layoutParameters = scrollView.FindViewById(Resource.Id.layoutParameters)) != null)
                    {
                        if ((layoutContainerParametersImages = layoutParameters.FindViewById(Android.Resource.Id.ListContainer)) != null)
                        {
                            // textViewParameters is looked up only when both the image container
                            // and its OrderParameterLayout are found. Otherwise it stays null,
                            // even though it is searched for in layoutParameters.
                            if((layoutParametersImages = layoutContainerParametersImages.FindViewById<OrderParameterLayout>(Android.Resource.Id.List)) != null)
                            {
                                textViewParameters = layoutParameters.FindViewById<TextView>(Android.Resource.Id.Text2);
                            }
                        }
                    }
                    if ((layoutNotes = scrollView.FindViewById(Resource.Id.layoutNotes)) != null)
                    {
                        textViewNotes = layoutNotes.FindViewById<TextView>(Android.Resource.Id.Text2);
                    }

                    if ((layoutIdleTime = scrollView.FindViewById(Resource.Id.layoutIdleTime)) != null)
                    {
                        textViewIdleTime = layoutIdleTime.FindViewById<TextView>(Android.Resource.Id.Text2);
                    }
                }

                // The expand and collapse buttons live in layoutTop, outside the scroll view, and
                // each gets a ripple effect.
                if ((buttonDropDown = layoutTop.FindViewById(Resource.Id.buttonDropDown)) != null)
                {
                    global::ua.com.calvevia.online.ui.ImageButton.AddRippleEffectToView(buttonDropDown);
                }
                if ((buttonDropUp = layoutTop.FindViewById(Resource.Id.buttonDropUp)) != null)
                {
                    global::ua.com.calvevia.online.ui.ImageButton.AddRippleEffectToView(buttonDropUp);
                }
            }

            if ((layoutBottom = this.FindViewById(Resource.Id.layoutBottom)) != null)
            {
                // Changes to the bottom bar's size also change the map's bottom padding.
                layoutBottom.ViewTreeObserver.GlobalLayout += (o, e) => updateMapPadding();

                buttonRepeatOrder = layoutBottom.FindViewById(Resource.Id.buttonRepeatOrder);
                buttonCallDriver = layoutBottom.FindViewById(Resource.Id.buttonCallDriver);
                buttonCancel = layoutBottom.FindViewById(Resource.Id.buttonCancel);
                buttonFinish = layoutBottom.FindViewById(Resource.Id.buttonFinish);
            }

            if ((layoutModal = this.FindViewById(Resource.Id.layoutModal)) != null)
            {
                ratingBar = layoutModal.FindViewById<RatingBar>(Resource.Id.ratingBar);
                // The comment field is the modal's InputArea child, and its text is bound two-way
                // in OnWhenActivated.
                editTextComment = layoutModal.FindViewById<EditText>(Android.Resource.Id.InputArea);
            }

            if (SupportFragmentManager != null)
            {
                // Uses the support fragment manager because the map is hosted in a
                // SupportMapFragment.
                mapFragment = SupportFragmentManager.FindFragmentById(Resource.Id.mapFragment) as global::Android.Gms.Maps.SupportMapFragment;
                if (mapFragment != null)
                {
                    // OnMapReady is called back on this activity once the map exists.
                    mapFragment.GetMapAsync(this);
                }
            }
        }

        /// <summary>
        /// Every binding and subscription below is added to disposables, so all of them are
        /// released when the activation ends and created again on the next one.
        /// </summary>
        protected override void OnWhenActivated(CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);

            // Lets the drawer helper add its own bindings to the same activation before this
            // screen adds its own.
            this.DefaultDraweredViewOnWhenActivated(disposables);

            // BooleanToViewStatesTypeConverter.Default turns the view model's booleans into view
            // visibility. Every visibility binding here uses it except the modal's.
            this.OneWayBind(ViewModel, x => x.IsLayoutStatusVisible, x => x.layoutStatus.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.StatusText, x => x.textViewStatus.Text)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsStatusIconVisible, x => x.iconStatus.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            // StatusColor is cast explicitly to an Android Color on every change before it is
            // painted as the marker's background.
            ViewModel.WhenAnyValue(x => x.StatusColor)
                .Subscribe(x => iconStatus.SetBackgroundColor((global::Android.Graphics.Color)x))
                .DisposeWith(disposables);

            // The nested path emits again when PaymentMethod is replaced or when its Text changes.
            ViewModel.WhenAnyValue(x => x.PaymentMethod.Text)
                .BindTo(this, x => x.textViewCostPaymentMethod.Text)
                .DisposeWith(disposables);
            // Both properties are combined into one tuple, so SetImageViewResource always gets a
            // matching image and standard flag whenever either one changes.
            ViewModel.WhenAnyValue(x => x.PaymentMethod.ImageResource, x => x.PaymentMethod.IsStandardImageResource, (imageResource, isStandard) => (imageResource, isStandard))
                .Subscribe(x => MethodFragment.SetImageViewResource(imageViewCostPaymentMethod, x.imageResource, x.isStandard))
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.CurrencyText, x => x.textViewCostCurrency.Text)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.CostText, x => x.textViewCost.Text)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutCostVisible, x => x.layoutCostValue.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);

            // The label text views are shown only in the expanded (IsDropDown) state.
            this.OneWayBind(ViewModel, x => x.IsDropDown, x => x.textViewStatusLabel.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsDropDown, x => x.textViewRouteLabel.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsTextRouteEmptyVisible, x => x.textViewRouteEmpty.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            // Values are skipped while the recycler is missing or the collection is null. Each
            // value that passes builds a new adapter and layout manager.
            ViewModel.WhenAnyValue(x => x.PointItemCollection)
                .Where(x => recyclerViewPoints != null && x != null)
                .Subscribe(x =>
                {
                    // The item type is read from IsDropDown at the moment the collection arrives.
                    // For example, true gives ItemForStatusView and false gives ItemForCreateForm.
                    // A later change to IsDropDown alone does not rebuild the adapter.
                    recyclerViewPointsAdapter = new PointItemAdapter<StatusViewViewModel>(x.ToObservableChangeSet(), null, null, ViewModel.IsDropDown ? PointViewModelTypeEnum.ItemForStatusView : PointViewModelTypeEnum.ItemForCreateForm);
                    // Tells RecyclerView that changes to the adapter's content do not change the
                    // size of the list view itself.
                    recyclerViewPoints.HasFixedSize = true;
                    RecyclerView.LayoutManager recyclerViewPointsLayoutManager = new LinearLayoutManager(this);
                    recyclerViewPoints.SetLayoutManager(recyclerViewPointsLayoutManager);
                    recyclerViewPoints.SetAdapter(recyclerViewPointsAdapter);
                })
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutCarDataVisible, x => x.layoutCarData.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsDropDown, x => x.textViewCarDataLabel.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.CarDataText, x => x.textViewCarData.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutServeVisible, x => x.layoutServe.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsDropDown, x => x.textViewServeLabel.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.ServeDatetimeText, x => x.textViewServe.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutDatetimeVisible, x => x.layoutDatetime.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.DatetimeText, x => x.textViewDatetime.Text)
                .DisposeWith(disposables);

            // The whole car type row depends on IsDropDown, not on a row-specific flag.
            this.OneWayBind(ViewModel, x => x.IsDropDown, x => x.layoutCarType.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            // The car type icon is shown only for a non-default image. The resource is still set
            // on every change through the null-conditional call.
            this.OneWayBind(ViewModel, x => x.CarType.IsImageResourceNonDefault, x => x.imageViewCarType.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            ViewModel.WhenAnyValue(x => x.CarType.ImageResourceOrDefault)
                .Subscribe(x => imageViewCarType?.SetImageResource(x))
                .DisposeWith(disposables);
            ViewModel.WhenAnyValue(x => x.CarType.Text)
                .BindTo(this, x => x.textViewCarType.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutParametersVisible, x => x.layoutParameters.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutParametersContainerVisible, x => x.layoutContainerParametersImages.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsLayoutParametersTextNotSelectedVisible, x => x.textViewParameters.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            // Each new collection replaces the parameter images with the Model values of its
            // items.
            ViewModel.WhenAnyValue(x => x.ParameterItemCollection)
                .Subscribe(x => layoutParametersImages?.Refresh(x.Select(y => y.Model)))
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutNotesVisible, x => x.layoutNotes.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.NotesText, x => x.textViewNotes.Text)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsLayoutIdleTimeVisible, x => x.layoutIdleTime.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IdleTimeText, x => x.textViewIdleTime.Text)
                .DisposeWith(disposables);

            // The expand and collapse buttons are bound crosswise, so only the one that switches
            // to the other state is shown.
            this.OneWayBind(ViewModel, x => x.IsDropUp, x => x.buttonDropDown.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.IsDropDown, x => x.buttonDropUp.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonDropDownClickedCommand, x => x.buttonDropDown)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonDropUpClickedCommand, x => x.buttonDropUp)
                .DisposeWith(disposables);

            // The only binding that uses UseInvisible instead of Default, so the modal gets a
            // different hidden state from the other views.
            this.OneWayBind(ViewModel, x => x.IsLayoutModalVisible, x => x.layoutModal.Visibility, null, BooleanToViewStatesTypeConverter.UseInvisible)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.RatingStarCount, x => x.ratingBar.NumStars)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, x => x.RatingStepSize, x => x.ratingBar.StepSize)
                .DisposeWith(disposables);
            // One-way binding. Setting Rating here raises RatingBarChange too, which is why the
            // subscription below forwards FromUser.
            this.OneWayBind(ViewModel, x => x.Rating, x => x.ratingBar.Rating)
                .DisposeWith(disposables);
            // Turns RatingBarChange events into (FromUser, Rating) tuples for
            // RatingChangedCommand. Null event args are dropped, and FromUser lets the view model
            // tell a touch apart from the programmatic update above.
            Observable.FromEventPattern<EventHandler<RatingBar.RatingBarChangeEventArgs>, RatingBar.RatingBarChangeEventArgs>(handler => ratingBar.RatingBarChange += handler, handler => ratingBar.RatingBarChange -= handler)
                .Select(x => x?.EventArgs)
                .Where(x => x != null)
                .Select(args => (args.FromUser, args.Rating))
                .InvokeCommand(this, x => x.ViewModel.RatingChangedCommand)
                .DisposeWith(disposables);
            // Two-way binding: typed text updates RatingCommentText, and changes in the view model
            // update the field.
            this.Bind(ViewModel, x => x.RatingCommentText, x => x.editTextComment.Text)
                .DisposeWith(disposables);

            // Each change forces the menu to be rebuilt, so OnPrepareOptionsMenu reads the new
            // IsButtonConfirmVisible.
            ViewModel.WhenAnyValue(x => x.IsButtonConfirmVisible).Subscribe(x => InvalidateOptionsMenu()).DisposeWith(disposables);

            // Each bottom button has a visibility flag and a click command. Commands that cannot
            // execute are expected to disable the button through BindCommand.
            this.OneWayBind(ViewModel, x => x.IsButtonRepeatVisible, x => x.buttonRepeatOrder.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonRepeatClickedCommand, x => x.buttonRepeatOrder)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsButtonCallDriverVisible, x => x.buttonCallDriver.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonCallDriverClickedCommand, x => x.buttonCallDriver)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsButtonFinishVisible, x => x.buttonFinish.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonFinishClickedCommand, x => x.buttonFinish)
                .DisposeWith(disposables);

            this.OneWayBind(ViewModel, x => x.IsButtonCancelVisible, x => x.buttonCancel.Visibility, null, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);
            this.BindCommand(ViewModel, x => x.ButtonCancelClickedCommand, x => x.buttonCancel)
                .DisposeWith(disposables);
        }

        // SupportMapFragment hosting
        protected override View LocationPermissionLayout { get { return layoutTop; } }
        /// <summary>
        /// Needs both the map and a view model, and returns at once without a view model. Its
        /// subscriptions go to MainDisposable rather than to an activation's disposables, so they
        /// last across activations.
        /// </summary>
        void bindMapEvents()
        {
            if (ViewModel == null) return;

            // The indexed Select passes a zero-based emission count with each region. The first
            // region reaches ProcessMapRegion with index 0, the next with 1, and so on.
            ViewModel.WhenAnyValue(x => x.MapRegion)
                .Select((region, index) => new { region, index })
                .Subscribe(x => MapView.ProcessMapRegion(mapFragment, map, x.region, x.index, MapView.MAP_DEFAULT_ZOOM))
                .DisposeWith(MainDisposable);

            // Passes the view model's pin and line collections together with the local marker and
            // polyline collections that track what is drawn.
            MapView.ProcessMapItemCollections(this, map, ViewModel.MapPinCollection, mapPinCollection, ViewModel.MapLineCollection, mapLineCollection, MainDisposable);

            // Set after binding so that onViewModelChanged does not bind a second time.
            isMapEventsBound = true;
        }
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Inflates the menu with toolbarActionOk and colors its items to match the toolbar.
            this.MenuInflater.Inflate(Resource.Menu.order_status, menu);
            this.ColorizeToolbarMenu(menu);

            return base.OnCreateOptionsMenu(menu);
        }
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            if (menu != null)
            {
                var toolbarActionConfirm = menu.FindItem(Resource.Id.toolbarActionOk);
                if (toolbarActionConfirm != null)
                {
                    // The confirm action is shown while there is no view model yet, and otherwise
                    // follows IsButtonConfirmVisible.
                    toolbarActionConfirm.SetVisible(ViewModel == null || ViewModel.IsButtonConfirmVisible);
                }
            }

            return base.OnPrepareOptionsMenu(menu);
        }
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.toolbarActionOk:
                    // Execute returns an observable and the command runs only when it is
                    // subscribed. If the view model or the command is null nothing happens, but
                    // the click is still reported as handled.
                    ViewModel?.ButtonConfirmClickedCommand?.Execute()?.Subscribe();
                    return true;
            }

            // Other items, such as the home or drawer toggle, go to the base class.
            return base.OnOptionsItemSelected(item);
        }
        bool isMapEventsBound = false;
        /// <summary>
        /// Runs the drawer and for-result helpers for the new view model. If the map is already
        /// ready, it also attaches the map bindings, which covers a view model that arrives after
        /// OnMapReady.
        /// </summary>
        protected override void onViewModelChanged()
        {
            base.onViewModelChanged();

            this.DefaultDraweredViewOnViewModelChanged();
            this.DefaultViewForResultOnViewModelChanged();

            // SupportMapFragment hosting
            if (!isMapEventsBound && map != null)
            {
                bindMapEvents();
            }
        }

        bool isResultSet;
        /// <summary>
        /// isResultSet is passed by reference so that the shared helper can record on this field
        /// whether a result has been set.
        /// </summary>
        public void SetWindowResult(bool isSuccess, bool? result = null) { this.DefaultViewForResultSetWindowResult(isSuccess, result, ref isResultSet); }
        protected override void OnDestroy()
        {
            // Debug trace of destruction under its own tag.
            CalveVia.Client.Utilities.Debug.WriteLine(this, null, "PTNPNH_STATUS", "OnDestroy");
            base.OnDestroy();
            // Reports an unsuccessful result with a null value after the base teardown. Whether an
            // earlier result takes precedence is decided by the helper through isResultSet.
            SetWindowResult(false);
        }

        protected override void setToolbarTextColor(global::Android.Graphics.Color? value)
        {
            base.setToolbarTextColor(value);
            // Passes the toolbar color on to the drawer, converting between the Android color type
            // and the app's own Color type.
            this.DefaultDraweredViewSetToolbarTextColor((global::CalveVia.Client.Common.Color?)value);
        }

        protected override bool OnBackPressedLocal()
        {
            // The drawer helper gets the back press first. When it reports the press as handled,
            // the base handling is skipped.
            if (this.DefaultDraweredViewOnBackPressed())
                return true;

            return base.OnBackPressedLocal();
        }

        /// <summary>
        /// Does nothing until the map exists. The top padding comes from the scroll view and the
        /// bottom padding from the bottom bar, and the left and right padding are always 0.
        /// </summary>
        void updateMapPadding()
        {
            if (map == null) return;

            var paddingValueTop = MapView.GetPaddingValue(scrollView, true);
            var paddingValueBottom = MapView.GetPaddingValue(layoutBottom, false);
            MapView.UpdateMapPadding(this, layoutBottom, map, 0, paddingValueTop, 0, paddingValueBottom);
        }

        /// <summary>
        /// Runs once the fragment's map is ready, stores it and configures it. Compass, zoom
        /// controls and all gestures are turned on, while the my-location button and layer, indoor
        /// maps, the map toolbar and traffic are turned off.
        /// </summary>
        public void OnMapReady(global::Android.Gms.Maps.GoogleMap googleMap)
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
            // Applies the app's map style before any padding or content is set.
            MapView.UpdateMapStyle(this, map);

            // Applies the padding now, in case the layout passes already ran while map was still
            // null.
            updateMapPadding();

            // Returns early if the view model has not arrived yet. In that case onViewModelChanged
            // binds the map later.
            bindMapEvents();
        }
    }
}
