/*
 * Drives transfers and claims from Alice's wallet, then checks the outcome through the backend's
 * API and chain RPC rather than only the screen. Blockchain tests first fund the wallet read from
 * the dashboard with tokens and ether, then make a fresh chain account as the recipient. Each test
 * keeps one device open across several runs, so later scripts carry on from the screen the
 * previous one left.
 */
using System.IO;
using System.Linq;
using System.Numerics;
using Xunit;

namespace RallaBex.Tests
{
	// TALNETRA, xKN and ETH transfers, the recovery QR code, claim requests.
	public class TransferTests {
		/// <summary>
		/// Fills the transfer form, picks the transfer kind by its check box and confirms with the
		/// wallet passphrase; callers append the wait for the result.
		/// </summary>
		static string Transfer(string recipient, string amount, string kind, string password) =>
			"tap transferButton\nwait TransferActivity resumed\ntype recipient " + recipient + "\ntype amount " + amount + "\ncheck " + kind +
			"\ntap next_btn\nwait TransferConfirmActivity resumed\ntype wpwd1 " + password + "\ntap change_pwd_btn\n";

		/// <summary>
		/// Drops the "0x" prefix and adds a leading "0" so a high first hex digit is not read as a
		/// sign: "0xff" parses as 255, not -1.
		/// </summary>
		static BigInteger Hex(string value) => BigInteger.Parse("0" + value.Substring(2), System.Globalization.NumberStyles.HexNumber);

		[Fact]
		public void TalnetraTransferIsCheckedAndSettlesBetweenUsers() {
			using var backend = new Backend();
			using var device = new Device(backend, Device.NewData(), "--build", Scripts.AliceDevice);
			// Each error is provoked in turn (no amount, no recipient, an email with the
			// blockchain kind, wrong passphrase, unknown recipient, too large an amount) before
			// the valid 5-unit transfer goes through.
			string output = device.Run(Scripts.AliceWallet + "tap transferButton\nwait TransferActivity resumed\ntap next_btn\nwait valid amount\n" +
				"type amount 5\ntap next_btn\nwait the recipient\ntype recipient dave@example.com\ncheck type_blockchain\ntap next_btn\nwait valid wallet address\n" +
				"check type_talnetra\ntap next_btn\nwait TransferConfirmActivity resumed\nscreen\nwait rec_amount\ntype wpwd1 Wrong#123\ntap change_pwd_btn\nwait Incorrect passphrase\n" +
				"tap okOverlayButton\nback\nwait TransferActivity resumed\ntype recipient nobody@example.com\ntap next_btn\nwait TransferConfirmActivity resumed\n" +
				"type wpwd1 Secret#123\ntap change_pwd_btn\nwait invalid recipient\ntap okOverlayButton\nback\nwait TransferActivity resumed\n" +
				"type recipient dave@example.com\ntype amount 1000\ntap next_btn\nwait TransferConfirmActivity resumed\ntype wpwd1 Secret#123\ntap change_pwd_btn\nwait Not enough\n" +
				"tap okOverlayButton\nback\nwait TransferActivity resumed\ntype amount 5\ntap next_btn\nwait TransferConfirmActivity resumed\ntype wpwd1 Secret#123\ntap change_pwd_btn\n" +
				"wait went through\ntap okOverlayButton\nwait WalletActivity resumed\nwait Transactable=245\n");
			Assert.Contains("[toast] Please enter a valid amount!", output);
			Assert.Contains("[toast] Please enter the recipient!", output);
			Assert.Contains("[toast] Please enter a valid wallet address!", output);
			Assert.Contains("trec_txt: TextView \"dave@example.com\"", output);
			Assert.Contains("rec_amount: TextView \"5 xKN\"", output);
			Assert.Contains("[overlay] Incorrect passphrase. Please retry.", output);
			Assert.Contains("[overlay] You are attempting to send TALNETRA to an invalid recipient.", output);
			Assert.Contains("[overlay] Not enough transactable TALNETRA available!", output);
			// Alice starts with 250 transactable, so sending 5 leaves 245.
			Assert.Contains("[wait] ok Transactable=245", output);
			string dave = Scripts.Token(backend, "dave@example.com", "Dave#2024", "2");
			// Dave's own token reads back his balance after receiving the 5 units, plus the first
			// entry of his notification list with sender and amount.
			Assert.Equal("25", backend.Api("talnetra_get_balance_tran.php?jwt=" + dave).GetProperty("current").GetString());
			var payment = backend.Api("talnetra_list_notifications.php?jwt=" + dave).GetProperty("trans")[0];
			Assert.Equal("alice@example.com", payment[4].GetString());
			Assert.Equal("5", payment[8].GetString());
		}

		[Fact]
		public void TokenTransferGoesOnChainAndAFailedOneIsRecorded() {
			using var backend = new Backend();
			using var device = new Device(backend, Device.NewData(), "--build", Scripts.AliceDevice);
			string wallet = Scripts.Wallet(device.Run(Scripts.AliceWallet + "screen\nwait Ether=\n"));
			// Funds the new wallet with tokens and with ether for gas before any on-chain
			// transfer.
			backend.SendTokens(wallet, "8ac7230489e80000");
			backend.SendEther(wallet, "0x2386f26fc10000");
			string recipient = backend.Rpc("personal_newAccount", "pw").GetString();
			// Three blockchain transfers run in order: one with a wrong passphrase, a 2-token one
			// that goes through, and a 20-token one expected to end in an error.
			string output = device.Run(Transfer(recipient, "2", "type_blockchain", "Wrong#123") + "wait Error:\ntap okOverlayButton\nback\nwait TransferActivity resumed\nback\nwait WalletActivity resumed\n" +
				Transfer(recipient, "2", "type_blockchain", "Secret#123") + "wait being processed\ntap okOverlayButton\nwait WalletActivity resumed\n" +
				Transfer(recipient, "20", "type_blockchain", "Secret#123") + "wait Error:\n");
			Assert.Contains("[overlay] Error: could not decrypt key", output);
			// A read-only contract call whose data is a four-byte selector followed by the
			// recipient address, without its prefix, left-padded to 64 hex digits.
			string balance = backend.Rpc("eth_call", new System.Collections.Generic.Dictionary<string, string> { ["to"] = backend.TokenContract, ["data"] = "0x70a08231" + recipient.Substring(2).PadLeft(64, '0') }, "latest").GetString();
			// The 2 tokens sent arrive with 18 decimals, as 2000000000000000000 base units.
			Assert.Equal(BigInteger.Parse("2000000000000000000"), Hex(balance));
			string alice = Scripts.Token(backend, "alice@example.com", "Alice#2024", "111222333444555");
			var rows = backend.Api("talnetra_tran_list.php?jwt=" + alice + "&type=blockchain").GetProperty("trans").EnumerateArray().Select(r => r[4].GetString()).ToList();
			// Each of the three attempts leaves a blockchain row; the wrong-passphrase one and the
			// 20-token one are marked failed.
			Assert.Equal(2, rows.Count(r => r == "failed"));
			Assert.Equal(3, rows.Count);
		}

		[Fact]
		public void EtherTransferReachesTheRecipient() {
			using var backend = new Backend();
			using var device = new Device(backend, Device.NewData());
			string wallet = Scripts.Wallet(device.Run(Scripts.AliceWallet + "screen\nwait Ether=\n"));
			backend.SendEther(wallet, "0x2386f26fc10000");
			string recipient = backend.Rpc("personal_newAccount", "pw").GetString();
			string output = device.Run(Transfer(recipient, "0.002", "type_eth", "Secret#123") + "wait being processed\n");
			Assert.Contains("talnetra_tran_update.php", output);
			// 0.002 ETH arrives as 2000000000000000 wei.
			Assert.Equal(BigInteger.Parse("2000000000000000"), Hex(backend.Rpc("eth_getBalance", recipient, "latest").GetString()));
		}

		[Fact]
		public void RecoveryQrCodeFillsTheWalletPassword() {
			using var backend = new Backend();
			using var device = new Device(backend, Device.NewData());
			// An image whose code is not a recovery code, so scanning it must be refused.
			string licence = Path.Combine(Backend.Root, "tests", "RallaBex.Tests", "data", "licence.png");
			device.Run(Scripts.AliceWallet);
			// Removing the confirm tap leaves the confirmation screen open with an empty
			// passphrase; the second scan uses the single QR image the backend received at wallet
			// setup.
			string output = device.Run(Transfer("dave@example.com", "1", "type_talnetra", "").Replace("tap change_pwd_btn\n", "") +
				"tap save_seed_btn\nwait waiting for a code\nscan " + licence + "\nwait Invalid QRCode\n" +
				"tap save_seed_btn\nwait waiting for a code\nscan " + Directory.GetFiles(backend.Outbox, "*.png").Single() + "\nwait Secret#123\n");
			Assert.Contains("[toast] Invalid QRCode!", output);
			// The scan filled the passphrase field with the wallet password.
			Assert.Contains("wpwd1: EditText \"Secret#123\"", device.Run("screen\nwait wpwd1\n"));
		}

		[Fact]
		public void ClaimRequestPaysGasAndMovesTokensOnChain() {
			using var backend = new Backend();
			using var device = new Device(backend, Device.NewData());
			string wallet = Scripts.Wallet(device.Run(Scripts.AliceWallet + "screen\nwait Ether=\n"));
			backend.SendEther(wallet, "0x2386f26fc10000");
			// A claim of 1000 exceeds Alice's 500 unclaimed and is refused; 100 with a wrong
			// passphrase fails to decrypt the key; 100 with the right one is submitted.
			string output = device.Run("tap claimButton\nwait ClaimRequestActivity resumed\ntype claim_amount 1000\ntype claim_wpwd Secret#123\ntap claim_btn\nwait unclaimed balance\ntap okOverlayButton\n" +
				"type claim_amount 100\ntype claim_wpwd Wrong#123\ntap claim_btn\nwait Error:\ntap okOverlayButton\n" +
				"type claim_wpwd Secret#123\ntap claim_btn\nwait submitted\ntap okOverlayButton\nwait WalletActivity resumed\ntap chartView1\nwait Unclaimed=400\nscreen\nwait Claimed=\n" +
				"tap transactButton\nwait TransactionsActivity resumed\nwait 100 xKN\nitem list 0\nwait [browser]\n");
			Assert.Contains("[overlay] amount must be above 0 and at most the unclaimed balance", output);
			Assert.Contains("[overlay] Error: could not decrypt key", output);
			// The 100 claimed moves from unclaimed to claimed: 500 becomes 400 and 0 becomes 100,
			// while transactable stays 250.
			Assert.Contains("Unclaimed=400 xKN; Transactable=250 xKN; Claimed=100 xKN", output);
			Assert.Matches(@"\[browser\] \S+/explorer/tx/0x[0-9a-f]{64}", output);
		}
	}
}
