using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace CalveVia.Client.Tests
{
	// the local servers and a phone pointed at them; Start again is the app's next start on the same phone
	sealed class Session : IDisposable
	{
		public readonly Server.Host Server = global::Server.Host.Start();
		public readonly string Data = Path.Combine(Path.GetTempPath(), "calvevia-test-" + Guid.NewGuid().ToString("N"));
		Device.IsolatedPhone phone;

		public string Start()
		{
			phone?.Dispose();
			Environment.SetEnvironmentVariable("GOOGLEAPI_URL", Server.Url);
			phone = new Device.IsolatedPhone(Data, new Dictionary<string, string>
			{
				["settingsUrl"] = Server.Url + "/widget/online_order/taxi_service_settings.php?id={0}&protocol={1}",
				["assetPaymentsUrl"] = Server.Url + "/assetpayments/api/payment/create",
			});
			return phone.Start();
		}

		public string Do(string command) => phone.Do(command);

		// the server's test-only switches (stubs/Server/Host.cs)
		public string Call(HttpMethod method, string path)
		{
			using var client = new HttpClient();
			return client.Send(new HttpRequestMessage(method, Server.Url + path)).Content.ReadAsStringAsync().Result;
		}

		public void Dispose()
		{
			phone?.Dispose();
			Server.Dispose();
		}
	}
}
