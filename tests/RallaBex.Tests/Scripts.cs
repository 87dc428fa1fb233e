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
	}
}
