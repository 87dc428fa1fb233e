/*
 * Each test starts its own backend and runs the device with a command script, then searches the
 * returned log for toasts, overlays, activity changes and backend calls. Where a test passes the
 * same data directory to more than one run, the later run starts from what the earlier one stored:
 * a saved token, a wrong-PIN count or a lock. One test adds an extra build argument to the second
 * run to make the device report an emulator.
 */
using Xunit;

namespace RallaBex.Tests
{
	// Start, login, PIN pad, new device, PIN lock, session re-lock, emulator refusal.
	public class SessionTests {
		[Fact]
		public void LoginAsksForBothFieldsThenReachesThePinPad() {
			using var backend = new Backend();
			// Tapping login with both fields empty must give the toast first; the shared login
			// script then fills them and reaches the PIN pad.
			string output = Device.Run(backend, Device.NewData(), "wait login_btn\ntap login_btn\nwait e-mail and password\n" + Scripts.Login("alice@example.com", "Alice#2024"));
			Assert.Contains("[toast] Please enter your e-mail and password!", output);
			Assert.Contains("[pinpad] shown", output);
		}

		[Fact]
		public void WrongPasswordIsRefusedAndTheRightOneRoutesToWalletSetup() {
			using var backend = new Backend();
			// The shared script waits for the PIN pad, so its wait is swapped for the error toast;
			// the correct password is then typed and login tapped again.
			string output = Device.Run(backend, Device.NewData(), Scripts.Login("alice@example.com", "wrong").Replace("wait PIN pad", "wait Wrong e-mail") +
				"type password Alice#2024\ntap login_btn\nwait PIN pad\npin 1234\nwait WalletSetupActivity resumed\n");
			Assert.Contains("[toast] Wrong e-mail or password!", output);
			Assert.Contains("[activity] WalletSetupActivity resumed", output);
		}

		[Fact]
		public void StoredTokenGoesStraightToThePinPad() {
			using var backend = new Backend();
			string data = Device.NewData();
			Device.Run(backend, data, Scripts.Login("alice@example.com", "Alice#2024"));
			string output = Device.Run(backend, data, "wait PIN pad\n");
			Assert.Contains("talnetra_user_status.php", output);
			Assert.Contains("[pinpad] shown", output);
		}

		[Fact]
		public void FirstPinMustBeTypedTwiceTheSame() {
			using var backend = new Backend();
			string output = Device.Run(backend, Device.NewData(), Scripts.Login("bob@example.com", "Bob#2024") +
				"pin 1111\nwait type your PIN again\npin 2222\nwait didn't match\npin 5678\nwait type your PIN again\npin 5678\nwait WalletSetupActivity resumed\n");
			Assert.Contains("[toast] PINs didn't match! Please repeat setup!", output);
			Assert.Contains("[toast] PIN setup, saving to cloud!", output);
			Assert.Contains("[activity] WalletSetupActivity resumed", output);
		}

		[Fact]
		public void ThirdWrongPinLocksTheAccount() {
			using var backend = new Backend();
			string data = Device.NewData();
			// Two wrong PINs in the first run must not call the block endpoint yet.
			string output = Device.Run(backend, data, Scripts.Login("alice@example.com", "Alice#2024") +
				"pin 0000\nwait Wrong PIN\npin 0001\nwait Wrong PIN\n");
			Assert.DoesNotContain("talnetra_pin_block.php", output);
			// A new run on the same data continues the count, so this single wrong PIN is the
			// third one and locks the account.
			output = Device.Run(backend, data, "wait PIN pad\npin 0002\nwait locked for 30 minutes\n");
			Assert.Contains("[toast] Wrong PIN code!", output);
			Assert.Contains("talnetra_pin_block.php", output);
			Assert.Contains("[overlay] Your account has been locked for 30 minutes.", output);
			// A restart while locked shows a different lock text and never reaches the PIN pad.
			string restart = Device.Run(backend, data, "wait locked for the next 30 minutes\n");
			Assert.Contains("[overlay] PIN incorrectly entered too many times. Your account is now locked for the next 30 minutes.", restart);
			Assert.DoesNotContain("[pinpad] shown", restart);
		}

		[Fact]
		public void NewDeviceIsRegisteredThroughThePinPad() {
			using var backend = new Backend();
			// For carol, entering a PIN on the pad registers the device, and she is routed to the
			// validation dashboard.
			string output = Device.Run(backend, Device.NewData(), Scripts.Login("carol@example.com", "Carol#2024") + "pin 4321\nwait ValidationActivity resumed\n");
			Assert.Contains("talnetra_login_device.php", output);
			Assert.Contains("[activity] ValidationActivity resumed", output);
		}

		[Fact]
		public void BackgroundAsksForThePinAgainButAScanDoesNot() {
			using var backend = new Backend();
			string output = Device.Run(backend, Device.NewData(), Scripts.AliceWallet +
				"tap quickpayButton\nwait waiting for a code\nscan cancel\nwait WalletActivity resumed\nhome\nopen\nwait PIN pad\n");
			// The scanner starts after the dashboard has shown, and the last stop of the wallet
			// screen comes from pressing home, so the scan lies before it.
			int scan = output.IndexOf("[scanner] waiting");
			int home = output.LastIndexOf("[activity] WalletActivity stopped");
			Assert.True(scan > 0 && home > scan);
			// Leaving for the scanner and coming back must not ask for the PIN; going home and
			// reopening must.
			Assert.DoesNotContain("[pinpad] shown", output.Substring(scan, home - scan));
			Assert.Contains("[pinpad] shown", output.Substring(home));
		}

		[Fact]
		public void EmulatorIsRefusedAndTheUserFlagged() {
			using var backend = new Backend();
			string data = Device.NewData();
			string phone = Device.Run(backend, data, Scripts.Login("alice@example.com", "Alice#2024"));
			Assert.DoesNotContain("virtual machine", phone);
			// The first run, without the build argument, showed no emulator text; this run adds
			// it, so the app flags the user on the server, shows the refusal overlay and closes
			// when it is dismissed.
			string output = Device.Run(backend, data, "wait virtual machine\ntap okOverlayButton\nwait closed\n", "--build", "Hardware=ranchu");
			Assert.Contains("talnetra_set_vm_flag.php", output);
			Assert.Contains("[overlay] Sorry, but you are not allowed to run TALNETRA Wallet App under a virtual machine / emulator!", output);
			Assert.Contains("[app] closed", output);
		}
	}
}
