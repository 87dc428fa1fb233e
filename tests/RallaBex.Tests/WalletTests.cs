/*
 * Checks the wallet dashboard and the event screens after seeding the backend with transfers,
 * requests and on-chain deposits. Seed entries are posted through the API with tokens fetched per
 * user before the device reads them. The events screen has numbered tabs that the scripts switch
 * between and read with screen dumps and list item taps. One test starts the device under a
 * comma-decimal locale and one reads a QR image path out of a screen dump.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RallaBex.Tests
{
	// The wallet dashboard, the Events & Notifications tabs, request payment, quick pay.
	public class WalletTests {
		[Fact]
		public void DashboardShowsFourBalancesAndSendsUnvalidatedUsersBack() {
			using var backend = new Backend();
			string dave = Scripts.Token(backend, "dave@example.com", "Dave#2024", "2");
			// Dave sends 3 to Alice before she logs in.
			backend.Api("talnetra_save_tran.php?jwt=" + dave + "&type=talnetra&amount=3&tm=alice@example.com");
			string data = Device.NewData();
			string output = Device.Run(backend, data, Scripts.AliceWallet + "wait (1)\nscreen\ntap addressTextEdit\nwait clipboard\ntap chartView1\nwait Claimed=\n", "--build", Scripts.AliceDevice);
			// Alice's transactable 250 plus Dave's 3 gives 253; the one event shows in the
			// button's count.
			Assert.Contains("chartView1: ChartView Ether=0 ETH; Unclaimed=500 xKN; Transactable=253 xKN; Claimed=0 xKN", output);
			Assert.Contains("transactButton: Button \"Events & Notifications (1)\"", output);
			Assert.Contains("[clipboard] " + Scripts.Wallet(output), output);
			Assert.Contains("talnetra_get_balance_tran.php", output.Substring(output.IndexOf("[clipboard]")));

			// Changing Alice's KYC state on the server sends her back to the validation dashboard
			// on the next start, closing the wallet screen.
			backend.Api("talnetra_set_kyc53.php?jwt=" + Scripts.Token(backend, "alice@example.com", "Alice#2024", "111222333444555"));
			output = Device.Run(backend, data, "wait PIN pad\npin 1234\nwait ValidationActivity resumed\n", "--build", Scripts.AliceDevice);
			Assert.Contains("[activity] WalletActivity destroyed", output);
			Assert.Contains("[activity] ValidationActivity resumed", output);
		}

		[Fact]
		public void EventTabsListEachKindOfEvent() {
			using var backend = new Backend();
			using var device = new Device(backend, Device.NewData(), "--build", Scripts.AliceDevice);
			string wallet = Scripts.Wallet(device.Run(Scripts.AliceWallet + "screen\nwait Ether=\n"));
			string alice = Scripts.Token(backend, "alice@example.com", "Alice#2024", "111222333444555"), dave = Scripts.Token(backend, "dave@example.com", "Dave#2024", "2");
			backend.Api("talnetra_save_tran.php?jwt=" + alice + "&type=talnetra&amount=5&tm=dave@example.com");
			backend.Api("talnetra_save_tran.php?jwt=" + dave + "&type=talnetra&amount=3&tm=alice@example.com");
			// A payment request of 7 addressed to Alice's wallet address without its prefix,
			// followed by on-chain tokens and ether, so every tab has an entry.
			backend.Api("talnetra_save_tran.php?jwt=" + alice + "&type=request&amount=7&tm=" + wallet.Substring(2) + "&msg=");
			backend.SendTokens(wallet, "8ac7230489e80000");
			backend.SendEther(wallet, "0x2386f26fc10000");
			// Walks tabs 0 to 4 in order, tapping the first item where one exists; only the token
			// and ether receipts open an explorer link.
			string output = device.Run("tap transactButton\nwait TransactionsActivity resumed\nwait PENDING\nscreen\nwait PENDING\nitem list 0\nwait Transaction hash\n" +
				"tab 1\nwait SENT:\nscreen\nwait SENT:\ntab 2\nwait RECEIVED 10 xKN\nscreen\nwait xKN\nitem transactions_list 0\nwait [browser]\n" +
				"tab 3\nwait Received 3 xKN\nitem list 0\nwait Event:\ntap okOverlayButton\ntab 4\nwait RECEIVED 0.01 ETH\nscreen\nwait ETH\nitem transactions_list 0\nwait [browser]\n");
			Assert.Contains("0: PENDING 12/", output);
			Assert.Contains("[toast] Transaction hash not yet available. Please try again in a couple of minutes.", output);
			Assert.Contains(": 3 xKN @ ", output.Substring(output.IndexOf("[wait] ok SENT:")));
			Assert.Contains("0: RECEIVED 10 xKN @ ", output);
			string[] explorer = output.Split('\n').Where(l => l.StartsWith("[browser] ")).ToArray();
			// Exactly two explorer pages open, one from each chain tab, each with a 64-digit
			// transaction hash.
			Assert.Equal(2, explorer.Length);
			Assert.All(explorer, l => Assert.Matches(@"/explorer/tx/0x[0-9a-f]{64}", l));
			Assert.Contains("[overlay] Event: Received TALNETRA\\n\\nFrom: Dixon Dave (dave@example.com)\\nAmount: 3 xKN", output);
			Assert.Contains("0: RECEIVED 0.01 ETH @ ", output);
		}

		[Fact]
		public void ChainTabsWithoutTransactionsStopLoading() {
			using var backend = new Backend();
			string output = Device.Run(backend, Device.NewData(), Scripts.AliceWallet + "tap transactButton\nwait TransactionsActivity resumed\n" +
				"tab 2\nwait No transactions found\ntab 4\nwait No transactions found\ntab 2\nscreen\ntab 4\nscreen\nwait [*4 Ether]\n");
			// Takes the log from the second empty-tab message on, when both tabs are shown again.
			string tabs = output.Substring(output.LastIndexOf("[wait] ok No transactions found"));
			Assert.Equal(2, tabs.Split('\n').Count(l => l.Contains("transactions_list: ListView, 0 rows")));
			// Neither tab may leave its progress bar showing once it finds no transactions.
			Assert.DoesNotContain("progressbar: ProgressBar", tabs);
		}

		[Fact]
		public void OtherEventsReadDecimalAmountsOnACommaLocale() {
			using var backend = new Backend();
			string dave = Scripts.Token(backend, "dave@example.com", "Dave#2024", "2");
			backend.Api("talnetra_save_tran.php?jwt=" + dave + "&type=talnetra&amount=2.5&tm=alice@example.com");
			string locale = System.Environment.GetEnvironmentVariable("LC_ALL");
			// The locale is set only around the device constructor, so the device starts with it
			// and the test process gets its own value back right after.
			System.Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
			using var device = new Device(backend, Device.NewData());
			System.Environment.SetEnvironmentVariable("LC_ALL", locale);
			string output = device.Run(Scripts.AliceWallet + "tap transactButton\nwait TransactionsActivity resumed\ntab 3\nwait Received\nscreen\nitem list 0\nwait Event:\n");
			// Dave's 2.5 is read and shown with a comma, in both the list and the event overlay.
			Assert.Contains("Received 2,5 xKN from Dixon Dave", output);
			Assert.Contains("Amount: 2,5 xKN", output);
		}

		[Fact]
		public void RequestPaymentQrCodeFillsTheTransferOnQuickPay() {
			using var backend = new Backend();
			using var device = new Device(backend, Device.NewData());
			string output = device.Run(Scripts.AliceWallet + "tap reqpayButton\nwait RequestPaymentActivity resumed\ntype reqamount 12.5\ntap button_requestpayment\nwait scan this QR\nscreen\nwait png\n");
			Assert.Contains("alertBox: TextView \"Have your friend scan this QR Code from your phone screen to execute the transfer!\"", output);
			// Takes the image path from the QR code view in the screen dump.
			string qr = System.Text.RegularExpressions.Regex.Match(output, @"qrcode: ImageView (\S+\.png)").Groups[1].Value;
			Assert.True(File.Exists(qr));
			string licence = Path.Combine(Backend.Root, "tests", "RallaBex.Tests", "data", "licence.png");
			// The licence image is refused first; the request QR then opens the transfer screen
			// filled with Alice as recipient and 12.5 as amount.
			output = device.Run("back\nwait WalletActivity resumed\ntap quickpayButton\nwait waiting for a code\nscan " + licence + "\nwait Invalid QRCode\n" +
				"tap quickpayButton\nwait waiting for a code\nscan " + qr + "\nwait TransferActivity resumed\nscreen\nwait amount\n");
			Assert.Contains("[toast] Invalid QRCode!", output);
			Assert.Contains("amount: EditText \"12.5\"", output);
			Assert.Contains("recipient: EditText \"alice@example.com\"", output);
		}
	}
}
