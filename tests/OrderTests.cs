/*
 * Drives a client through building a taxi order and checks both the app's screens and the server's
 * own record of the order. Ready posts the server settings, starts the app, registers and accepts
 * the map's opening place as the pick-up, and can add a second stop through SecondStop. Orders
 * reads the server's list newest first, and Cost pulls the price shown after "UAH". Settings such
 * as timescale and cars shape each run: fewer cars force the no-car paths, and smaller timescales
 * make waits end sooner. The last test counts the app's HTTP calls to the close endpoint with an
 * ActivityListener.
 */
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalveVia.Client.Tests
{
	public class OrderTests
	{
		// a new client on MainView with the pick-up where the map opens (Maidan Nezalezhnosti, 1) and, with two stops, Vokzalna Sq, 1
		static Session Ready(string settings = "timescale=1", bool twoStops = true)
		{
			var s = new Session();
			// The settings are posted before Start, so the app already runs against them from its
			// first start.
			s.Call(HttpMethod.Post, "/test/settings?" + settings);
			s.Start();
			s.Register();
			// The wait lets the map settle on its opening address, and the tap then takes that
			// address as the pick-up.
			s.Do("wait 1");
			s.Do("tap buttonOk");
			if (twoStops)
				SecondStop(s);
			return s;
		}

		/// <summary>
		/// Item 1 of the route list is the second stop, so the search that follows fills that stop.
		/// The returned screen is the one shown after the building is picked.
		/// </summary>
		static string SecondStop(Session s)
		{
			s.Do("item list 1");
			return s.Search("Vokzal", "1");
		}

		// the client's orders on the server, newest first
		static JArray Orders(Session s)
		{
			// The lock keeps this direct call from overlapping any other code that locks the same
			// Taxi object.
			lock (s.Server.Taxi)
				return (JArray)s.Server.Taxi.Call("orders", new JObject { ["phone"] = "0501234567", ["password"] = "secret12" }, "")["orders"];
		}

		/// <summary>
		/// The price is the first quoted string after "UAH". For a screen with "UAH" and then text2
		/// TextView "82", the second split gives 82. A screen without "UAH" makes the index throw.
		/// </summary>
		static string Cost(string screen) => screen.Split("\"UAH\"")[1].Split('"')[1];

		[Fact]
		public void TwoStopsGetTheServersCost()
		{
			using var s = Ready();
			var screen = s.Do("screen");
			Assert.Contains("\"Vokzalna Sq, 1\"", screen);
			// 82 is the two-stop cost that the later tests step away from.
			Assert.Equal("82", Cost(screen));
		}

		[Fact]
		public void OptionsKeepNotesAndIdleTimeAndTheCostFollows()
		{
			using var s = Ready();
			s.Do("tap buttonOptions");
			s.Do("type edit_notes Blue door");
			s.Do("tap button_idle_time_up");
			s.Do("tap button_idle_time_up");
			s.Do("tap button_idle_time_up");
			// Three ups and one down leave 2, and the screen after the down tap already shows that
			// value.
			Assert.Contains("edit_number EditText \"2\"", s.Do("tap button_idle_time_down"));
			// Two idle-time steps move the cost from 82 to 86.
			Assert.Equal("86", Cost(s.Do("menu action_confirm")));
			// Reopening the dialog shows that the notes and idle time were kept rather than reset.
			var options = s.Do("tap buttonOptions");
			Assert.Contains("edit_notes EditText \"Blue door\"", options);
			Assert.Contains("edit_number EditText \"2\"", options);
			s.Do("menu action_confirm");
			s.Do("tap buttonCreate");
			// Index 0 is the order just created, because Orders lists the newest first.
			var order = Orders(s)[0]["order"];
			Assert.Equal("Blue door", (string)order["Notes"]);
			Assert.Equal(2, (int)order["IdleTime"]);
		}

		[Fact]
		public void DateAndTimeArePickedOrAsSoonAsPossible()
		{
			using var s = Ready();
			s.Do("tap buttonOptions");
			var day = DateTime.Today.AddDays(1);
			s.Do("tap button_datetime");
			// The picker refuses a date eleven days ahead, while tomorrow is taken.
			Assert.Contains("has no day", s.Do("type datePickerMonthView " + DateTime.Today.AddDays(11).ToString("yyyy-MM-dd")));
			s.Do("type datePickerMonthView " + day.ToString("yyyy-MM-dd"));
			s.Do("tap timeHeaderHour");
			// Tapping the hour header first selects the time part. After typing 09:05, the minute
			// header reads 05.
			Assert.Contains("timeHeaderMinute TextView \"05\"", s.Do("type timePickerLayout 09:05"));
			Assert.Contains($"\"{day:dd.MM} 09:05\"", s.Do("menu confirm"));
			// the dialog opens on the order's time and another day keeps it
			s.Do("tap button_datetime");
			Assert.Contains($"\"{day:dd.MM} 09:05\"", s.Do("menu confirm"));
			// Picking another day keeps the 09:05 already set.
			s.Do("tap button_datetime");
			s.Do("type datePickerMonthView " + day.AddDays(1).ToString("yyyy-MM-dd"));
			Assert.Contains($"\"{day.AddDays(1):dd.MM} 09:05\"", s.Do("menu confirm"));
			s.Do("tap button_datetime");
			// buttonCurrent drops the picked time and shows "As soon as possible".
			Assert.Contains("\"As soon as possible\"", s.Do("tap buttonCurrent"));
		}

		[Fact]
		public void AnotherCarTypeCostsMoreAndShowsInTheSearch()
		{
			using var s = Ready();
			s.Do("tap buttonOptions");
			Assert.Contains("\"Premium\"", s.Do("tap button_car_type"));
			Assert.Contains("button_car_type LinearLayout\n  android:icon ImageView image=ic_cartype_premium\n  android:text2 TextView \"Premium\"", s.Do("item list 8"));
			// Premium raises the cost from 82 to 118.
			Assert.Equal("118", Cost(s.Do("menu action_confirm")));
			Assert.Contains("layoutOrderDataCarType LinearLayout\n          android:icon ImageView image=ic_cartype_premium", s.Do("tap buttonCreate"));
		}

		[Fact]
		public void ServicesAreCheckedInTheirDialogAndAddToTheCost()
		{
			using var s = Ready();
			s.Do("tap buttonOptions");
			Assert.Contains("dialog: ParameterDialog", s.Do("tap button_parameters"));
			s.Do("item list 0");
			s.Do("item list 1");
			var options = s.Do("menu action_confirm");
			Assert.Contains("image=air_conditioner_icon", options);
			Assert.Contains("image=inventory_icon", options);
			// With two services checked the cost is 107. After unchecking the air conditioner it
			// is 97, so inventory adds 15 to 82 and the conditioner adds 10.
			Assert.Equal("107", Cost(s.Do("menu action_confirm")));
			s.Do("tap buttonOptions");
			s.Do("tap button_parameters");
			s.Do("item list 0");
			Assert.DoesNotContain("air_conditioner_icon", s.Do("menu action_confirm"));
			Assert.Equal("97", Cost(s.Do("menu action_confirm")));
			Assert.Contains("layoutOrderParameters LinearLayout\n          android:list OrderParameterLayout\n            - ImageView image=inventory_icon", s.Do("tap buttonCreate"));
		}

		[Fact]
		public void CreateSearchesForACarCancelClosesTheOrderAndAFoundCarOpensTheStatus()
		{
			// At timescale 0.1 the car search ends within the wait 7 below.
			using var s = Ready("timescale=0.1");
			var screen = s.Do("tap buttonCreate");
			Assert.Contains("toolbar: Car search", screen);
			// Checks only that the search timer starts in the 00:1x range.
			Assert.Contains("OrderCarSearchLayout\n          android:text2 TextView \"00:1", screen);
			Assert.Contains("buttonCancel Button", screen);
			Assert.Contains("\"Order a taxi\"", s.Do("tap buttonCancel"));
			// Cancelling during the search leaves the server's order with closedstatus 2.
			Assert.Equal(2, (int)Orders(s)[0]["status"]["closedstatus"]);

			s.Do("tap buttonCreate");
			Assert.Contains("activity: StatusView", s.Do("wait 7"));
		}

		[Fact]
		public void NoCarOffersARepeatAtAHigherCost()
		{
			// cars=0 makes the search find nothing, so the repeat dialog appears after the wait.
			using var s = Ready("timescale=0.05&cars=0");
			s.Do("tap buttonCreate");
			var screen = s.Do("wait 8");
			Assert.Contains("dialog: RepeatDialog", screen);
			Assert.Contains("order_repeat_et_price EditText \"82\"", screen);
			// One tap up raises the offered price by 5, from 82 to 87.
			Assert.Contains("\"87\"", s.Do("tap order_repeat_layout_cost_arrow_up"));
			screen = s.Do("tap order_repeat_action_repeat");
			Assert.Contains("toolbar: Car search", screen);
			Assert.Equal("87", Cost(screen));
			var orders = Orders(s);
			Assert.Equal(2, orders.Count);
			// The repeat makes a new order at 87, and the earlier one is closed with closedstatus
			// 1.
			Assert.Equal(1, (int)orders[1]["status"]["closedstatus"]);
			Assert.Equal(87, (double)orders[0]["status"]["cost"]);
		}

		[Fact]
		public void RepeatCostStepsByTheIncrementKeepsWholeUnitsAndAddsToTheCalculatedCost()
		{
			using var s = Ready("timescale=0.05&cars=0");
			s.Do("tap buttonCreate");
			s.Do("wait 8");
			s.Do("type order_repeat_et_price 3");
			// The field held 3, and one step down shows 0, so the price stops at zero instead of
			// going negative.
			Assert.Contains("order_repeat_et_price EditText \"0\"", s.Do("tap order_repeat_layout_cost_arrow_down"));
			// A typed 90.6 is shown as the whole number 91.
			Assert.Contains("order_repeat_et_price EditText \"91\"", s.Do("type order_repeat_et_price 90.6"));
			s.Do("tap order_repeat_action_repeat");
			Assert.Equal(91, (double)Orders(s)[0]["status"]["cost"]);
		}

		[Fact]
		public void ClearAndNewOrderStartOver()
		{
			using var s = Ready();
			// Clearing returns to the first stop's map, and the route and cost are gone once it is
			// accepted.
			Assert.Contains("toolbar: Where are you at?", s.Do("menu action_clear"));
			s.Do("wait 1");
			var screen = s.Do("tap buttonOk");
			Assert.Contains("\"Where to?\"", screen);
			Assert.DoesNotContain("Vokzalna", screen);
			Assert.DoesNotContain("UAH", screen);

			Assert.Contains("\"Vokzalna Sq, 1\"", SecondStop(s));
			s.Do("drawer");
			Assert.Contains("toolbar: Where are you at?", s.Do("tap buttonNewOrder"));
			s.Do("wait 1");
			Assert.DoesNotContain("Vokzalna", s.Do("tap buttonOk"));
		}

		[Fact]
		public void ASearchGoesOnAfterTheAppStartsAgain()
		{
			using var s = Ready("cars=0");
			s.Do("tap buttonCreate");
			// Starting again reuses the same data folder, so the app comes back to the search that
			// was running.
			s.Start();
			var screen = s.Until("screen", "toolbar: Car search");
			Assert.Contains("toolbar: Car search", screen);
			Assert.Contains("buttonCancel Button", screen);
			// Allowing three cars lets the resumed search find one.
			s.Call(HttpMethod.Post, "/test/settings?cars=3&timescale=0.1");
			Assert.Contains("activity: StatusView", s.Do("wait 7"));
		}

		[Fact]
		public void AnOrderClosedWhileTheAppWasOffIsClearedAtTheNextStart()
		{
			using var s = Ready("cars=0");
			s.Do("tap buttonCreate");
			// The order is closed on the server directly while the app still shows its search. The
			// restart must then drop it, and the server still holds exactly that one order.
			lock (s.Server.Taxi)
				s.Server.Taxi.Call("close", new JObject { ["phone"] = "0501234567", ["password"] = "secret12", ["id"] = "1" }, "");
			s.Start();
			var screen = s.Do("wait 1");
			Assert.Contains("toolbar: Where are you at?", screen);
			Assert.Single(Orders(s));
		}

		[Fact]
		public void CreateWithoutASecondStopAsksForViaCity()
		{
			// Only the pick-up is set, so creating the order asks about Via city.
			using var s = Ready("timescale=1", false);
			Assert.Contains("Via city", s.Do("tap buttonCreate"));
			// Declining sends nothing to the server.
			s.Do("tap negative");
			Assert.Empty(Orders(s));
			s.Do("tap buttonCreate");
			Assert.Contains("toolbar: Car search", s.Do("tap positive"));
			// Accepting puts ViaCity first in the order's ParameterSet.
			Assert.Equal("ViaCity", (string)Orders(s)[0]["order"]["ParameterSet"][0]);
		}

		[Fact]
		public void CancelClosesOnceOrTriesFiveTimesWithoutTheServer()
		{
			// Counts finished HTTP client activities whose full URL ends in /api/close. The count
			// is incremented atomically because listener callbacks may run on other threads.
			var closes = 0;
			using var listener = new ActivityListener
			{
				ShouldListenTo = x => x.Name == "System.Net.Http",
				Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
				ActivityStopped = a => { if (a.GetTagItem("url.full") is string url && url.EndsWith("/api/close")) Interlocked.Increment(ref closes); }
			};
			// The listener is added process-wide and stops when it is disposed at the end of the
			// test.
			ActivitySource.AddActivityListener(listener);
			using var s = Ready("cars=0");
			s.Do("tap buttonCreate");
			s.Do("tap buttonCancel");
			// With the server up, one cancel makes one close call.
			Assert.Equal(1, closes);
			s.Do("tap buttonCreate");
			// With the server disposed, the next cancel retries five times, so the total reaches
			// six.
			s.Server.Dispose();
			s.Do("tap buttonCancel");
			Assert.Equal(6, closes);
		}
	}
}
