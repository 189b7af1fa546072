/*
 * Shows an Android dialog for repeating an order, built on a base dialog typed to yield a nullable
 * double. After the layout is inflated it looks up a cost panel (a text field plus down and up
 * arrows) and the repeat and cancel buttons. On activation it binds those views to the view model.
 * The bindings read the fields filled during inflation, so they depend on inflation having run
 * first.
 */
namespace CalveVia.Client.Views.Order
{
    using System.Reactive.Disposables;
    using Android.Text.Method;
    using Android.Views;
    using Android.Widget;
    using CalveVia.Client.ViewModels.Order;
    using ReactiveUI;

    public class RepeatDialog : BaseDialogForResult<RepeatDialogViewModel, double?>
    {
        #region Constants

        public const string TAG = "order_repeat_dialog";

        #endregion
        #region Data

        private View layoutCost;
        private EditText editTextCost;
        private View buttonCostDown;
        private View buttonCostUp;
        private View buttonRepeat;
        private View buttonCancel;

        #endregion
        #region Properties

        protected override string Tag => TAG;

        protected override int InflateResourceId => Resource.Layout.DialogOrderRepeat;

        #endregion
        #region BaseDialog Overrides

        protected override void OnAfterInflate(LayoutInflater inflater, View view)
        {
            base.OnAfterInflate(inflater, view);

            this.layoutCost = view.FindViewById(Resource.Id.order_repeat_layout_cost);

            // The cost controls are looked up only inside the cost panel. If the panel is absent,
            // the text field and arrows stay null.
            if (this.layoutCost != null)
            {
                this.editTextCost = this.layoutCost.FindViewById<EditText>(Resource.Id.order_repeat_et_price);

                if (this.editTextCost != null)
                {
                    // A null transformation method displays the typed characters as entered, with
                    // no masking or replacement.
                    this.editTextCost.TransformationMethod = null;

                    // The arrows are searched for only within their own container, and only once
                    // the text field has been found.
                    View buttonCostArrows = this.layoutCost.FindViewById(Resource.Id.order_repeat_layout_cost_arrows);

                    if (buttonCostArrows != null)
                    {
                        this.buttonCostDown = buttonCostArrows.FindViewById(Resource.Id.order_repeat_layout_cost_arrow_down);
                        this.buttonCostUp = buttonCostArrows.FindViewById(Resource.Id.order_repeat_layout_cost_arrow_up);
                    }
                }
            }

            this.buttonRepeat = view.FindViewById(Resource.Id.order_repeat_action_repeat);
            this.buttonCancel = view.FindViewById(Resource.Id.order_repeat_cancel);
        }

        #endregion
        #region Constructors

        public RepeatDialog(RepeatDialogViewModel viewModel) : base(viewModel)
        {
            // Neither the back key nor a touch outside the dialog closes it, which leaves the
            // bound buttons as the way out.
            this.Cancelable = false;
            this.CanceledOnTouchOutside = false;
        }

        #endregion
        #region BaseDialogForResult Overrides

        protected override void OnWhenActivated(System.Reactive.Disposables.CompositeDisposable disposables)
        {
            base.OnWhenActivated(disposables);

            // The converter maps the view model's boolean onto the panel's visibility state.
            this.OneWayBind(ViewModel, vm => vm.IsLayoutCostVisible, v => v.layoutCost.Visibility, BooleanToViewStatesTypeConverter.Default)
                .DisposeWith(disposables);

            // A two-way binding, so typing updates the view model's Text and changes to Text
            // update the field.
            this.Bind(ViewModel, vm => vm.Text, v => v.editTextCost.Text)
                .DisposeWith(disposables);

            // Each button's click runs its command. Every binding is added to the disposables, so
            // it is released when the dialog deactivates.
            this.BindCommand(ViewModel, vm => vm.ButtonCostDownClickedCommand, v => v.buttonCostDown)
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, vm => vm.ButtonCostUpClickedCommand, v => v.buttonCostUp)
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, vm => vm.ButtonRepeatClickedCommand, v => v.buttonRepeat)
                .DisposeWith(disposables);

            this.BindCommand(ViewModel, vm => vm.ButtonCancelClickedCommand, v => v.buttonCancel)
                .DisposeWith(disposables);
        }

        #endregion
    }
}
