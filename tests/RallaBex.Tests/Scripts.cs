namespace RallaBex.Tests
{
	// Command lines that several jobs start with.
	public static class Scripts {
		public static string Login(string email, string password) =>
			"wait login_btn\ntype email " + email + "\ntype password " + password + "\ntap login_btn\nwait PIN pad\n";

		// alice (PIN 1234, KYC passed) logs in and creates her wallet: the dashboard follows.
		public static readonly string AliceWallet = Login("alice@example.com", "Alice#2024") +
			"pin 1234\nwait WalletSetupActivity resumed\ntype wpwd Secret#123\ntype wpwd2 Secret#123\ncheck agree_box\ntap go_back\n" +
			"wait WalletActivity resumed\nwait Ether=\n";

		// bob (no PIN yet, KYC not started) sets his PIN and wallet: the validation dashboard follows.
		public static readonly string BobDashboard = Login("bob@example.com", "Bob#2024") +
			"pin 5678\nwait again\npin 5678\nwait WalletSetupActivity resumed\ntype wpwd Secret#123\ntype wpwd2 Secret#123\ncheck agree_box\ntap go_back\n" +
			"wait ValidationActivity resumed\nwait Ether=\nscreen\nwait addr_address\n";

		public const string AliceDevice = "DeviceId=111222333444555", BobDevice = "DeviceId=490154203237518";

		// A token of the user's own, as the web site gets it; pid is the device the user logs in from.
		public static string Token(Backend backend, string email, string password, string pid) =>
			backend.Api("talnetra_login.php?email=" + email + "&pass=" + password.Replace("#", "%23") + "&pid=" + pid).GetProperty("token").GetString();

		public static string BobToken(Backend backend) => Token(backend, "bob@example.com", "Bob#2024", "490154203237518");

		public static string Wallet(string output) => System.Text.RegularExpressions.Regex.Match(output, @"copy\):\\n(0x[0-9a-f]{40})").Groups[1].Value;
	}
}
