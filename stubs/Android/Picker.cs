// Stand-in for the Wdullaer material date-time picker (Com.Wdullaer.Materialdatetimepicker, .Date, .Time): the two
// picker widgets hold their controller and the time shown; nothing is drawn.
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Com.Wdullaer.Materialdatetimepicker
{
	public static class Utils
	{
		public static Android.Animation.ObjectAnimator GetPulseAnimator(View labelToAnimate, float decreaseRatio, float increaseRatio) => new Android.Animation.ObjectAnimator();
	}
}

namespace Com.Wdullaer.Materialdatetimepicker.Date
{
	public interface IDatePickerController { }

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
		public void SetController(IDatePickerController controller) { }
	}
}

namespace Com.Wdullaer.Materialdatetimepicker.Time
{
	public interface ITimePickerController { }

	public class Timepoint : Java.Lang.Object
	{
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

		public interface IOnValueSelectedListener { }

		public int Hours { get; private set; }
		public int Minutes { get; private set; }

		public void SetOnValueSelectedListener(IOnValueSelectedListener listener) { }

		public void Initialize(Context context, ITimePickerController timePickerController, Timepoint initialTime, bool is24HourMode)
		{
			Hours = initialTime.Hour;
			Minutes = initialTime.Minute;
		}

		public void SetCurrentItemShowing(int index, bool animateCircle) { }
	}
}
