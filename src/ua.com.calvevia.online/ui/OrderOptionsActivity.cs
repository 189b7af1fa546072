/*
 * Lets the user edit the options of App.Current.Order: date and time, car type, extra parameters,
 * notes and idle time. The date, car type and parameter buttons each open a fresh dialog, and that
 * dialog's event writes the choice into the order and refreshes the button. OnCreate fills the
 * views from the order and stores a hash of the options. On back, a new hash is compared with the
 * stored one to choose the Ok or Canceled result, and idle time is written to the order only on
 * the changed path. Notes are written back in OnDestroy, whatever the result.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text.Method;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

using CalveVia.Online;

using Utilities = ua.com.calvevia.online.Utilities;
using Utilities2 = CalveVia.Online.Utilities;

namespace ua.com.calvevia.online.ui
{
    [Activity(Theme = "@style/CalveViaTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class OrderOptionsActivity : BaseActivity
    {
        public const int REQUEST_CODE = 3;
        private View buttonDatetime, buttonCarType, buttonParameters, buttonParametersLayoutContainer, buttonIdleTimeDown, buttonIdleTimeUp;
        private TextView buttonDatetimeTextView, buttonCarTypeTextView, buttonParametersTextView;
        private OrderParameterLayout buttonParametersLayout;
        private EditText editTextNotes, editTextIdleTime;
        private ImageView buttonCarTypeImageView;
        /// <summary>
        /// Hash of the options as they stood at the end of OnCreate; while it is null, a back press
        /// always reports Ok.
        /// </summary>
        private int? optionsHash;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            OnCreateInflate(Resource.Layout.order_options_activity);

            ToolbarLogo = Utilities.ColorizeToolbarLogo(this, Resource.Drawable.notification_warning_circle);
            ToolbarTitle = Resources.GetString(Resource.String.title_order_options_activity);
            ToolbarSubtitle = Resources.GetString(Resource.String.subtitle_order_options_activity);
            ToolbarBackButtonVisible = true;

            // Finds the button, adds a ripple and the click handler, and takes the button's Text2
            // child as the text view; when the button is missing, both stay null and the update
            // methods skip them.
            processButton(ref buttonDatetime, Resource.Id.buttonDatetime, OnButtonDatetimeClicked, ref buttonDatetimeTextView);
            updateButtonDatetimeText();

            processButton(ref buttonCarType, Resource.Id.buttonCarType, OnButtonCarTypeClicked, ref buttonCarTypeTextView);
            // The car type icon is a child of the button under the platform Icon id, and it is
            // looked up before updateButtonCarTypeData uses it.
            if (buttonCarType != null)
                buttonCarTypeImageView = buttonCarType.FindViewById<ImageView>(Android.Resource.Id.Icon);
            updateButtonCarTypeData();

            processButton(ref buttonParameters, Resource.Id.buttonParameters, OnButtonParametersClicked, ref buttonParametersTextView);
            if (buttonParameters != null)
            {
                buttonParametersLayoutContainer = buttonParameters.FindViewById(Android.Resource.Id.ListContainer);
                if (buttonParametersLayoutContainer != null)
                {
                    // The parameter list sits in button, then ListContainer, then List; it is
                    // first given the order here, and updateButtonParametersData then decides what
                    // to show from its parameterless Refresh.
                    buttonParametersLayout = buttonParametersLayoutContainer.FindViewById<OrderParameterLayout>(Android.Resource.Id.List);
                    if (buttonParametersLayout != null)
                        buttonParametersLayout.Refresh(App.Current.Order);
                }
            }
            updateButtonParametersData();

            editTextNotes = FindViewById<EditText>(Resource.Id.editTextNotes);
            if (editTextNotes != null)
                editTextNotes.Text = String.IsNullOrEmpty(App.Current.Order.Notes) ? "" : App.Current.Order.Notes;

            View buttonIdleTimeLayoutContainer = FindViewById(Resource.Id.linearLayoutIdleTime);
            if (buttonIdleTimeLayoutContainer != null)
            {
                editTextIdleTime = buttonIdleTimeLayoutContainer.FindViewById<EditText>(Resource.Id.editTextIdleTime);
                if (editTextIdleTime != null)
                {
                    // Clears any text transformation so the number appears exactly as typed.
                    editTextIdleTime.TransformationMethod = null;
                    // The order's idle time is only shown here; the order value changes only
                    // through OnBackPressedLocal.
                    editTextIdleTime.Text = App.Current.Order.IdleTime.ToString();

                    View buttonIdleTimeChangerLayoutContainer = buttonIdleTimeLayoutContainer.FindViewById(Resource.Id.buttonIdleTimeChanger);
                    if (buttonIdleTimeChangerLayoutContainer != null)
                    {
                        buttonIdleTimeDown = buttonIdleTimeChangerLayoutContainer.FindViewById(Resource.Id.buttonIdleTimeDecrease);
                        if (buttonIdleTimeDown != null)
                            buttonIdleTimeDown.Click += OnButtonIdleTimeDownClicked;

                        buttonIdleTimeUp = buttonIdleTimeChangerLayoutContainer.FindViewById(Resource.Id.buttonIdleTimeIncrease);
                        if (buttonIdleTimeUp != null)
                            buttonIdleTimeUp.Click += OnButtonIdleTimeUpClicked;
                    }
                }
            }

            // Taken after every view is filled, because the hash reads the idle time field's text.
            optionsHash = calculateHash();
        }

        private void OnButtonIdleTimeDownClicked(object sender, EventArgs e)
        {
            if (editTextIdleTime != null)
            {
                int idleTime;
                // Text that doesn't parse, or a value of zero or less, becomes 0; otherwise one is
                // subtracted. For example, "5" gives "4", "0" stays "0" and "x" gives "0".
                editTextIdleTime.Text = (int.TryParse(editTextIdleTime.Text, out idleTime) && idleTime > 0 ? idleTime - 1 : 0).ToString();
            }
        }

        private void OnButtonIdleTimeUpClicked(object sender, EventArgs e)
        {
            if (editTextIdleTime != null)
            {
                int idleTime;
                // Text that doesn't parse, or a value of zero or less, counts as 0 and then one is
                // added. For example, "5" gives "6", "-3" gives "1" and "x" gives "1".
                editTextIdleTime.Text = ((int.TryParse(editTextIdleTime.Text, out idleTime) && idleTime > 0 ? idleTime : 0) + 1).ToString();
            }
        }

        /// <summary>
        /// Formats date ticks (0 when unset), the car type's hash (-1 when unset), the comma-joined
        /// parameter set and the raw idle time text into one string, and returns that string's
        /// hash; notes are not part of it.
        /// </summary>
        private int calculateHash()
        {
            return String.Format("datetime=\"{0}\",car_type=\"{1}\",parameters=\"{2}\",idle_time=\"{3}\"",
                App.Current.Order.Datetime.HasValue ? App.Current.Order.Datetime.Value.Ticks : 0,
                App.Current.Order.CarType == null ? -1 : App.Current.Order.CarType.GetHashCode(),
                App.Current.Order.ParameterSet == null ? (String)null : String.Join(",", App.Current.Order.ParameterSet.ToArray()),
                editTextIdleTime.Text
            ).GetHashCode();
        }

        private void OnButtonDatetimeClicked(object sender, EventArgs e)
        {
            // Arguments are sent only when a date exists, as ticks under "datetime"; otherwise the
            // dialog gets null arguments.
            Bundle bundle = null;
            if (App.Current.Order.Datetime.HasValue)
            {
                bundle = new Bundle();
                bundle.PutLong("datetime", App.Current.Order.Datetime.Value.Ticks);
            }

            DateTimeDialog dialog = new DateTimeDialog();
            // The handler is attached before Show, and each click creates a new dialog with its
            // own subscription.
            dialog.DateTimeSelected += OnDateTimeSelected;
            dialog.Arguments = bundle;
            dialog.Show(SupportFragmentManager, "datetime_dialog");
        }

        private void updateButtonDatetimeText()
        {
            if (buttonDatetimeTextView != null)
                buttonDatetimeTextView.Text = Utilities2.CheckEmptyString(App.Current.Order.DatetimeText, "\t");
        }
        
        private void OnDateTimeSelected(object sender, DateTimeDialogEventArgs e)
        {
            // The choice goes straight into the order, so a later hash comparison sees it.
            App.Current.Order.Datetime = e.DateTime;
            updateButtonDatetimeText();
        }

        private void OnButtonCarTypeClicked(object sender, EventArgs e)
        {
            // The bundle is always created, but "cartype" is added only when a car type is set,
            // and it carries the car type's hash code.
            Bundle bundle = new Bundle();
            if (App.Current.Order.CarType != null)
                bundle.PutInt("cartype", App.Current.Order.CarType.GetHashCode());

            CarTypeDialog dialog = new CarTypeDialog();
            dialog.CarTypeSelected += OnCarTypeSelected;
            dialog.Arguments = bundle;
            dialog.Show(SupportFragmentManager, "cartype_dialog");
        }

        private void updateButtonCarTypeData()
        {
            if (buttonCarTypeImageView != null)
                buttonCarTypeImageView.SetImageResource(CarTypeAdapter.GetImageResourceId(App.Current.Order.CarType));

            if (buttonCarTypeTextView != null)
                buttonCarTypeTextView.Text = Utilities2.CheckEmptyString(App.Current.Order.CarTypeText, "\t");
        }

        private void OnCarTypeSelected(object sender, CarTypeDialogEventArgs e)
        {
            // The choice goes through the order's CheckStandardCarType instead of a direct
            // assignment, and the refreshed button shows whatever the order then holds.
            App.Current.Order.CheckStandardCarType(e.CarType);
            updateButtonCarTypeData();
        }

        private void OnButtonParametersClicked(object sender, EventArgs e)
        {
            Bundle bundle = null;
            // Only a non-empty set is sent, cast to ints under "parameter_set", the key
            // OrderParameterDialog reads.
            if (App.Current.Order.ParameterSet != null && App.Current.Order.ParameterSet.Any())
            {
                bundle = new Bundle();
                bundle.PutIntArray("parameter_set", App.Current.Order.ParameterSet.Select(p => (int)p).ToArray());
            }

            OrderParameterDialog dialog = new OrderParameterDialog();
            dialog.Confirmed += OnParametersSelected;
            dialog.Arguments = bundle;
            dialog.Show(SupportFragmentManager, "order_parameter_dialog");
        }

        private void updateButtonParametersData()
        {
            // When the list exists and Refresh returns true, the list is shown and the text
            // hidden; in every other case, including a missing list, the list is hidden and the
            // "none" text is shown.
            if (buttonParametersLayout != null && buttonParametersLayout.Refresh())
            {
                Utilities.SetViewVisible(buttonParametersTextView, visible: false, animate: true);
                Utilities.SetViewVisible(buttonParametersLayoutContainer, visible: true, animate: true);
            }
            else
            {
                Utilities.SetViewVisible(buttonParametersLayoutContainer, visible: false, animate: true);
                if (buttonParametersTextView != null)
                {
                    Utilities.SetViewVisible(buttonParametersTextView, visible: true, animate: true);
                    buttonParametersTextView.Text = Utilities.Context.Resources.GetString(Resource.String.order_parameter_none);
                }
            }
        }

        private void OnParametersSelected(object sender, OrderParameterDialogEventArgs e)
        {
            // All currently available parameters are removed first, then the chosen ones are
            // added. Order parameters outside AvailableParameters therefore survive, and a null or
            // empty choice leaves only those.
            App.Current.Order.ParameterSetHelper.Remove(App.Current.OrderApi.AvailableParameters);
            if (e.ParameterSet != null && e.ParameterSet.Any())
                App.Current.Order.ParameterSetHelper.Add(e.ParameterSet);

            updateButtonParametersData();
        }

        private void processButton(ref View button, int resourceId, EventHandler eventHandler, ref TextView textView)
        {
            processButton(ref button, resourceId, eventHandler);
            if (button != null)
                textView = button.FindViewById<TextView>(Android.Resource.Id.Text2);
        }

        private void processButton(ref View button, int resourceId, EventHandler eventHandler)
        {
            // The field is assigned even when it is null, so callers can test it after the call.
            button = FindViewById(resourceId);
            if (button != null)
            {
                ImageButton.AddRippleEffectToView(button);
                button.Click += eventHandler;
            }
        }

        /// <summary>
        /// Reports Ok when the options hash differs from the one taken in OnCreate, or none was
        /// taken, and only then saves the idle time (invalid or non-positive text becomes 0). Date,
        /// car type and parameter changes are already in the order at this point; Canceled does not
        /// undo them.
        /// </summary>
        protected override bool OnBackPressedLocal()
        {
            int optionsHashCurrent = calculateHash();
            if (!optionsHash.HasValue || optionsHashCurrent != optionsHash.Value)
            {
                SetResult(Result.Ok);

                if (editTextIdleTime != null)
                {
                    int idleTime;
                    App.Current.Order.IdleTime = int.TryParse(editTextIdleTime.Text, out idleTime) && idleTime > 0 ? idleTime : 0;
                }
            }
            else
                SetResult(Result.Canceled);

            return base.OnBackPressedLocal();
        }

        protected override void OnDestroy()
        {
            if (editTextNotes != null)
                App.Current.Order.Notes = editTextNotes.Text;

            base.OnDestroy();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.navigation, menu);
            Utilities.ColorizeToolbarMenu(this, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.menu_item_back:
                    // The toolbar back item goes through the same result logic; its return value
                    // is ignored and the item counts as handled.
                    OnBackPressedLocal();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}
