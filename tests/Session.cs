using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace CalveVia.Client.Tests
{
	// the local servers and a phone pointed at them; Start again is the app's next start on the same phone
	sealed class Session : IDisposable
	{
		public readonly Server.Host Server = global::Server.Host.Start();
		/// <summary>
		/// A per-session directory that survives repeated Start calls, so a second Start finds the
		/// same phone's stored data.
		/// </summary>
		public readonly string Data = Path.Combine(Path.GetTempPath(), "calvevia-test-" + Guid.NewGuid().ToString("N"));
		Device.IsolatedPhone phone;

		public string Start()
		{
			// The previous phone is released before a new one opens the same data directory.
			phone?.Dispose();
			// This is process-wide and is set before the phone is created, so it is already in
			// place when the app starts.
			Environment.SetEnvironmentVariable("GOOGLEAPI_URL", Server.Url);
			phone = new Device.IsolatedPhone(Data, new Dictionary<string, string>
			{
				["settingsUrl"] = Server.Url + "/widget/online_order/taxi_service_settings.php?id={0}&protocol={1}",
				["assetPaymentsUrl"] = Server.Url + "/assetpayments/api/payment/create",
			});
			return phone.Start();
		}

		public string Do(string command) => phone.Do(command);

		// the screen once it shows `what` (on a busy machine an answer may come after the phone looked settled), at most 30 s
		public string Until(string command, string what)
		{
			var screen = Do(command);
			// 60 waits of 0.5 s is at most 30 s. The last screen is returned even if `what` never
			// showed, so callers must check it themselves.
			for (int i = 0; i < 60 && !screen.Contains(what); i++)
				screen = Do("wait 0.5");
			return screen;
		}

		// a new client registered through the app's screens with the code the server "sent"; an empty order then opens the
		// first stop's map (MapView)
		public const string Phone = "0501234567", Password = "secret12";

		public string Register()
		{
			Do("tap buttonRegister");
			Do("type edit/text2 " + Phone);
			Until("tap button_send", "RegisterOTPView");
			// The confirmation code is taken as the last space-separated word of the server's
			// reply.
			Do("type layoutConfirmationCode/text2 " + Call(HttpMethod.Get, "/test/sms?phone=" + Phone).Split(' ')[^1]);
			Do("type layoutPassword/text2 " + Password);
			Do("type layoutRepeatPassword/text2 " + Password);
			Do("type layoutName/text2 Ivan");
			return Until("tap buttonSend", "activity: MapView");
		}

		// in SearchView: the first street found for `street`, then its first building found for `building`
		public string Search(string street, string building)
		{
			Do("type editTextSearch " + street);
			Do("wait 1");
			Do("item list 0");
			Do("type editTextSearch " + building);
			Do("wait 1");
			return Do("item list 0");
		}

		// MainView under the first stop's map that an empty order opens
		public string Main()
		{
			Do("tap layoutTop");
			return Until("back", "activity: MainView");
		}

		// the server's test-only switches (stubs/Server/Host.cs)
		public string Call(HttpMethod method, string path)
		{
			using var client = new HttpClient();
			// This blocks until the body is read, and returns it whatever the status code.
			return client.Send(new HttpRequestMessage(method, Server.Url + path)).Content.ReadAsStringAsync().Result;
		}

		public void Dispose()
		{
			// The phone is null if Start was never called.
			phone?.Dispose();
			Server.Dispose();
		}
	}
}
