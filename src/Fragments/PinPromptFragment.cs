/*
 * Shows a four-digit PIN dialog and acts on what is entered. If a PIN hash is stored, the entry is
 * checked locally; otherwise the PIN is registered with the server using the decrypted saved
 * token, and its hash is kept on success. PinListener is attached as the dialog's show listener
 * and keeps the OK button disabled until exactly four characters are typed. A correct or newly
 * registered PIN opens WalletActivity. Failures show a toast, and they also send the user back to
 * MainActivity only when the prompt was created for the "splash" caller.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using RallaBex.Droid.Helpers;
using RallaBex.Droid.Activities;
using RallaBex.Helpers;
using System.Json;
using Android.Preferences;

namespace RallaBex.Droid.Fragments {
	/// <summary>
	/// Keeps the AlertDialog itself, since its positive button is looked up in OnShow, after the
	/// dialog has been shown and its buttons exist.
	/// </summary>
	public class PinListener : Java.Lang.Object, IDialogInterfaceOnShowListener {
		private AlertDialog _dialog;
		internal PinListener(AlertDialog dialog) { _dialog = dialog; }
		public void OnShow(IDialogInterface di) {
			Button b = _dialog.GetButton((int)DialogButtonType.Positive);
			TextView pintxt = (TextView)_dialog.FindViewById(Resource.Id.pass_input);
			b.Enabled = false;
			pintxt.TextChanged += (object sender, Android.Text.TextChangedEventArgs e) => {
				// Runs on every edit: 3 or 5 characters disable OK, and exactly 4 enables it.
				b.Enabled = pintxt.Text.Length == 4;
			};
		}
	}
	public class PinPrompt : Android.Support.V4.App.DialogFragment {
		private TextView pintxt;
		/// <summary>
		/// Only the value "splash" changes behaviour: failures and cancel then also send the user
		/// to MainActivity.
		/// </summary>
		private string caller = "splash";
		internal PinPrompt(string whocalled) {
			caller = whocalled;
		}
		public override Dialog OnCreateDialog(Bundle savedInstanceState) {
			base.OnCreate(savedInstanceState);
			AlertDialog.Builder dbuilder = new AlertDialog.Builder(Activity);
			LayoutInflater inflater = Activity.LayoutInflater;
			dbuilder.SetView(inflater.Inflate(Resource.Layout.pass_prom, null))
			.SetPositiveButton(Resource.String.okbutton, ok_clicked)
			.SetNegativeButton(Resource.String.cancelbutton, cancel_clicked)
			.SetCancelable(false);
			AlertDialog diag = dbuilder.Create();
			diag.SetOnShowListener(new PinListener(diag));
			return diag;
		}
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
			var view = inflater.Inflate(Resource.Layout.pass_prom, container, false);
			pintxt = (TextView)view.FindViewById(Resource.Id.pass_input);
			return base.OnCreateView(inflater, container, savedInstanceState);
		}
		private async void ok_clicked(object sender, DialogClickEventArgs e) {
			AlertDialog dia = (AlertDialog)sender;
			pintxt = (TextView)dia.FindViewById(Resource.Id.pass_input);
			if(pintxt.Text.Length < 4) {
				ToastMaker.Make("Your PIN code must be exactly 4 digits in length!").Show();
				return;
			}
			ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
			string tok = prefs.GetString("user_token", "");
			BouncyCastleHashing hash = new BouncyCastleHashing();
			tok = hash.Decrypt(tok, BouncyCastleHashing.salt_and_pepper); //used for decryption
			string my_pin = prefs.GetString("user_pin", "");
			if(my_pin != "") { //pin exists
				if(hash.ValidatePassword_Single(pintxt.Text, my_pin, BouncyCastleHashing.salt_and_pepper, 1000, 128)) { //pin is correct
					ToastMaker.Make("PIN OK!").Show();
					startWalletActivity();
				} else {
					ToastMaker.Make("Wrong pin code!").Show();
					if(caller == "splash") {
						startMainActivity();
					}
				}
			} else { //pin doesnt exist
				// With no local hash, the server is asked to accept this PIN for the token. Status
				// "0" stores the hash locally, "1" and "2" report a token problem, and any other
				// status does nothing.
				JsonValue res = await WebApi.AttemptPIN(pintxt.Text, tok);
				if(res.Count > 0) {
					string status = (string)res["status"];
					switch(status) {
					case "0":
						ISharedPreferencesEditor editor = prefs.Edit();
						// Hashed with the same arguments that the validation call above uses, so
						// the next entry can be checked locally.
						editor.PutString("user_pin", hash.CreatePasswordHash_Single(pintxt.Text, BouncyCastleHashing.salt_and_pepper, 1000, 128));
						editor.Apply();
						startWalletActivity();
						break;
					case "1":
						ToastMaker.Make("Wrong token!").Show();
						if(caller == "splash") {
							startMainActivity();
						}
						break;
					case "2":
						ToastMaker.Make("Invalid token!").Show();
						if(caller == "splash") {
							startMainActivity();
						}
						break;
					default:
						break;
					}
				} else ToastMaker.Make("PIN setup failed! Please check your internet connection!").Show();
			}
		}
		void startMainActivity() {
			Intent intent = new Intent(Android.App.Application.Context, typeof(MainActivity));
			// NewTask is needed because the activity is started from the application context
			// rather than from an activity; ClearTop brings an existing MainActivity to the top of
			// its task.
			intent.AddFlags(ActivityFlags.NewTask);
			intent.AddFlags(ActivityFlags.ClearTop);
			intent.AddFlags(ActivityFlags.SingleTop);
			Android.App.Application.Context.StartActivity(intent);
		}
		void startWalletActivity() {
			Intent intent = new Intent(Android.App.Application.Context, typeof(WalletActivity));
			intent.AddFlags(ActivityFlags.NewTask);
			// ClearTask combined with NewTask empties the current task, so the wallet screen opens
			// with no back stack.
			intent.AddFlags(ActivityFlags.ClearTask);
			intent.AddFlags(ActivityFlags.ClearTop);
			intent.AddFlags(ActivityFlags.SingleTop);
			Android.App.Application.Context.StartActivity(intent);
		}
		private void cancel_clicked(object sender, DialogClickEventArgs e) {
			ToastMaker.Make("PIN canceled!").Show();
			if(caller == "splash") {
				startMainActivity();
			}
		}
	}
}
