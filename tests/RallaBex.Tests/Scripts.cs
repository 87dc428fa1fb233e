namespace RallaBex.Tests
{
	// Command lines that several jobs start with.
	public static class Scripts {
		public static string Login(string email, string password) =>
			"wait login_btn\ntype email " + email + "\ntype password " + password + "\ntap login_btn\nwait PIN pad\n";

		// alice (PIN 1234, KYC passed) logs in and creates her wallet: the dashboard follows.
		public const string AliceWallet = "wait login_btn\ntype email alice@example.com\ntype password Alice#2024\ntap login_btn\nwait PIN pad\n" +
			"pin 1234\nwait WalletSetupActivity resumed\ntype wpwd Secret#123\ntype wpwd2 Secret#123\ncheck agree_box\ntap go_back\n" +
			"wait WalletActivity resumed\nwait Ether=\n";

		// bob (no PIN yet, KYC not started) sets his PIN and wallet: the validation dashboard follows.
		public const string BobDashboard = "wait login_btn\ntype email bob@example.com\ntype password Bob#2024\ntap login_btn\nwait PIN pad\n" +
			"pin 5678\nwait again\npin 5678\nwait WalletSetupActivity resumed\ntype wpwd Secret#123\ntype wpwd2 Secret#123\ncheck agree_box\ntap go_back\n" +
			"wait ValidationActivity resumed\nwait Ether=\nscreen\nwait addr_address\n";

		public const string BobDevice = "DeviceId=490154203237518";

		// A token of bob's own, as the web site would get it, from the device's IMEI.
		public static string BobToken(Backend backend) =>
			backend.Api("talnetra_login.php?email=bob@example.com&pass=Bob%232024&pid=490154203237518").GetProperty("token").GetString();

		public static string Wallet(string output) => System.Text.RegularExpressions.Regex.Match(output, @"copy\):\\n(0x[0-9a-f]{40})").Groups[1].Value;
	}
}
