// Stand-in for the Wdullaer material date-time picker (Com.Wdullaer.Materialdatetimepicker, .Date, .Time): the two
// picker widgets hold their controller and the time shown; nothing is drawn. Pick is the user tapping a day or setting the clock.
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Com.Wdullaer.Materialdatetimepicker
{
	public static class Utils
	{
		/// <summary>
		/// All three arguments are ignored and a bare animator comes back, while the library's
		/// animator pulses the label's scale.
		/// </summary>
		public static Android.Animation.ObjectAnimator GetPulseAnimator(View labelToAnimate, float decreaseRatio, float increaseRatio) => new Android.Animation.ObjectAnimator();
	}
}

namespace Com.Wdullaer.Materialdatetimepicker.Date
{
	public interface IDatePickerController
	{
		bool IsOutOfRange(int year, int month, int day);
		void OnDayOfMonthSelected(int year, int month, int day);
	}

	public class DatePickerDialog : Java.Lang.Object
	{
		public interface IOnDateChangedListener { }
	}

	public class MonthAdapter : Java.Lang.Object
	{
		public class CalendarDay : Java.Lang.Object
		{
			public CalendarDay(Java.Util.Calendar calendar, Java.Util.TimeZone timeZone) { }
		}
	}

	public class DayPickerView : Android.Widget.FrameLayout
	{
		public DayPickerView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		IDatePickerController controller;
		public void SetController(IDatePickerController controller) { this.controller = controller; }

		// month is 0-based, as Java's; a day out of range cannot be tapped
		public bool Pick(int year, int month, int day)
		{
			if (controller == null || controller.IsOutOfRange(year, month, day)) return false;
			controller.OnDayOfMonthSelected(year, month, day);
			return true;
		}
	}
}

namespace Com.Wdullaer.Materialdatetimepicker.Time
{
	public interface ITimePickerController { }

	public class Timepoint : Java.Lang.Object
	{
		/// <summary>
		/// The second is dropped and this stub has no Second property, unlike the library's
		/// Timepoint.
		/// </summary>
		public Timepoint(int hour, int minute, int second) { Hour = hour; Minute = minute; }
		public int Hour { get; }
		public int Minute { get; }

		public sealed class TYPE : Java.Lang.Object { }
	}

	public class TimePickerDialog : Java.Lang.Object
	{
		public const int HourIndex = 0;
		public const int MinuteIndex = 1;

		public sealed class Version : Java.Lang.Object
		{
			public static Version Version1 { get; } = new Version();
			public static Version Version2 { get; } = new Version();
		}
	}

	public class RadialPickerLayout : Android.Widget.FrameLayout
	{
		public RadialPickerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public interface IOnValueSelectedListener
		{
			void OnValueSelected(Timepoint newTime);
		}

		IOnValueSelectedListener listener;

		public int Hours { get; private set; }
		public int Minutes { get; private set; }

		public void SetOnValueSelectedListener(IOnValueSelectedListener listener) { this.listener = listener; }

		public void SetTime(Timepoint time)
		{
			Hours = time.Hour;
			Minutes = time.Minute;
		}

		public void Pick(int hour, int minute)
		{
			Hours = hour;
			Minutes = minute;
			listener?.OnValueSelected(new Timepoint(hour, minute, 0));
		}

		public void Initialize(Context context, ITimePickerController timePickerController, Timepoint initialTime, bool is24HourMode)
		{
			Hours = initialTime.Hour;
			Minutes = initialTime.Minute;
		}

		/// <summary>
		/// Does nothing here; the library switches the dial between hours and minutes.
		/// </summary>
		public void SetCurrentItemShowing(int index, bool animateCircle) { }
	}
}
