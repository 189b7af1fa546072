using System.IO;
using System.Net.Http;
using Xunit;

namespace CalveVia.Client.Tests
{
	public class LanguageContactTests
	{
		// a new client registers from LoginView and reaches MainView
		static string Register(Session s)
		{
			s.Register();
			return s.Main();
		}

		// MainView under the first stop's map that an empty order opens at the next start
		static string Main(Session s)
		{
			s.Until("screen", "activity: MapView");
			return s.Main();
		}

		[Fact]
		public void LanguageChosenFromTheDrawerTranslatesTheScreenAndStays()
		{
			using var s = new Session();
			s.Start();
			s.Do("drawer");
			var dialog = s.Do("tap buttonLanguage");
			Assert.Contains("\"English\"", dialog);
			Assert.Contains("\"Українська\"", dialog);
			Assert.Contains("\"Русский\"", dialog);
			// Item 1 picks Ukrainian and item 2 Russian, as the toolbar texts that follow show.
			var screen = s.Do("item list 1");
			Assert.Contains("activity: LoginView", screen);
			Assert.Contains("toolbar: Вхід", screen);
			Assert.Contains("hint=\"Номер телефону\"", screen);
			// Restarting before any login must keep the chosen language.
			Assert.Contains("toolbar: Вхід", s.Start());

			Assert.Contains("\"Звідки?\"", Register(s));
			s.Do("drawer");
			s.Do("tap buttonLanguage");
			s.Do("item list 2");
			screen = Main(s);
			Assert.Contains("activity: MainView", screen);
			Assert.Contains("\"Откуда?\"", screen);
			Assert.Contains("\"Заказать такси\"", screen);
			Assert.Contains("buttonLanguage TextView \"Язык\"", s.Do("drawer"));
			s.Start();
			Assert.Contains("\"Откуда?\"", Main(s));
		}

		[Fact]
		public void ContactsListsTheServersContactsAndDialsTheOneTapped()
		{
			using var s = new Session();
			s.Start();
			Register(s);
			s.Do("drawer");
			var dialog = s.Do("tap buttonContacts");
			Assert.Contains("dialog: ContactDialog", dialog);
			Assert.Contains("\"Dispatcher\"", dialog);
			Assert.Contains("\"+380447654321\"", dialog);
			// Tapping an item of the dialog dials that contact's number.
			Assert.Contains("dialled: +380447654321", s.Do("item list 1"));

			// With a single contact, the drawer item dials it at once instead of opening
			// ContactDialog.
			s.Call(HttpMethod.Post, "/test/settings?contacts=1");
			s.Start();
			Assert.Contains("activity: MainView", Main(s));
			s.Do("drawer");
			var screen = s.Do("tap buttonContacts");
			Assert.DoesNotContain("ContactDialog", screen);
			Assert.Contains("dialled: +380441234567", screen);
		}

		[Fact]
		public void NoContactsHidesTheItem()
		{
			using var s = new Session();
			// This is set before Start, so the settings the app fetches after registering already
			// have no contacts.
			s.Call(HttpMethod.Post, "/test/settings?contacts=0");
			s.Start();
			Register(s);
			var drawer = s.Do("drawer");
			Assert.Contains("buttonExit", drawer);
			Assert.DoesNotContain("buttonContacts", drawer);
		}

		[Fact]
		public void UnavailableSavedLanguageIsIgnored()
		{
			using var s = new Session();
			Directory.CreateDirectory(s.Data);
			// "de" is not one of the offered languages, so the app falls back to English and saves
			// "en" in its place.
			File.WriteAllText(Path.Combine(s.Data, "Settings.json"), "{\"Language\":\"de\"}");
			Assert.Contains("toolbar: Login", s.Start());
			Assert.Contains("\"en\"", File.ReadAllText(Path.Combine(s.Data, "Settings.json")));
		}
	}
}
