/*
 * Checks that a fresh app opens on the login screen with its fields and register button. The
 * assembly runs all its tests one at a time.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalveVia.Client.Tests
{
	public class StartTests
	{
		[Fact]
		public void AppStartsOnLoginViewWithPhoneAndPasswordFields()
		{
			using var session = new Session();
			var screen = session.Start();
			Assert.Contains("activity: LoginView", screen);
			Assert.Contains("EditText hint=\"Phone number\"", screen);
			Assert.Contains("EditText hint=\"Password (6-32 symbols)\"", screen);
			Assert.Contains("buttonRegister", screen);
		}
	}
}
