/*
 * Follows an order after it is created: its status screen, the current-orders list, the history
 * and repeating a past order. Order registers, can move stop A on the map, searches for B and taps
 * create. Until polls the screen until its text or predicate holds and fails the test otherwise.
 * Pins counts the map markers, and the third one is treated as the driver's.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace CalveVia.Client.Tests
{
	// jobs 15, 18, 19: following an order in StatusView, the current orders and the history, repeating a past order
	public class StatusHistoryTests
	{
		// registers, picks stop A on the map (the default: Maidan Nezalezhnosti, 1) and B by search, and orders a taxi
		static string Order(Session s, string a = null, string b = "khresh", string house = "22")
		{
			s.Start();
			s.Register();
			// A given position moves stop A on the map before it is accepted.
			if (a != null)
				s.Do("map " + a);
			s.Do("wait 1");
			s.Do("tap buttonOk");
			s.Do("item list 1");
			s.Search(b, house);
			return s.Do("tap buttonCreate");
		}

		// waits until the screen shows text, or is as ok says
		static string Until(Session s, string text, Func<string, bool> ok = null)
		{
			// Without a predicate, the text itself is what the screen must contain.
			ok ??= x => x.Contains(text);
			var screen = s.Do("screen");
			// Up to 40 waits of 0.5 each follow the first dump.
			for (int i = 0; i < 40 && !ok(screen); i++)
				screen = s.Do("wait 0.5");
			Assert.True(ok(screen), text + " not in\n" + screen);
			return screen;
		}

		/// <summary>
		/// Each match is a whole "marker …" token, so dumps from different moments can be compared
		/// marker by marker.
		/// </summary>
		static string[] Pins(string screen) => Regex.Matches(screen, @"marker \S+").Select(m => m.Value).ToArray();

		static string Menu(Session s, string item)
		{
			s.Do("drawer");
			return s.Do("tap " + item);
		}

		[Fact]
		public void Job15_TheCarComesTheTripEndsAndTheRatingReachesTheServer()
		{
			using var s = new Session();
			s.Call(HttpMethod.Post, "/test/settings?timescale=0.1");
			// timescale 0.1 makes the trip's stages run fast enough to fit in the waits.
			Order(s, "50.454 30.5155", "volod", "40");
			var screen = Until(s, "activity: StatusView");
			Assert.Contains("toolbar: Car will arrive | in 1 min", screen);
			Assert.Contains("\"Skoda Octavia, white, AA 1234 KA\"", screen);
			Assert.Contains("buttonCancel", screen);
			// With three markers, the third is the driver's. The wait after it ends once that
			// marker's text changes.
			Assert.Equal(3, Pins(screen).Length);
			var driver = Pins(screen)[2];
			Assert.Contains("Car will arrive", Until(s, "the driver moved", x => !x.Contains(driver)));
			Assert.Contains("dialled: +380671112233", s.Do("tap buttonCallDriver"));

			screen = Until(s, "toolbar: Car has arrived | Driver is waiting");
			Assert.Contains("buttonFinish", screen);
			// Once the car has arrived, cancelling is no longer offered, and finishing is.
			Assert.DoesNotContain("buttonCancel", screen);
			Until(s, "toolbar: Journey has started");
			screen = Until(s, "toolbar: Rate journey | Order have been closed");
			// The rating starts at 5/5, and the 4 and comment typed next are read back from the
			// server's record for order 1.
			Assert.Contains("ratingBar RatingBar rating=5/5", screen);
			s.Do("type ratingBar 4");
			s.Do("type inputArea Quick and clean");
			Assert.Contains("activity: MapView", s.Do("menu toolbarActionOk"));
			var rating = s.Server.Taxi.Rating(1);
			Assert.Equal(4, (double)rating["rating"]);
			Assert.Equal("Quick and clean", (string)rating["comment"]);

			screen = Menu(s, "buttonOrderHistory");
			Assert.Contains("\"Done\"", screen);
			Assert.Contains("\"Volodymyrska St, 40\"", screen);
			screen = s.Do("item list 0");
			Assert.Contains("toolbar: Order history", screen);
			Assert.Contains("\"Done\"", screen);
			// The history entry opens without the modal layout.
			Assert.DoesNotContain("layoutModal", screen);
		}

		[Fact]
		public void Job18_CurrentOrdersOpensAnOpenOrderAndTheHistoryAClosedOne()
		{
			using var s = new Session();
			Order(s);
			// At the default timescale, the car is reported 6 minutes away.
			Assert.Contains("toolbar: Car will arrive | in 6 min", Until(s, "activity: StatusView"));
			var screen = Menu(s, "buttonCurrentOrders");
			Assert.Contains("toolbar: Current orders", screen);
			Assert.Contains("\"Car found\"", screen);
			Assert.Contains("\"Khreshchatyk St, 22\"", screen);
			// The current orders list shows the order's cost, 47.
			Assert.Contains("\"47\"", screen);
			screen = s.Do("item list 0");
			Assert.Contains("activity: StatusView", screen);
			Assert.Contains("toolbar: Car will arrive", screen);
			Until(s, "the driver moved", x => !x.Contains(Pins(screen)[2]));
			s.Do("wait 2");

			// Cancelling from a status opened through the list goes back to that list, and swiping
			// the list reloads it as empty.
			Assert.Contains("activity: OrderListView", s.Do("tap buttonCancel"));
			Assert.Contains("\"No orders\"", s.Do("swipe list_layout"));
			screen = Menu(s, "buttonOrderHistory");
			Assert.Contains("\"Client refusal\"", screen);
			Assert.Contains("\"Maidan Nezalezhnosti, 1\"", screen);
			Assert.Contains("\"Khreshchatyk St, 22\"", screen);
			Assert.Contains("\"47\"", screen);
			screen = s.Do("item list 0");
			Assert.Contains("toolbar: Order history", screen);
			Assert.Contains("\"Client refusal\"", screen);
			Assert.Contains("buttonRepeatOrder", screen);
			// A closed order can be repeated, and it has no driver to call.
			Assert.DoesNotContain("buttonCallDriver", screen);
			Assert.Contains("activity: OrderListView", s.Do("back"));
		}

		[Fact]
		public void Job19_ACancelledOrdersRepeatStartsItsRouteAgain()
		{
			using var s = new Session();
			Order(s);
			Until(s, "activity: StatusView");
			// Cancelling from a status reached straight after create goes back to MainView.
			Assert.Contains("activity: MainView", s.Do("tap buttonCancel"));
			Assert.Contains("\"Client refusal\"", Menu(s, "buttonOrderHistory"));
			s.Do("item list 0");
			// The repeat refills both stops of the cancelled order on MainView.
			var screen = s.Do("tap buttonRepeatOrder");
			Assert.Contains("activity: MainView", screen);
			Assert.Contains("\"A\"\n            android:text1 TextView \"Maidan Nezalezhnosti, 1\"", screen);
			Assert.Contains("\"B\"\n            android:text1 TextView \"Khreshchatyk St, 22\"", screen);
			Assert.Contains("toolbar: Car search", s.Do("tap buttonCreate"));
			Assert.Contains("\"Car search\"", Menu(s, "buttonCurrentOrders"));
		}

		[Fact]
		public void ADriverLocationOlderThanThreeMinutesHidesThePin()
		{
			using var s = new Session();
			s.Call(HttpMethod.Post, "/test/settings?lag=170");
			Order(s);
			// lag=170 keeps the driver's marker, lag=190 drops it, leaving two, and lag=0 brings
			// it back.
			Assert.Equal(3, Pins(Until(s, "activity: StatusView")).Length);
			s.Call(HttpMethod.Post, "/test/settings?lag=190");
			Until(s, "no driver", x => Pins(x).Length == 2);
			s.Call(HttpMethod.Post, "/test/settings?lag=0");
			Until(s, "the driver", x => Pins(x).Length == 3);
		}

		[Fact]
		public void TheHistoryTellsNoCarAndRefusalFromDoneAndTheCurrentListHoldsOpenOrdersOnly()
		{
			using var s = new Session();
			s.Call(HttpMethod.Post, "/test/settings?timescale=0.05&cars=0");
			Order(s);
			// No car is found, and dismissing the repeat dialog leaves that order closed as No
			// car.
			Until(s, "dialog: RepeatDialog");
			s.Do("tap order_repeat_cancel");
			s.Do("tap buttonCreate");
			s.Do("tap buttonCancel");
			var screen = Menu(s, "buttonOrderHistory");
			// Newest first: the later refused order is item 0, and the No car order is item 1.
			Assert.Matches("\\[0\\]\n.*\n.*\n.*\n.*\"Client refusal\"", screen);
			Assert.Matches("\\[1\\]\n.*\n.*\n.*\n.*\"No car\"", screen);
			// Neither closed order shows a car.
			Assert.DoesNotContain("layout_car", screen);
			Assert.Contains("\"No orders\"", Menu(s, "buttonCurrentOrders"));
		}

		[Fact]
		public void TheHistoryPagesByTenFromTheLoadedCount()
		{
			using var s = new Session();
			Order(s);
			s.Do("tap buttonCancel");
			// Together with the first order, this makes eleven cancelled orders.
			for (int i = 0; i < 10; i++)
			{
				s.Do("tap buttonCreate");
				s.Do("tap buttonCancel");
			}
			// Counts only list items at the history list's indentation.
			var items = new Regex(@"^      \[\d+\]", RegexOptions.Multiline);
			Assert.Equal(10, items.Matches(Menu(s, "buttonOrderHistory")).Count);
			// Scrolling loads the eleventh and last order. A second scroll finds nothing more, and
			// a refresh goes back to ten.
			Assert.Equal(11, items.Matches(s.Do("scroll list")).Count);
			Assert.Equal(11, items.Matches(s.Do("scroll list")).Count);
			Assert.Equal(10, items.Matches(s.Do("swipe list_layout")).Count);
		}
	}
}
