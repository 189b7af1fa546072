using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace CalveVia.Client.Tests
{
	public class AccountTests
	{
		// MainView, or the point screen it opens at once for an empty order
		const string Phone = "0671234567", Main = "activity: MainView|Where are you at\\?";

		// the screen once it shows `expect` (a request may still be on its way when the phone looks idle), at most 30 s
		static string Until(Session s, string expect, string screen)
		{
			// Polls at most 30 times. If expect never matches, the last screen is returned as it
			// is and the caller's assertion reports the mismatch. expect is a regular expression,
			// which is why Main escapes its question mark and uses | to accept either screen.
			for (int i = 0; i < 30 && !Regex.IsMatch(screen, expect); i++)
				screen = s.Do("wait 1");
			return screen;
		}

		static string Do(Session s, string command, string expect) => Until(s, expect, s.Do(command));

		/// <summary>
		/// The SMS text ends in the code, as the first test checks, so the last space-separated
		/// word is the code. The server draws codes from 1000 to 9999 and keeps only the newest per
		/// phone, so this must run after SendPhone.
		/// </summary>
		static string Code(Session s) => s.Call(HttpMethod.Get, "/test/sms?phone=" + Phone).Split(' ')[^1];

		// RegisterOTPView's fields, then Send
		static string Otp(Session s, string code, string password, string repeat, string name, string expect = Main)
		{
			// A null code types nothing into the confirmation field, for the finishing screen that
			// has none.
			if (code != null) s.Do("type layoutConfirmationCode/text2 " + code);
			s.Do("type layoutPassword/text2 " + password);
			s.Do("type layoutRepeatPassword/text2 " + repeat);
			if (name != null) s.Do("type layoutName/text2 " + name);
			return Do(s, "tap buttonSend", expect);
		}

		static string SendPhone(Session s) => Do(s, "tap button_send", "activity: RegisterOTPView");

		static string Register(Session s)
		{
			s.Do("tap buttonRegister");
			s.Do("type edit/text2 " + Phone);
			SendPhone(s);
			return Otp(s, Code(s), "secret12", "secret12", "Ivan");
		}

		static string Login(Session s, string phone, string password, string expect = Main)
		{
			s.Do("type layoutPhoneNumber/text1 " + phone);
			s.Do("type layoutPassword/text1 " + password);
			return Do(s, "tap buttonLogin", expect);
		}

		static string ChangeAccount(Session s)
		{
			s.Do("drawer");
			return s.Do("tap buttonChangeAccount");
		}

		[Fact]
		public void RegisterWithTheServersCodeReachesMainView()
		{
			using var s = new Session();
			s.Start();
			s.Do("tap buttonRegister");
			s.Do("type edit/text2 " + Phone);
			Assert.Contains("hint=\"Confirmation code\"", SendPhone(s));
			Assert.Contains("CalveVia code: ", s.Call(HttpMethod.Get, "/test/sms?phone=" + Phone));
			Assert.Matches(Main, Otp(s, Code(s), "secret12", "secret12", "Ivan"));
		}

		[Fact]
		public void RegisterReportsTheSettingsThatFailAfterIt()
		{
			using var s = new Session();
			s.Start();
			s.Do("tap buttonRegister");
			s.Do("type edit/text2 " + Phone);
			SendPhone(s);
			// Makes the server fail its settings call. Registration itself still succeeds, but the
			// error must be shown while the app stays on RegisterOTPView.
			s.Call(HttpMethod.Post, "/test/settings?fail=settings");
			var screen = Otp(s, Code(s), "secret12", "secret12", "Ivan", "dialog: Error");
			Assert.Contains("Service unavailable", screen);
			Assert.Contains("activity: RegisterOTPView", screen);
		}

		[Fact]
		public void ChangeAccountLogsInWithPhoneAndPassword()
		{
			using var s = new Session();
			s.Start();
			Register(s);
			Assert.Contains("toolbar: Change account", ChangeAccount(s));
			Assert.Matches(Main, Login(s, Phone, "secret12"));
		}

		[Fact]
		public void SavedPhoneAndPasswordLogInAtNextStart()
		{
			using var s = new Session();
			s.Start();
			Register(s);
			// A second Start in the same session must log in with the saved phone and password,
			// with no typing.
			Assert.Matches(Main, Until(s, Main, s.Start()));
		}

		[Fact]
		public void ForgotPasswordSetsANewPasswordThatLogsIn()
		{
			using var s = new Session();
			s.Start();
			Register(s);
			ChangeAccount(s);
			Assert.Contains("toolbar: Password recovery", s.Do("tap buttonForgotPassword"));
			Assert.Contains("toolbar: Password recovery", SendPhone(s));
			Assert.Matches(Main, Otp(s, Code(s), "newpass7", "newpass7", null));
			ChangeAccount(s);
			// The old password is refused now. Tapping positive closes the error dialog before the
			// retry.
			Assert.Contains("Wrong phone number or password", Login(s, Phone, "secret12", "dialog: Error"));
			s.Do("tap positive");
			Assert.Matches(Main, Login(s, Phone, "newpass7"));
		}

		[Fact]
		public void FinishingARegistrationWithoutPasswordSetsOne()
		{
			using var s = new Session();
			s.Start();
			Register(s);
			// the company's server starts anew: the saved phone is not registered there
			s.Server.Dispose();
			// The new host listens on the old port, so the app's requests reach it, while its
			// in-memory users start empty.
			using var server = global::Server.Host.Start(new Uri(s.Server.Url).Port);
			Assert.Contains("The phone number is not registered", Until(s, "dialog: Error", s.Start()));
			s.Do("tap positive");
			s.Do("tap buttonRegister");
			// The server's register call adds the phone without a password. Such a user can log in
			// with usepassword=false, and registerotp with finish=true sets the password without
			// checking a code.
			SendPhone(s);
			// the next start: the saved phone without a password finishes its registration, no code asked
			var screen = Until(s, "toolbar: Finishing registration", s.Start());
			Assert.Contains("toolbar: Finishing registration", screen);
			Assert.DoesNotContain("Confirmation code", screen);
			Assert.Matches(Main, Otp(s, null, "other123", "other123", "Olena"));
			Assert.Matches(Main, Until(s, Main, s.Start()));
		}

		[Fact]
		public void LoginShowsTheAppsAndTheServersErrorsAndStaysOnLoginView()
		{
			using var s = new Session();
			s.Start();
			foreach (var (phone, password, error) in new[]
			{
				("", "secret12", "Field \"Phone number\" is empty"),
				(Phone, "", "Field \"Password\" is empty"),
				(Phone, "short", "Field \"Password\" contains a string with invalid length. Valid length is 6-32 symbols"),
				(Phone, "secret12", "The phone number is not registered"),
			})
			{
				// Each row fails one check. The first three are field checks; the last is the
				// server's code 3 answer, since no client is registered yet.
				var screen = Login(s, phone, password, "dialog: Error");
				Assert.Contains(error, screen);
				Assert.Contains("activity: LoginView", screen);
				s.Do("tap positive");
			}
			Register(s);
			ChangeAccount(s);
			// secret13 differs from the registered secret12 by one character, so the server
			// answers code 2.
			var wrong = Login(s, Phone, "secret13", "dialog: Error");
			Assert.Contains("Wrong phone number or password", wrong);
			Assert.Contains("activity: LoginView", wrong);
			// the wrong password forgot the saved one: the next start does not log in
			Assert.Contains("activity: LoginView", Until(s, "dialog: Error", s.Start()));
		}

		[Fact]
		public void RegisterChecksItsFieldsAndTheCode()
		{
			using var s = new Session();
			s.Start();
			s.Do("tap buttonRegister");
			Assert.Contains("Field \"Phone number\" is empty", Do(s, "tap button_send", "dialog: Error"));
			s.Do("tap positive");
			s.Do("type edit/text2 " + Phone);
			SendPhone(s);
			// A code of 1 can never match a server code of 1000 to 9999, so the last row, whose
			// fields are all valid, gets "Wrong confirmation code".
			foreach (var (code, password, repeat, name, error) in new[]
			{
				("", "secret12", "secret12", "Ivan", "Field \"Confirmation code\" is empty"),
				("1", "short", "short", "Ivan", "Valid length is 6-32 symbols"),
				("1", "secret12", "", "Ivan", "Field \"Repeat password\" is empty"),
				("1", "secret12", "secret13", "Ivan", "Passwords aren't equal"),
				("1", "secret12", "secret12", "", "Field \"Name\" is empty"),
				("1", "secret12", "secret12", "Ivan", "Wrong confirmation code"),
			})
			{
				var screen = Otp(s, code, password, repeat, name, "dialog: Error");
				Assert.Contains(error, screen);
				Assert.Contains("activity: RegisterOTPView", screen);
				s.Do("tap positive");
			}
			// Code(s) still reads the code sent by SendPhone: the server removes a code only when
			// it matches, so the wrong tries above did not consume it.
			Assert.Matches(Main, Otp(s, Code(s), "secret12", "secret12", "Ivan"));
		}
	}
}
