// Stand-in for the Passcode.Google package: a PIN pad over the current activity; the device types
// the digits with its `pin` command and shows the pad in `screen`.
using System;
using System.Linq;
using Android.App;

namespace Passcode.Google {
	public class PasscodeEnteredEventArgs : EventArgs {
		readonly string passcode;

		public PasscodeEnteredEventArgs(string passcode) {
			this.passcode = passcode;
		}

		public string GetPasscodeAsString() {
			return passcode;
		}
	}

	public class PasscodeManager {
		public static PasscodeManager Shown { get; private set; }
		public int PasscodeLength { get; set; } = 4;
		public event EventHandler<PasscodeEnteredEventArgs> PasscodeEntered;
		bool wrong;

		public void Show(Activity activity) {
			wrong = false;
			Shown = this;
			Host.Print("[pinpad] shown");
		}

		public void Dismiss() {
			if(Shown == this) Shown = null;
			Host.Print("[pinpad] dismissed");
		}

		public void WrongPasscode() {
			wrong = true;
			Host.Print("[pinpad] wrong");
		}

		public void Enter(string digits) {
			if(digits.Length != PasscodeLength || !digits.All(char.IsDigit)) {
				Host.Print("[pinpad] enter " + PasscodeLength + " digits");
				return;
			}
			wrong = false;
			Host.Post(() => PasscodeEntered?.Invoke(this, new PasscodeEnteredEventArgs(digits)));
		}

		public string Describe() {
			return "PIN pad: enter " + PasscodeLength + " digits" + (wrong ? " (wrong PIN)" : "");
		}
	}
}
