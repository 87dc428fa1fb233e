/*
 * Covers a new user from wallet setup through identity validation to the ether deposit that opens
 * the wallet. Bob's dashboard script is the usual start; the backend stands in for the KYC site by
 * fetching its URL, after which the device re-reads the user state when the chart is tapped. Some
 * tests pin Bob's device id with a build argument so the token fetched for him matches his device.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RallaBex.Tests
{
	// Wallet setup, the validation dashboard, licence scan, the KYC site, the ETH deposit, step 2.
	public class ValidationTests {
		[Fact]
		public void WalletSetupChecksItsFieldsThenCreatesTheWallet() {
			using var backend = new Backend();
			// Three failing taps come first: a password that breaks the requirements, a mismatched
			// repeat and an unchecked box; the fourth creates the wallet.
			string output = Device.Run(backend, Device.NewData(), Scripts.Login("bob@example.com", "Bob#2024") +
				"pin 5678\nwait again\npin 5678\nwait WalletSetupActivity resumed\n" +
				"type wpwd secret123\ntype wpwd2 secret123\ntap go_back\nwait valid wallet\n" +
				"type wpwd Secret#123\ntype wpwd2 Secret#124\ntap go_back\nwait not match\n" +
				"type wpwd2 Secret#123\ntap go_back\nwait check the box\ncheck agree_box\ntap go_back\nwait ValidationActivity resumed\n");
			Assert.Contains("[toast] Please enter a valid wallet password (see requirements above)!", output);
			Assert.Contains("[toast] Wallet passwords do not match!", output);
			Assert.Contains("[toast] You need to check the box above in order to proceed!", output);
			Assert.Contains("talnetra_save_wallet.php", output);
			// Wallet creation sends exactly one PNG to the backend outbox.
			Assert.Single(Directory.GetFiles(backend.Outbox, "*.png"));
			Assert.Contains("[activity] ValidationActivity resumed", output);
		}

		[Fact]
		public void DashboardShowsBalancesCountAndAddress() {
			using var backend = new Backend();
			// Alice sends 5 to Bob before he has a device, so his dashboard counts one event.
			string alice = Scripts.Token(backend, "alice@example.com", "Alice#2024", "1");
			backend.Api("talnetra_save_tran.php?jwt=" + alice + "&type=talnetra&amount=5&tm=bob@example.com");
			using var device = new Device(backend, Device.NewData());
			string output = device.Run(Scripts.BobDashboard + "wait Events & Notifications (1)\ntap addr_address\nwait clipboard\n" +
				"tap events_btn\nwait TransactionsActivity resumed\nback\nwait ValidationActivity resumed\nwait (1)\ntap chartView\nwait Ether=\n");
			Assert.Contains("chartView: ChartView Unclaimed=100 xKN; Ether=0 ETH", output);
			Assert.Contains("aml_btn: Button \"Step 1: Identity Validation\"", output);
			Assert.Contains("[clipboard] " + Scripts.Wallet(output), output);
			Assert.Contains("[activity] TransactionsActivity resumed", output);
			int tap = output.LastIndexOf("[activity] ValidationActivity resumed");
			// Skips past the marker of the last resume, so only calls made after returning from
			// the events screen count, showing the balance is fetched again.
			Assert.Contains("talnetra_get_balance.php", output.Substring(tap + 40));
		}

		[Fact]
		public void LicenceScanThenTheKycSitePassTheUser() {
			using var backend = new Backend();
			using var device = new Device(backend, Device.NewData());
			string licence = Path.Combine(Backend.Root, "tests", "RallaBex.Tests", "data", "licence.png");
			string output = device.Run(Scripts.BobDashboard + "tap aml_btn\nwait LicenseScanActivity resumed\ntap scan_license_btn\nwait waiting for a code\n" +
				"scan " + licence + "\nwait In Progress\ntap aml_btn\nwait [browser]\n");
			Assert.Contains("[toast] Licence scanned! Your identity validation is in progress.", output);
			Assert.Contains("aml_btn: Button \"- Identity Validation In Progress\"", device.Run("screen\nwait In Progress\n"));
			// The last browser line holds the KYC site address, after its 10-character prefix.
			string kyc_site = output.Split('\n').Last(l => l.StartsWith("[browser] ")).Substring(10).Trim();
			// Fetching that address from the backend passes the user, as if the site had been
			// completed.
			backend.Get(kyc_site);
			output = device.Run("tap chartView\nwait Passed Identity Validation\n");
			Assert.Contains("[wait] ok Passed Identity Validation", output);
		}

		[Fact]
		public void EtherDepositAfterKycOpensTheWallet() {
			using var backend = new Backend();
			using var device = new Device(backend, Device.NewData(), "--build", Scripts.BobDevice);
			string output = device.Run(Scripts.BobDashboard);
			// The KYC address is built by swapping the API path for the KYC path and appending
			// Bob's token.
			backend.Get(backend.ApiBase.Replace("apibase/", "kyc/") + Scripts.BobToken(backend));
			backend.SendEther(Scripts.Wallet(output), "0x2386f26fc10000");
			output = device.Run("tap chartView\nwait WalletActivity resumed\nwait Ether=\nscreen\nwait Claimed=\n");
			// With KYC passed and ether deposited, tapping the chart closes the validation
			// dashboard and opens the wallet.
			Assert.Contains("[activity] ValidationActivity destroyed", output);
			Assert.Contains("chartView1: ChartView Ether=0.01 ETH; Unclaimed=100 xKN", output);
		}

		[Fact]
		public void StepTwoTapShowsTheDepositInstructionsAndKeepsTheStoredData() {
			using var backend = new Backend();
			string data = Device.NewData();
			string wallet = Scripts.Wallet(Device.Run(backend, data, Scripts.BobDashboard, "--build", Scripts.BobDevice));
			backend.Get(backend.ApiBase.Replace("apibase/", "kyc/") + Scripts.BobToken(backend));
			// The step 2 button is tapped five times, each showing and dismissing the deposit
			// overlay.
			string taps = string.Concat(Enumerable.Repeat("tap step2_btn\nwait ETH DEPOSITS\ntap okOverlayButton\n", 5));
			string output = Device.Run(backend, data, "wait PIN pad\npin 5678\nwait ValidationActivity resumed\nwait Passed\n" + taps, "--build", Scripts.BobDevice);
			Assert.Equal(5, output.Split('\n').Count(l => l.StartsWith("[overlay] ETH DEPOSITS:")));
			Assert.DoesNotContain("virtual machine", output);
			Assert.Contains("[clipboard] " + wallet, output);
			// A later run on the same data still reaches the PIN pad, so the repeated taps left
			// the stored login in place.
			Assert.Contains("[pinpad] shown", Device.Run(backend, data, "wait PIN pad\n", "--build", Scripts.BobDevice));
		}
	}
}
