/*
 * Lets the user pick a date and a time on two tabs of a TabHost and writes the combined value to
 * the view model's Model. OnAfterInflate builds both tabs, the day picker and the radial time
 * picker, and passes this class to them as their controller. When Model changes, onModelChanged
 * pushes the value into both pickers while _IgnoreChanges is set, so the picker callbacks only
 * refresh the header labels. User selections go through OnDayOfMonthSelected, OnYearSelected or
 * OnValueSelected to updateModel, which builds a DateTime from the date calendar and the time
 * picker.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.OS;
using Android.Support.V4.Content;
using Android.Text.Format;
using Android.Views;
using Android.Widget;
using CalveVia.Client.ViewModels.Order;
using ReactiveUI;
using Splat;
using Com.Wdullaer.Materialdatetimepicker.Date;
using Java.Text;
using Java.Util;
using System.Linq.Expressions;
using Android.Support.V7.Widget;
using ua.com.calvevia.online.ui;
using ua.com.calvevia.online;

namespace CalveVia.Client.Views.Order {
  /// <summary>
  /// The dialog implements the date and time controller interfaces itself, so the picker widgets
  /// query it for ranges, colors and 24-hour mode and report selections back to it.
  /// </summary>
  public class DatetimeDialog : BaseDialogForResult<DatetimeDialogViewModel, DateTime?>,
    IDatePickerController, Com.Wdullaer.Materialdatetimepicker.Time.ITimePickerController,
    Com.Wdullaer.Materialdatetimepicker.Time.RadialPickerLayout.IOnValueSelectedListener {
    public const string TAG = "datetime_dialog";
    View buttonCurrent;
    // ----------- Date -----------
    TabHost tabHost;
    TextView dateTabHeaderTextView;
    /// <summary>
    /// This field is static, so all instances share it, and each inflate rebuilds it for the
    /// current locale.
    /// </summary>
    static SimpleDateFormat dateTabHeaderTextViewFormat;
    public int AccentColor { get { return ContextCompat.GetColor(Context, Resource.Color.theme_material_primary); } }
    /// <summary>
    /// Builds a new CalendarDay from datePickerCalendar on every read, so it reflects the latest
    /// selection.
    /// </summary>
    public MonthAdapter.CalendarDay SelectedDay { get { return new MonthAdapter.CalendarDay(datePickerCalendar, TimeZone); } }
    public Calendar EndDate { get { return datePickerEndDate; } }
    public int FirstDayOfWeek { get { return datePickerCalendar.FirstDayOfWeek; } }
    public bool IsThemeDark { get { return false; } }
    /// <summary>
    /// The year range covers this year and next, while StartDate and EndDate narrow the selectable
    /// days further.
    /// </summary>
    public int MaxYear { get { return DateTime.Now.Year + 1; } }
    public int MinYear { get { return DateTime.Now.Year; } }
    public Calendar StartDate { get { return datePickerStartDate; } }
    /// <summary>
    /// The device default zone is used for every calendar here and for the header format, so all of
    /// them agree on what the day is.
    /// </summary>
    public Java.Util.TimeZone TimeZone { get { return Java.Util.TimeZone.Default; } }
    const string TAG_TAB_DATE = "date";
    const string TAG_TAB_TIME = "time";
    const string TAB_DATE_HEADER_TEXT_VIEW_FORMAT = "EEE, MMM dd";
    // ----------- Time -----------
    TextView timeTabHeaderHours;
    TextView timeTabHeaderMinutes;
    int timeTabHeaderSelectedColor;
    int timeTabHeaderUnselectedColor;
    TextView timeTabHeaderAm;
    TextView timeTabHeaderPm;
    /// <summary>
    /// AM and PM are disabled together whenever the device uses 24-hour format, and the time tab
    /// setup then hides the AM/PM block.
    /// </summary>
    public bool IsAmDisabled { get { return Is24HourMode(); } }
    public bool IsPmDisabled { get { return Is24HourMode(); } }
    // ----------- Datetime -----------
    DayPickerView datePicker;
    Com.Wdullaer.Materialdatetimepicker.Time.RadialPickerLayout timePicker;
    Calendar datePickerCalendar;
    Calendar datePickerStartDate;
    Calendar datePickerEndDate;
    /// <summary>
    /// The end date is today plus this many days, so if today is day 1 the last selectable day is
    /// day 11, with both ends included.
    /// </summary>
    const int DATE_PICKER_DAY_INTERVAL = 10;
    /// <summary>
    /// Set while values are pushed into the pickers, so their callbacks skip updateModel and do not
    /// write the same value back into ViewModel.Model.
    /// </summary>
    bool _IgnoreChanges;
    protected override string Tag => TAG;
    protected override int InflateResourceId => Resource.Layout.datetime_dialog;

    protected override void OnAfterInflate(LayoutInflater inflater, View view) {
      base.OnAfterInflate(inflater, view);
      // The confirm/cancel menu and its click handler are attached only when a toolbar exists.
      if (Toolbar != null) {
        Toolbar.InflateMenu(Resource.Menu.confirm_cancel);
        ua.com.calvevia.online.ui.Utilities.ColorizeToolbarMenu((inflater?.Context).GetContext(), Toolbar.Menu);
        Toolbar.MenuItemClick += onMenuItemClick;
      }
      buttonCurrent = view.FindViewById(Resource.Id.buttonCurrent);

      // ----------- Datetime -----------
      tabHost = view.FindViewById<TabHost>(Android.Resource.Id.TabHost);
      tabHost.Setup();
      timeTabHeaderSelectedColor = ContextCompat.GetColor(inflater.Context.GetContext(), Resource.Color.theme_material_red_A700);
      timeTabHeaderUnselectedColor = ContextCompat.GetColor(inflater.Context.GetContext(), Resource.Color.theme_material_accent_800);

      {// Date
        TabHost.TabSpec tabSpec = tabHost.NewTabSpec(TAG_TAB_DATE);
        // GetBestDateTimePattern exists only from API 18, so older devices use a fixed
        // weekday-month-day pattern instead of the locale's best pattern.
        if ((int)Build.VERSION.SdkInt < (int)BuildVersionCodes.JellyBeanMr2) {
          dateTabHeaderTextViewFormat = new SimpleDateFormat(TAB_DATE_HEADER_TEXT_VIEW_FORMAT, Locale.Default);
        } else {
          dateTabHeaderTextViewFormat = new SimpleDateFormat(Android.Text.Format.DateFormat.GetBestDateTimePattern(Locale.Default, "EEEMMMdd"), Locale.Default);
        }
        dateTabHeaderTextViewFormat.TimeZone = TimeZone;
        // The view is inflated without a parent, so it may have no LayoutParameters, and a
        // fallback is created.
        var tabView = inflater.Inflate(Resource.Layout.datetime_dialog_tabs, null);
        var layoutParams = tabView.LayoutParameters as LinearLayout.LayoutParams;
        if (layoutParams == null) {
          layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
        }
        // A width of zero with weight 1 makes the tab indicators share the tab widget's width
        // equally.
        layoutParams.Width = 0;
        layoutParams.Height = LinearLayout.LayoutParams.WrapContent;
        layoutParams.Weight = 1;
        tabView.LayoutParameters = layoutParams;
        dateTabHeaderTextView = tabView.FindViewById<TextView>(Resource.Id.dateTabHeaderTextView);
        if (dateTabHeaderTextView != null) {
          var tabDateLayout = tabView.FindViewById(Resource.Id.tabDateLayout);
          if (tabDateLayout != null) {
            layoutParams = tabDateLayout.LayoutParameters as LinearLayout.LayoutParams;
            if (layoutParams != null) {
              layoutParams.Width = LinearLayout.LayoutParams.MatchParent;
              layoutParams.Height = LinearLayout.LayoutParams.MatchParent;
              tabDateLayout.LayoutParameters = layoutParams;
            }
          }
          dateTabHeaderTextView.Gravity = GravityFlags.Center;
          // Tapping the date header switches to tab 0, the first tab added.
          dateTabHeaderTextView.Click += (o, e) => {
            if (tabHost.CurrentTabTag != TAG_TAB_DATE)
              tabHost.CurrentTab = 0;
          };
          layoutParams = dateTabHeaderTextView.LayoutParameters as LinearLayout.LayoutParams;
          if (layoutParams != null) {
            layoutParams.Width = LinearLayout.LayoutParams.MatchParent;
            layoutParams.Height = LinearLayout.LayoutParams.MatchParent;
            dateTabHeaderTextView.LayoutParameters = layoutParams;
          }
        }
        ua.com.calvevia.online.ui.Utilities.SetViewVisible(tabView.FindViewById(Resource.Id.dateTabHeaderDelimiter), false, true);
        tabSpec.SetIndicator(tabView);
        datePicker = view.FindViewById<DayPickerView>(Resource.Id.datePickerMonthView);
        if (datePicker != null) {
          // Start, end and current calendars are all trimmed to midnight, so range checks compare
          // whole days: start is today and end is today plus the interval.
          datePickerStartDate = trimToMidnight(Calendar.GetInstance(TimeZone));
          datePickerEndDate = trimToMidnight(Calendar.GetInstance(TimeZone));
          datePickerEndDate.Add(CalendarField.Date, DATE_PICKER_DAY_INTERVAL);
          datePickerCalendar = trimToMidnight(Calendar.GetInstance(TimeZone));
          // The controller is set before Invalidate so the view reads its range and selection from
          // this dialog.
          datePicker.SetController(this);
          datePicker.Invalidate();
        }
        tabSpec.SetContent(Resource.Id.datePickerLayout);
        tabHost.AddTab(tabSpec);
      }

      {// Time
        TabHost.TabSpec tabSpec = tabHost.NewTabSpec(TAG_TAB_TIME);
        var tabView = inflater.Inflate(Resource.Layout.datetime_dialog_tabs_time, null);
        timeTabHeaderHours = tabView.FindViewById<TextView>(Resource.Id.timeHeaderHour);
        if (timeTabHeaderHours != null) {
          // Tapping the hour label switches to tab 1 if needed and brings up the hour circle with
          // animation.
          timeTabHeaderHours.Click += (o, e) => {
            if (tabHost.CurrentTabTag != TAG_TAB_TIME)
              tabHost.CurrentTab = 1;
            SetCurrentItemShowing(Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.HourIndex, true, false);
            TryVibrate();
          };
        }
        timeTabHeaderMinutes = tabView.FindViewById<TextView>(Resource.Id.timeHeaderMinute);
        if (timeTabHeaderMinutes != null) {
          // The minute label works the same way but shows the minute circle.
          timeTabHeaderMinutes.Click += (o, e) => {
            if (tabHost.CurrentTabTag != TAG_TAB_TIME)
              tabHost.CurrentTab = 1;
            SetCurrentItemShowing(Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.MinuteIndex, true, false);
            TryVibrate();
          };
        }
        ua.com.calvevia.online.ui.Utilities.SetViewVisible(tabView.FindViewById(Resource.Id.separatorView1), false, true);
        ua.com.calvevia.online.ui.Utilities.SetViewVisible(tabView.FindViewById(Resource.Id.separatorView2), false, true);
        View am_pm_layout = tabView.FindViewById(Resource.Id.amPmLayout);
        if (am_pm_layout != null) {
          // In 24-hour mode the AM/PM block is hidden, the time digits are centered, and the
          // second separator is hidden; timeTabHeaderAm and timeTabHeaderPm then stay null.
          if (IsAmDisabled && IsPmDisabled) {
            ua.com.calvevia.online.ui.Utilities.SetViewVisible(am_pm_layout, false, true);
            var timeTabLayout = tabView.FindViewById(Resource.Id.timeTabLayout);
            if (timeTabLayout != null) {
              var layoutParams = timeTabLayout.LayoutParameters as RelativeLayout.LayoutParams;
              if (layoutParams != null) {
                layoutParams.RemoveRule(LayoutRules.RightOf);
                // -1 is RelativeLayout's TRUE value, which switches the CenterInParent rule on.
                layoutParams.AddRule(LayoutRules.CenterInParent, -1);
                timeTabLayout.LayoutParameters = layoutParams;
                var separatorView2 = tabView.FindViewById(Resource.Id.separatorView2);
                ua.com.calvevia.online.ui.Utilities.SetViewVisible(separatorView2, false, true);
              }
            }
          } else {
            ua.com.calvevia.online.ui.Utilities.SetViewVisible(am_pm_layout, true, true);
            timeTabHeaderAm = am_pm_layout.FindViewById<TextView>(Resource.Id.amTextView);
            timeTabHeaderPm = am_pm_layout.FindViewById<TextView>(Resource.Id.pmTextView);
          }
        }

        tabSpec.SetIndicator(tabView);
        timePicker = view.FindViewById<Com.Wdullaer.Materialdatetimepicker.Time.RadialPickerLayout>(Resource.Id.timePickerLayout);
        if (timePicker != null) {
          DateTime now = DateTime.Now;
          // Seconds are fixed at 59 here, in onModelChanged and in updateModel, so every value
          // produced ends at second 59.
          var timepoint = new Com.Wdullaer.Materialdatetimepicker.Time.Timepoint(now.Hour, now.Minute, 59);
          timePicker.SetOnValueSelectedListener(this);
          timePicker.Initialize(inflater.Context.GetContext(), this, timepoint, Is24HourMode());
          // The dialog starts on the hour circle without animating it.
          SetCurrentItemShowing(Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.HourIndex, false, true);
          // OnValueSelected is called by hand only to fill the header labels, and the flag stops
          // the initial current time from being written to the model.
          _IgnoreChanges = true;
          OnValueSelected(timepoint);
          _IgnoreChanges = false;
          timePicker.Invalidate();
        }
        tabSpec.SetContent(Resource.Id.timePickerLayoutHolder);
        tabHost.AddTab(tabSpec);
      }
    }

    /// <summary>
    /// Only the confirm item is handled here, and other items do nothing in this handler.
    /// </summary>
    void onMenuItemClick(object sender, Android.Support.V7.Widget.Toolbar.MenuItemClickEventArgs e) {
      switch (e.Item.ItemId) {
        case Resource.Id.confirm:
          if (ViewModel == null) {
            // With no view model there is nothing to confirm, so the window closes.
            CloseWindow(false, false);
            break;
          }
          // ReactiveCommand's Execute returns a cold observable, so the command runs only because
          // of Subscribe.
          ViewModel.ToolbarMenuConfirmClickedCommand.Execute().Subscribe();
          break;
      }
    }

    public DatetimeDialog(DatetimeDialogViewModel viewModel) : base(viewModel) {
    }

    protected override void OnWhenActivated(CompositeDisposable disposables) {
      base.OnWhenActivated(disposables);
      // The binding is disposed with the activation scope, so it ends when the view is
      // deactivated.
      this.BindCommand(ViewModel, x => x.ButtonCurrentClickedCommand, x => x.buttonCurrent).DisposeWith(disposables);
      // WhenAnyValue emits the current Model at once and then each change, so the pickers sync as
      // soon as the view is activated.
      ViewModel.WhenAnyValue(x => x.Model).Subscribe(x => { onModelChanged(x); }).DisposeWith(disposables);
    }

    /// <summary>
    /// A null model shows the current date and time. Java Calendar months are zero-based, so
    /// DateTime month 3 is set as 2. OnDayOfMonthSelected is called to refresh the header text, and
    /// the flag keeps it from calling updateModel.
    /// </summary>
    void onModelChanged(DateTime? model) {
      if (model == null)
        model = DateTime.Now;
      _IgnoreChanges = true;
      if (datePicker != null) {
        datePickerCalendar.Set(CalendarField.Year, model.Value.Year);
        datePickerCalendar.Set(CalendarField.Month, model.Value.Month - 1);
        datePickerCalendar.Set(CalendarField.Date, model.Value.Day);
        OnDayOfMonthSelected(model.Value.Year, model.Value.Month - 1, model.Value.Day);
        datePicker.Invalidate();
      }
      if (timePicker != null) {
        Com.Wdullaer.Materialdatetimepicker.Time.Timepoint timepoint = new Com.Wdullaer.Materialdatetimepicker.Time.Timepoint(model.Value.Hour, model.Value.Minute, 59);
        timePicker.SetTime(timepoint);
        OnValueSelected(timepoint);
        timePicker.Invalidate();
      }
      _IgnoreChanges = false;
    }

    /// <summary>
    /// Takes the date from datePickerCalendar, converting its zero-based month back with +1 (11
    /// becomes 12). With a time picker, the hour and minute are added with second 59, and today's
    /// date is used if there is no day picker. Without a time picker the value is the date at
    /// midnight, and if neither picker exists Model becomes null.
    /// </summary>
    void updateModel() {
      DateTime? deviceTime = null;
      if (datePicker != null)
        deviceTime = new DateTime(datePickerCalendar.Get(CalendarField.Year), datePickerCalendar.Get(CalendarField.Month) + 1, datePickerCalendar.Get(CalendarField.Date));
      if (timePicker != null) {
        if (deviceTime == null)
          deviceTime = DateTime.Now;
        deviceTime = new DateTime(deviceTime.Value.Year, deviceTime.Value.Month, deviceTime.Value.Day, timePicker.Hours, timePicker.Minutes, 59);
      }
      ViewModel.Model = deviceTime;
    }
    // ------------------------------------------------------------------------------------------------
    public bool IsOutOfRange(int year, int month, int day) {
      // The month is zero-based. The day is built in the same zone and trimmed to midnight, and
      // Before and After are strict, so the start and end days are in range. A null bound leaves
      // that side open.
      var calendar = Calendar.GetInstance(TimeZone);
      var startDate = StartDate;
      var endDate = EndDate;
      calendar.Set(CalendarField.Year, year);
      calendar.Set(CalendarField.Month, month);
      calendar.Set(CalendarField.Date, day);
      calendar = trimToMidnight(calendar);
      return (startDate != null && calendar.Before(startDate)) || (endDate != null && calendar.After(endDate));
    }

    /// <summary>
    /// Called by the day picker when a day is tapped and by onModelChanged; it stores the day,
    /// updates the header and, unless suppressed, the model.
    /// </summary>
    public void OnDayOfMonthSelected(int year, int month, int day) {
      datePickerCalendar.Set(CalendarField.Year, year);
      datePickerCalendar.Set(CalendarField.Month, month);
      datePickerCalendar.Set(CalendarField.Date, day);
      if (dateTabHeaderTextView != null)
        dateTabHeaderTextView.Text = dateTabHeaderTextViewFormat.Format(datePickerCalendar.Time);
      if (!_IgnoreChanges)
        updateModel();
    }

    /// <summary>
    /// The year argument is not stored, and the model is rebuilt from datePickerCalendar as it
    /// stands.
    /// </summary>
    public void OnYearSelected(int year) {
      if (!_IgnoreChanges)
        updateModel();
    }

    /// <summary>
    /// No day is ever highlighted.
    /// </summary>
    public bool IsHighlighted(int year, int month, int day) {
      return false;
    }

    /// <summary>
    /// The listener is not stored, so nothing is notified on date changes.
    /// </summary>
    public void RegisterOnDateChangedListener(Com.Wdullaer.Materialdatetimepicker.Date.DatePickerDialog.IOnDateChangedListener listener) { }
    public void UnregisterOnDateChangedListener(Com.Wdullaer.Materialdatetimepicker.Date.DatePickerDialog.IOnDateChangedListener listener) { }

    public void TryVibrate() {
    }

    /// <summary>
    /// Changes the given calendar in place and returns the same instance.
    /// </summary>
    Calendar trimToMidnight(Calendar calendar) {
      calendar.Set(CalendarField.HourOfDay, 0);
      calendar.Set(CalendarField.Minute, 0);
      calendar.Set(CalendarField.Second, 0);
      calendar.Set(CalendarField.Millisecond, 0);
      return calendar;
    }

    // ------------------------------------------------------------------------------------------------
    public Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.Version GetVersion() {
      // Chooses the library's picker version by API level: Version1 below Marshmallow, Version2
      // from Marshmallow on.
      if ((int)Build.VERSION.SdkInt < (int)BuildVersionCodes.M)
        return Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.Version.Version1;
      return Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.Version.Version2;
    }

    public bool Is24HourMode() {
      // Follows the device's 12/24-hour setting for the time picker's context.
      return Android.Text.Format.DateFormat.Is24HourFormat((timePicker?.Context).GetContext());
    }

    /// <summary>
    /// No time is out of range.
    /// </summary>
    public bool IsOutOfRange(Com.Wdullaer.Materialdatetimepicker.Time.Timepoint current, int index) {
      return false;
    }

    /// <summary>
    /// Times are returned unchanged, so no rounding is applied.
    /// </summary>
    public Com.Wdullaer.Materialdatetimepicker.Time.Timepoint RoundToNearest(Com.Wdullaer.Materialdatetimepicker.Time.Timepoint time, Com.Wdullaer.Materialdatetimepicker.Time.Timepoint.TYPE type) {
      return time;
    }

    /// <summary>
    /// After the user picks an hour, this moves the picker on to the minute circle.
    /// </summary>
    public void AdvancePicker(int index) {
      if (timePicker != null && index == Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.HourIndex)
        SetCurrentItemShowing(Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.MinuteIndex, true, true);
    }

    /// <summary>
    /// Switches the radial picker to the given circle, colors the active label with the selected
    /// color and the other with the unselected color, then pulses the active label. Any index other
    /// than hour or minute returns after switching, without recoloring.
    /// </summary>
    void SetCurrentItemShowing(int index, bool animateCircle, bool delayLabelAnimate) {
      if (timePicker == null)
        return;
      timePicker.SetCurrentItemShowing(index, animateCircle);
      TextView labelToAnimate;
      switch (index) {
        case Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.HourIndex:
          labelToAnimate = timeTabHeaderHours;
          break;
        case Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.MinuteIndex:
          labelToAnimate = timeTabHeaderMinutes;
          break;
        default:
          return;
      }
      int hourColor = (index == Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.HourIndex) ? timeTabHeaderSelectedColor : timeTabHeaderUnselectedColor;
      int minuteColor = (index == Com.Wdullaer.Materialdatetimepicker.Time.TimePickerDialog.MinuteIndex) ? timeTabHeaderSelectedColor : timeTabHeaderUnselectedColor;
      timeTabHeaderHours.SetTextColor(new Android.Graphics.Color(hourColor));
      timeTabHeaderMinutes.SetTextColor(new Android.Graphics.Color(minuteColor));
      // The pulse animator gets 0.85 and 1.1 as its factors.
      var pulseAnimator = Com.Wdullaer.Materialdatetimepicker.Utils.GetPulseAnimator(labelToAnimate, 0.85f, 1.1f);
      pulseAnimator.Start();
    }

    public void EnablePicker() {
      // only hour/minute supported - do nothing
    }

    /// <summary>
    /// Writes the hour and minute as two digits, so hour 7 shows as "07". The model is updated only
    /// for user changes, not while _IgnoreChanges is set.
    /// </summary>
    public void OnValueSelected(Com.Wdullaer.Materialdatetimepicker.Time.Timepoint newTime) {
      if (timeTabHeaderHours != null)
        timeTabHeaderHours.Text = Java.Lang.String.Format(Java.Util.Locale.Default, "%02d", newTime.Hour);
      if (timeTabHeaderMinutes != null)
        timeTabHeaderMinutes.Text = Java.Lang.String.Format(Java.Util.Locale.Default, "%02d", newTime.Minute);
      if (!_IgnoreChanges)
        updateModel();
    }
    // ------------------------------------------------------------------------------------------------
  }
}
