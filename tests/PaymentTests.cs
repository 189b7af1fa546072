/*
 * Checks the order's payment method, the saved-methods screen and adding a card through the card
 * web form. The server's test switches decide each outcome: approve marks a card as approved and
 * status sets the transaction status code. A web form is finished by sending the webview to Return
 * with a result value, or by the form's script bridge through "js formClosed". The helpers wait
 * until an expected text appears and assert it, so a missing screen fails at the step that
 * expected it.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace CalveVia.Client.Tests
{
	// jobs 20-22: the order's payment method (MethodDialog), saved methods (MethodView), a card added through AssetPayments
	public class PaymentTests
	{
		/// <summary>
		/// The form is sent here with result appended, for example success or fail.
		/// </summary>
		const string Return = "http://127.0.0.1:8080/calvevia?result=";

		// a registered client on MainView
		static Session LoggedIn()
		{
			var s = new Session();
			s.Start();
			s.Register();
			// Register leaves the app on the first stop's map, and Main backs out of it to
			// MainView.
			s.Main();
			return s;
		}

		// MainView under the first stop's map that an empty order opens
		static string Main(Session s, string command)
		{
			// Waits for the map that a new, empty order opens before leaving it for MainView.
			s.Until(command, "activity: MapView");
			return s.Main();
		}

		static string Until(Session s, string command, string what)
		{
			// Unlike Session.Until, this fails the test when the text never appears.
			var screen = s.Until(command, what);
			Assert.Contains(what, screen);
			return screen;
		}

		// Add card, Yes: the card form
		static void Form(Session s)
		{
			s.Do("tap buttonAddCard");
			// The tap answers yes to the confirm alert, which opens the web form.
			Until(s, "tap positive", "web_view_add_card");
		}

		// the card form, the test's own call approves the card (none: declined), the form returns with result
		static string AddCard(Session s, string card, string result = "success")
		{
			Form(s);
			// With no card, nothing is approved and the form's return is expected to end in the
			// Error dialog.
			if (card != null)
				s.Call(HttpMethod.Post, "/test/approve?card=" + card);
			// The masked card is recognised by its first six digits followed by an asterisk, so
			// card needs at least six characters.
			return Until(s, "go " + Return + result, card == null ? "dialog: Error" : card[..6] + "*");
		}

		static string Point(Session s, int n, string at)
		{
			s.Do("item list " + n);
			s.Do("menu action_map");
			Until(s, "map " + at, "action_ok");
			// After the first stop, MainView asks "Where to?". After later stops a cost is shown.
			return Until(s, "tap buttonOk", n == 0 ? "text1 TextView \"Where to?\"" : "layoutCost");
		}

		/// <summary>
		/// Keeps the screen from "fragment" onward so that two screens can be compared by their
		/// list alone. The text must be present, or the range throws.
		/// </summary>
		static string List(string screen) => screen[screen.IndexOf("fragment")..];

		static string Methods(Session s)
		{
			s.Do("drawer");
			return s.Do("tap buttonPaymentMethod");
		}

		[Fact]
		public void MethodDialogChangesTheOrdersMethodAndTheCostIsRecalculated()
		{
			using var s = LoggedIn();
			Point(s, 0, "50.4501 30.5234");
			var screen = Point(s, 1, "50.4405 30.4895");
			// Takes the first text2 value made only of digits, which is the cost before the method
			// changes.
			var cost = Regex.Match(screen, "text2 TextView \"(\\d+)\"").Groups[1].Value;
			Assert.Contains("text2 TextView \"Cash\"", screen);
			s.Do("tap layoutCostPaymentMethod");
			Assert.Contains("555544******1111", AddCard(s, "5555444433331111"));
			screen = Until(s, "item list 1", "layoutCost");
			Assert.DoesNotContain("dialog: MethodDialog", screen);
			// Picking the second entry of the dialog sets the new card as the method and closes
			// the dialog. The cost stays the same as the one captured before the change.
			Assert.Contains("image=ic_card_master", screen);
			Assert.Contains("text2 TextView \"555544******1111\"", screen);
			Assert.Contains($"text2 TextView \"{cost}\"", screen);
			Assert.DoesNotContain("crash:", screen);
		}

		[Fact]
		public void MethodViewMarksADefaultDeletesACardAndKeepsTheListAfterARestart()
		{
			using var s = LoggedIn();
			Methods(s);
			AddCard(s, "5555444433331111");
			AddCard(s, "4111111111111111");
			// icon2 of the third entry marks that card as the default.
			s.Do("tap list/2/icon2");
			var screen = s.Do("swipe list 1");
			Assert.DoesNotContain("555544", screen);
			// The first entry cannot be swiped away.
			Assert.Contains("swipe: item 0 of list does not swipe that way", s.Do("swipe list 0"));
			// The default card's entry is followed, two lines on, by the selected mark.
			Assert.Matches("411111\\*+1111\"\n.*\n.*image=mobile_auto_selected", screen);
			s.Do("back");
			s.Start();
			Main(s, "screen");
			// After a restart, the list matches the one seen before.
			Assert.Equal(List(screen), List(Methods(s)));
		}

		[Fact]
		public void AddCardShowsTheConfirmAlertThenTheFormAndReportsADeclinedCard()
		{
			using var s = LoggedIn();
			Methods(s);
			Assert.Contains("authorized for an amount of 1 UAH", s.Do("tap buttonAddCard"));
			Assert.Contains("activity: AddCardView", Until(s, "tap positive", "web_view_add_card WebView"));
			// Closing the form through the script bridge without any approval ends in the "Unknown
			// error" dialog, and no card entry is added.
			s.Do("js formClosed");
			var screen = Until(s, "wait 5", "dialog: Error");
			Assert.Contains("activity: MethodView", screen);
			Assert.Contains("dialog: Error\n  \"Unknown error\"", screen);
			Assert.DoesNotContain("[1]", screen);
		}

		[Fact]
		public void ANewOrderTakesTheDefaultMethodAlsoAfterARestartAndDeletingTheDefaultCardMakesCashTheDefault()
		{
			using var s = LoggedIn();
			Methods(s);
			AddCard(s, "4111111111111111");
			s.Do("tap list/1/icon2");
			// Marking a new default does not change the method of the order already open, which
			// still shows Cash.
			Assert.Contains("text2 TextView \"Cash\"", s.Do("back"));
			s.Do("drawer");
			Until(s, "tap buttonNewOrder", "action_ok");
			// A new order takes the default card.
			Assert.Contains("text2 TextView \"411111******1111\"", s.Do("tap buttonOk"));
			s.Start();
			Until(s, "screen", "text2 TextView \"411111******1111\"");
			Methods(s);
			// Deleting the default card moves the selected mark to Cash.
			Assert.Matches("Cash\"\n.*\n.*image=mobile_auto_selected", s.Do("swipe list 1"));
			s.Do("back");
			s.Do("drawer");
			Until(s, "tap buttonNewOrder", "action_ok");
			Assert.Contains("text2 TextView \"Cash\"", s.Do("tap buttonOk"));
		}

		[Fact]
		public void AddCardReportsAFailedFormOrADeclinedPaymentAndAddsNothing()
		{
			using var s = LoggedIn();
			Methods(s);
			// A failed form and a successful return without an approved card both end in the error
			// and add no entry.
			foreach (var result in new[] { "fail", "success" })
			{
				var screen = AddCard(s, null, result);
				Assert.Contains("activity: MethodView", screen);
				Assert.Contains("dialog: Error\n  \"Unknown error\"", screen);
				Assert.DoesNotContain("[1]", s.Do("tap positive"));
			}
			// the transaction's status cannot be had
			Form(s);
			// A 500 from the status lookup also ends in an error with no card added.
			s.Call(HttpMethod.Post, "/test/status?code=500");
			var failed = Until(s, "go " + Return + "success", "activity: MethodView");
			Assert.Contains("dialog: Error", failed);
			Assert.DoesNotContain("[1]", failed);
		}

		[Fact]
		public void AddCardWaitsForAPendingPaymentAndTakesACardApprovedAfterTheFormClosedItself()
		{
			using var s = LoggedIn();
			Methods(s);
			Form(s);
			// Status code 0 leaves the payment pending: the form stays open past the return, and a
			// later approval still adds the card.
			s.Call(HttpMethod.Post, "/test/status?code=0");
			s.Do("go " + Return + "success");
			Assert.Contains("activity: AddCardView", s.Do("wait 6"));
			s.Call(HttpMethod.Post, "/test/approve?card=5555444433331111");
			Until(s, "wait 1", "555544*");
			// the form's own Close button, through the script bridge, after the card was approved
			Form(s);
			s.Call(HttpMethod.Post, "/test/approve?card=4111111111111111");
			// An approval that comes before the form's own close is taken when the form closes.
			Assert.Contains("activity: MethodView", Until(s, "js formClosed", "411111*"));
		}
	}
}
