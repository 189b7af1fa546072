/*
 * Builds routes: stops come from the map, the phone's location, street-then-building search and
 * popular places. Stops are then added, reordered, deleted or replaced by Via city. Register runs
 * the app's own registration and leaves it on the first stop's map. TwoStops accepts the default
 * pick-up and searches for a second stop. Positions in the route list are reached by index: item 0
 * is the first stop (A), item 1 the second (B), and so on. The asserts read letters, addresses,
 * markers and route lines from the screen dump, so the exact text and indentation matter.
 */
using System.Net.Http;
using Xunit;

namespace CalveVia.Client.Tests
{
	// jobs 6-7: the route's stops picked by search, on the map, from popular places or the phone's location; the stops edited
	public class RouteTests
	{
		// registers through the app's screens; a new order then opens the first stop's map
		static string Register(Session s)
		{
			s.Start();
			s.Register();
			// The wait lets the map settle before the caller reads or accepts its address.
			return s.Do("wait 1");
		}

		// the map's first stop at the default location (Maidan Nezalezhnosti, 1), then stop B searched for: Khreshchatyk St, 22
		static string TwoStops(Session s)
		{
			Register(s);
			s.Do("tap buttonOk");
			s.Do("item list 1");
			// Until waits out the search's delay until the street shows, and then item 0 picks it.
			s.Until("type editTextSearch khresh", "\"Khreshchatyk St\"");
			s.Do("item list 0");
			s.Until("type editTextSearch 22", "\"Khreshchatyk St, 22\"");
			return s.Do("item list 0");
		}

		[Fact]
		public void Job6_StopsFromTheMapTheLocationASearchAndPopularPlaces()
		{
			using var s = new Session();
			var screen = Register(s);
			Assert.Contains("activity: MapView", screen);
			Assert.Contains("toolbar: Where are you at?", screen);
			// A phone location moves the map camera to it, and the address under it follows after
			// the wait.
			Assert.Contains("map: camera 50.4416,30.5117", s.Do("location 50.4416 30.5117"));
			Assert.Contains("\"Volodymyrska St, 60\"", s.Do("wait 1"));
			// Tapping the map moves the pick-up, whose address then resolves to the one checked
			// next.
			s.Do("map 50.4468 30.5211");
			Assert.Contains("\"Khreshchatyk St, 22\"", s.Do("wait 1"));
			screen = s.Do("tap buttonOk");
			Assert.Contains("activity: MainView", screen);
			Assert.Contains("\"Khreshchatyk St, 22\"", screen);

			Assert.Contains("activity: SearchView", s.Do("item list 1"));
			s.Do("type editTextSearch volod");
			Assert.Contains("\"Volodymyrska St\"", s.Do("wait 1"));
			// Picking a street switches the search to buildings of that street.
			Assert.Contains("hint=\"Building search\"", s.Do("item list 0"));
			s.Do("type editTextSearch 4");
			Assert.Contains("\"Volodymyrska St, 40\"", s.Do("wait 1"));
			screen = s.Do("item list 0");
			Assert.Contains("activity: MainView", screen);
			Assert.Contains("\"Volodymyrska St, 40\"", screen);

			// an order of this route makes its stops the client's popular places
			s.Do("tap buttonCreate");
			s.Do("tap buttonCancel");
			screen = s.Do("item list 1");
			Assert.Contains("activity: PointView", screen);
			// The newlines are replaced so that the pattern can span the whole list. [^$] matches
			// any character except a literal dollar sign.
			Assert.Matches("layoutPopularAddress[^$]*Khreshchatyk St, 22[^$]*Volodymyrska St, 40", screen.Replace("\n", " "));
			screen = s.Do("item list 0");
			Assert.Contains("activity: MainView", screen);
			// Choosing the first popular place fills stop B.
			Assert.Matches("\\[1\\][^\\[]*Khreshchatyk St, 22", screen);
		}

		[Fact]
		public void Job7_TheRouteShowsItsStopsWhichAreAddedDeletedReorderedOrGoViaCity()
		{
			using var s = new Session();
			var screen = TwoStops(s);
			Assert.Contains("[1]\n            android:icon PointTextView \"B\"\n            android:text1 TextView \"Khreshchatyk St, 22\"", screen);
			// Each stop has a map marker, and two stops are joined by a route line.
			Assert.Contains("marker 50.449439,30.525373", screen);
			Assert.Contains("marker 50.4468,30.521", screen);
			Assert.Contains("line of", s.Do("screen"));

			Assert.Contains("activity: SearchView", s.Do("tap buttonAddPoint"));
			s.Do("menu action_map");
			s.Until("map 50.4405 30.4895", "Vokzalna Sq, 1");
			screen = s.Do("tap buttonOk");
			Assert.Contains("\"C\"\n            android:text1 TextView \"Vokzalna Sq, 1\"", screen);

			// Dragging C up to position 1 swaps the letters of the two addresses.
			screen = s.Do("drag list 2 1");
			Assert.Contains("\"B\"\n            android:text1 TextView \"Vokzalna Sq, 1\"", screen);
			Assert.Contains("\"C\"\n            android:text1 TextView \"Khreshchatyk St, 22\"", screen);
			// Swiping B deletes it, and the next stop takes the letter B.
			screen = s.Do("swipe list 1");
			Assert.DoesNotContain("Vokzalna", screen);
			Assert.Contains("\"B\"\n            android:text1 TextView \"Khreshchatyk St, 22\"", screen);

			Assert.Contains("buttonViaCity", s.Do("item list 1"));
			// Via city replaces B, and then its marker and the route line are gone.
			screen = s.Do("tap buttonViaCity");
			Assert.Contains("\"B\"\n            android:text1 TextView \"Via city\"", screen);
			Assert.DoesNotContain("marker 50.4468", screen);
			Assert.DoesNotContain("line of", s.Do("screen"));
		}

		[Fact]
		public void AnAddressSearchNeedsThreeLettersABuildingSearchNoneAndUnknownTextAsksGoogle()
		{
			using var s = new Session();
			Register(s);
			s.Do("tap layoutTop");
			s.Do("tap layoutAddress");
			s.Do("type editTextSearch vo");
			// Two letters give no results, and three do.
			Assert.DoesNotContain("[0]", s.Do("wait 1"));
			s.Do("type editTextSearch vol");
			Assert.Contains("\"Volodymyrska St\"", s.Do("wait 1"));
			s.Do("item list 0");
			// A building search already answers a single digit.
			s.Do("type editTextSearch 6");
			Assert.Contains("\"Volodymyrska St, 60\"", s.Do("wait 1"));
			s.Do("back");
			s.Do("tap layoutAddress");
			// Text that is not a street followed by a building is still answered, through the
			// geocoding lookup that Session points at the local server.
			s.Do("type editTextSearch vokzalna 2");
			Assert.Contains("\"Vokzalna Sq, 2\"", s.Do("wait 1"));
		}

		[Fact]
		public void ViaCityIsARouteWithoutDestinationWhoseStopsStayInPlace()
		{
			using var s = new Session();
			Register(s);
			s.Do("tap buttonOk");
			var screen = s.Do("tap buttonCreate");
			Assert.Contains("dialog: Incorrect route", screen);
			Assert.Contains("\"Second point is empty. Do you want to add \"Via city\" attribute and proceed?\"", screen);
			// Agreeing to the Via city prompt creates the order straight away.
			Assert.Contains("toolbar: Car search", s.Do("tap positive"));
			screen = s.Do("tap buttonCancel");
			Assert.Contains("\"B\"\n            android:text1 TextView \"Via city\"", screen);
			// The Via city route costs 140, and adding a stop C raises it to 149.
			Assert.Contains("\"140\"", screen);
			s.Do("tap buttonAddPoint");
			screen = s.Search("prorizna", "12");
			Assert.Contains("\"C\"\n            android:text1 TextView \"Prorizna St, 12\"", screen);
			Assert.Contains("\"149\"", screen);
			// A stop after Via city cannot be dragged.
			Assert.Contains("drag: item 2 of list does not move", s.Do("drag list 2 1"));
		}

		[Fact]
		public void TheFirstStopIsNeitherDeletedNorMovedAndTheSecondNotAboveIt()
		{
			using var s = new Session();
			TwoStops(s);
			s.Do("tap buttonAddPoint");
			s.Search("prorizna", "12");
			// A cannot be deleted or moved, and B cannot be placed above it.
			Assert.Contains("swipe: item 0 of list does not swipe that way", s.Do("swipe list 0"));
			Assert.Contains("drag: item 0 of list does not move", s.Do("drag list 0 1"));
			var screen = s.Do("drag list 1 0");
			Assert.Contains("drag: item 1 of list stops there", screen);
			Assert.Contains("\"A\"\n            android:text1 TextView \"Maidan Nezalezhnosti, 1\"", screen);
			// a middle stop of four moves either way
			s.Do("tap buttonAddPoint");
			s.Search("volod", "4");
			screen = s.Do("drag list 2 1");
			Assert.Contains("\"B\"\n            android:text1 TextView \"Prorizna St, 12\"", screen);
		}

		[Fact]
		public void AnEmptyRouteIsIncorrectAndOpensTheFirstStop()
		{
			using var s = new Session();
			Register(s);
			s.Do("tap layoutTop");
			// Leaving the first stop's search by going back leaves the route with no stops.
			s.Do("back");
			var screen = s.Do("tap buttonCreate");
			Assert.Contains("dialog: Incorrect route", screen);
			Assert.Contains("Route is empty. Do you want to enter first point's details?", screen);
			screen = s.Do("tap positive");
			Assert.Contains("activity: SearchView", screen);
			Assert.Contains("toolbar: Where are you at?", screen);
		}
	}
}
