/*
 * Runs scripted device sessions against a fresh backend and checks the printed log. A push message
 * is saved to the server, shown as a snackbar, closed by its action and listed under tab 3 of the
 * transactions screen. A refreshed push token is saved both before and after login.
 */
using Xunit;

namespace RallaBex.Tests
{
	// Push notifications and Firebase token refresh.
	public class PushTests {
		[Fact]
		public void PushIsSavedShownAndListedInOtherEvents() {
			using var backend = new Backend();
			string output = Device.Run(backend, Device.NewData(), Scripts.AliceWallet + "push Your claim was approved\nwait [snackbar]\nscreen\nwait snackbar:\n" +
				"tap snackbar_action\nscreen\nwait activity:\ntap transactButton\nwait TransactionsActivity resumed\ntab 3\nwait claim was approved\nscreen\nwait list\n");
			Assert.Contains("talnetra_save_notification.php", output);
			Assert.Contains("[snackbar] Your claim was approved", output);
			int closed = output.IndexOf("[wait] ok snackbar:");
			// Skips the 19-character marker plus one character, then checks the stretch up to the
			// next activity wait, so no snackbar line may reappear once it has closed.
			Assert.DoesNotContain("snackbar:", output.Substring(closed + 20, output.IndexOf("[wait] ok activity:") - closed - 20));
			Assert.Contains("| Your claim was approved", output);
		}

		[Fact]
		public void RefreshedTokenIsSavedWithTheUsersToken() {
			using var backend = new Backend();
			string output = Device.Run(backend, Device.NewData(), "wait login_btn\ntoken before-login\nwait status\n" +
				Scripts.Login("alice@example.com", "Alice#2024") + "token after-login\nwait status\n");
			int login = output.IndexOf("[wait] ok PIN pad");
			Assert.Contains("talnetra_saveAPNToken.php", output);
			// A token pushed before login gets a status 2 reply; the last save, made after login,
			// gets status 0.
			Assert.Contains("{\"status\": \"2\"}", output.Substring(0, login));
			Assert.Contains("{\"status\": \"0\"}", output.Substring(output.LastIndexOf("talnetra_saveAPNToken.php")));
		}
	}
}
