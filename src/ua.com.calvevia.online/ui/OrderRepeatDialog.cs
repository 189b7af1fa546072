/*
 * Non-cancelable dialog that asks whether to repeat an order and, when a previous cost is given,
 * lets the user change that cost with step buttons. Repeat sets the result flag before dismissing,
 * and Cancel dismisses with the flag still false. OnDismiss then raises Dismissed with the flag
 * and a cost rounded to App.Parameters.Cost.DecimalPlaces; the cost is null unless repeat was
 * chosen, the cost field exists and its text parses.
 */
using System;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text.Method;
using Android.Views;
using Android.Widget;

using CalveVia.Online;

using Utilities = ua.com.calvevia.online.Utilities;

namespace ua.com.calvevia.online.ui
{
    public class OrderRepeatDialog : BaseDialog
    {
        public const String TAG = "order_repeat_dialog";
        public const int REQUEST_CODE = 104;

        public event EventHandler<OrderRepeatDialogEventArgs> Dismissed;

        private Double? previousCost;
        private EditText editTextCost;
        private View buttonCostDown, buttonCostUp, buttonRepeat, buttonCancel;
        /// <summary>
        /// Starts false, and only the Repeat button sets it.
        /// </summary>
        private Boolean result;

        /// <summary>
        /// With a null cost, the cost section is hidden. Neither back nor an outside touch closes
        /// the dialog, so only its two buttons do.
        /// </summary>
        public OrderRepeatDialog(Double? cost = null)
        {
            previousCost = cost;
            Cancelable = false;
            CanceledOnTouchOutside = false;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View ret = OnCreateInflate(inflater, container, Resource.Layout.order_repeat_dialog);

            ToolbarLogo = Utilities.ColorizeToolbarLogo(Utilities.GetContext(inflater.Context), Resource.Drawable.ic_apps_white_24dp);
            ToolbarTitle = Resources.GetString(Resource.String.title_order_repeat);

            View costLayout = ret.FindViewById(Resource.Id.linearLayoutCost);
            if (costLayout != null)
            {
                // Without a previous cost, editTextCost stays null, so OnDismiss reports a null
                // cost even after Repeat.
                if (previousCost.HasValue)
                {
                    editTextCost = costLayout.FindViewById<EditText>(Resource.Id.editTextCost);
                    if (editTextCost != null)
                    {
                        editTextCost.TransformationMethod = null;
                        editTextCost.Text = Utilities.DoubleToString(previousCost.Value, App.Parameters.Cost.DecimalPlaces);

                        View costChangerLayout = costLayout.FindViewById(Resource.Id.buttonCostChanger);
                        if (costChangerLayout != null)
                        {
                            buttonCostDown = costChangerLayout.FindViewById(Resource.Id.buttonCostDecrease);
                            if (buttonCostDown != null)
                                buttonCostDown.Click += OnButtonCostDownClicked;

                            buttonCostUp = costChangerLayout.FindViewById(Resource.Id.buttonCostIncrease);
                            if (buttonCostUp != null)
                                buttonCostUp.Click += OnButtonCostUpClicked;
                        }
                    }
                }
                else
                    Utilities.SetViewVisible(costLayout, visible: false, animate: true);
            }

            buttonRepeat = ret.FindViewById(Resource.Id.buttonRepeat);
            if (buttonRepeat != null)
                buttonRepeat.Click += OnButtonRepeatClicked;

            buttonCancel = ret.FindViewById(Resource.Id.buttonCancel);
            if (buttonCancel != null)
                buttonCancel.Click += OnButtonCancelClicked;

            return ret;
        }

        private void OnButtonRepeatClicked(object sender, EventArgs e)
        {
            result = true;
            // The state-loss variant lets the dialog close even after its host has saved its
            // state.
            DismissAllowingStateLoss();
        }

        private void OnButtonCancelClicked(object sender, EventArgs e)
        {
            DismissAllowingStateLoss();
        }

        private void OnButtonCostDownClicked(object sender, EventArgs e)
        {
            if (editTextCost != null)
            {
                Double value;
                // Text that doesn't parse becomes 0; otherwise one Increment is subtracted, and a
                // result below zero is set to 0. With an increment of 5, "12" gives 7 and "3"
                // gives 0.
                if (!Utilities.TryParseDouble(editTextCost.Text, out value) || (value -= App.Parameters.Cost.Increment) < 0)
                    value = 0;

                editTextCost.Text = Utilities.DoubleToString(value, App.Parameters.Cost.DecimalPlaces);
            }
        }

        private void OnButtonCostUpClicked(object sender, EventArgs e)
        {
            if (editTextCost != null)
            {
                Double value;
                // Text that doesn't parse becomes 0, not one increment; otherwise one Increment is
                // added, and a result that is still negative is set to 0. With an increment of 5,
                // "12" gives 17 and "-10" gives 0.
                if (!Utilities.TryParseDouble(editTextCost.Text, out value) || (value += App.Parameters.Cost.Increment) < 0)
                    value = 0;

                editTextCost.Text = Utilities.DoubleToString(value, App.Parameters.Cost.DecimalPlaces);
            }
        }

        public override void OnDismiss(IDialogInterface dialog)
        {
            base.OnDismiss(dialog);

            Double? cost = null;
            Double costValue;
            // With 2 decimal places, a typed 12.3456 is reported as 12.35.
            if (result && editTextCost != null && Utilities.TryParseDouble(editTextCost.Text, out costValue))
                cost = Math.Round(costValue, App.Parameters.Cost.DecimalPlaces);

            if (Dismissed != null)
                Dismissed(this, new OrderRepeatDialogEventArgs(result, cost));
        }
    }

    public class OrderRepeatDialogEventArgs : EventArgs
    {
        public OrderRepeatDialogEventArgs(Boolean result, Double? cost)
        {
            Result = result;
            Cost = cost;
        }

        /// <summary>
        /// True only when the dialog was closed through the Repeat button.
        /// </summary>
        public Boolean Result { get; private set; }

        public Double? Cost { get; private set; }
    }
}
