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
			s.Do("tap buttonRegister");
			s.Do("type text2 0501234567");
			s.Do("tap button_send");
			var code = s.Call(HttpMethod.Get, "/test/sms?phone=0501234567").Split(' ')[^1];
			s.Do("type layoutConfirmationCode/text2 " + code);
			s.Do("type layoutPassword/text2 secret12");
			s.Do("type layoutRepeatPassword/text2 secret12");
			s.Do("type layoutName/text2 Ivan");
			s.Do("tap buttonSend");
			return Main(s);
		}

		// MainView under the first stop's map that an empty order opens
		static string Main(Session s)
		{
			s.Do("wait 1");
			s.Do("tap layoutTop");
			return s.Do("back");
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
			var screen = s.Do("item list 1");
			Assert.Contains("activity: LoginView", screen);
			Assert.Contains("toolbar: Вхід", screen);
			Assert.Contains("hint=\"Номер телефону\"", screen);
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
			Assert.Contains("dialled: +380447654321", s.Do("item list 1"));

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
			File.WriteAllText(Path.Combine(s.Data, "Settings.json"), "{\"Language\":\"de\"}");
			Assert.Contains("toolbar: Login", s.Start());
			Assert.Contains("\"en\"", File.ReadAllText(Path.Combine(s.Data, "Settings.json")));
		}
	}
}
