/*
 * Lets the user set a wallet password, creates the wallet and moves on to validation or the wallet
 * screen. The button handler trims and checks both password fields and the agreement switch. Then,
 * behind a blocking overlay, it notifies the server, creates the wallet with WebApi, stores its
 * address in shared preferences and on the server, and asks the server to send a QR code. The
 * needs_validation preference picks the next activity, which starts as a new cleared task before
 * this one finishes. Errors leave the overlay showing a message with an OK button that restores
 * the form.
 */
using System;
using System.Json;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Util;
using Android.Views;
using Android.Widget;
using RallaBex.Helpers;
using RallaBex.Droid.Helpers;
using RallaBex.Droid.Activities;
using ZXing.Mobile;
using Button = Android.Widget.Button;

namespace RallaBex.Droid
{
	[Activity (Label = "TALNETRA Wallet Setup",  Icon = "@mipmap/icon", LaunchMode = LaunchMode.SingleInstance, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ScreenOrientation = ScreenOrientation.Portrait, NoHistory = false)]
	public class WalletSetupActivity : BaseActivity
	{
		protected override int LayoutResource
		{
			get { return Resource.Layout.wallet_setup; }
		}

		/// <summary>
		/// Requires at least 8 characters with at least one uppercase letter, lowercase letter,
		/// digit and punctuation or symbol. Each character counts only toward the first class it
		/// matches in that order, and whitespace counts toward none. For example "Abcdef1!" passes
		/// and "abcdefg1!" fails for lack of an uppercase letter; null throws
		/// ArgumentNullException.
		/// </summary>
		private static bool ValidatePassword(String password) {
            if (password == null) throw new ArgumentNullException();
            bool hasMinLen = password.Length >= 8;
            bool hasUpperChar = false;
            bool hasLowerChar = false;
            bool hasDigit = false;
            bool hasSymbol = false;
            // With fewer than 8 characters the loop is skipped and the result is false.
            if (hasMinLen)
            {
                foreach (char c in password)
                {
                    if (char.IsUpper(c))  hasUpperChar = true;
                    else
                    if (char.IsLower(c))  hasLowerChar  = true;
                    else
                    if (char.IsDigit(c)) hasDigit = true;
                    else
                    if (char.IsPunctuation(c) || char.IsSymbol(c)) hasSymbol = true;
                }
            }
            return hasMinLen && hasUpperChar && hasLowerChar && hasDigit && hasSymbol;
        }

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			Button sw_btn = FindViewById<Button>(Resource.Id.go_back);
			Switch agreebox = FindViewById<Switch> (Resource.Id.agree_box);
			var wpwd = FindViewById<EditText>(Resource.Id.wpwd);
			var wpwd2 = FindViewById<EditText> (Resource.Id.wpwd2);

			sw_btn.Click += async (sender, e) =>
			{
				String pwd = wpwd.Text;
				String pwd2 = wpwd2.Text;

				// Trimmed values are written back to the fields, so validation, comparison and
				// wallet creation all use the trimmed password, e.g. "  pass " becomes "pass".
				wpwd.Text = pwd.Trim ();
				wpwd2.Text = pwd2.Trim ();

				if (!ValidatePassword (wpwd.Text)) {
					ToastMaker.Make("Please enter a valid wallet password (see requirements above)!").Show();
					return;
				}

				if (wpwd2.Text != wpwd.Text) {
					ToastMaker.Make("Wallet passwords do not match!").Show();
					return;
				}

				// Checks run in the order password rule, match, agreement, and the first failure
				// shows a toast and stops before any server call.
				if (!agreebox.Checked) {
					ToastMaker.Make("You need to check the box above in order to proceed!").Show();
					return;
				}

				var loading_view = ShowLoadingOverlay ("Please wait while we set this up for you :)");
				loading_view.RequestFocus ();

				ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
				string tok = prefs.GetString ("user_token", "");
				BouncyCastleHashing bh = new BouncyCastleHashing ();
				// The stored token is decrypted with the shared salt_and_pepper key, as
				// TransferConfirmActivity does before its server calls.
				tok = bh.Decrypt (tok, BouncyCastleHashing.salt_and_pepper);

				try {
					// The server must answer status "0" to the setup notice before any wallet is
					// created; an empty or failed reply shows an error and keeps the form.
					var resp_setup = await WebApi.TalnetraWSetupNotice (tok);
					if (resp_setup == null || resp_setup.Count == 0 || ((string)resp_setup ["status"]) != "0") {
						UpdateLoadingOverlay (loading_view, "An error occured while trying to save settings. Please check your internet connection and retry!");
						return;
					}

					// ChainCreateWallet's result and the password build a Nethereum
					// ManagedAccount, whose Address is what gets stored.
					var waddr = await WebApi.ChainCreateWallet (wpwd.Text);
					var ma = new Nethereum.Web3.Accounts.Managed.ManagedAccount (waddr, wpwd.Text);
          
					if (ma != null) {
						// keep wallet address and persist it
						ISharedPreferencesEditor editor = prefs.Edit();
						// The full address goes into preferences, where TransferConfirmActivity
						// reads it later, while the server gets it with its first two characters
						// dropped, e.g. "0xab12" is sent as "ab12".
						editor.PutString ("wallet_address", ma.Address);
						editor.Apply();

						await WebApi.SaveWalletAddress (ma.Address.Substring(2), tok);

						// The QR send reply does not change the flow; setup continues whatever its
						// status.
						var resp_send = await WebApi.TalnetraSendQRCode (tok, wpwd.Text, BouncyCastleHashing.salt_and_pepper);
						if (resp_send.Count > 0) {
							var status = (string)resp_send ["status"];
							if (status != null && status == "0") {
								// qr sent to your phone
							}
						}

						var needs_val = prefs.GetString ("needs_validation", "no");
						// Only the exact value "yes" leads to ValidationActivity; the default "no"
						// or any other value opens WalletActivity.
						if (needs_val == "yes") {
						    var val_act = new Intent (Android.App.Application.Context, typeof (ValidationActivity));

						    val_act.AddFlags (ActivityFlags.ClearTop);
						    val_act.AddFlags (ActivityFlags.SingleTop);
						    val_act.AddFlags (ActivityFlags.NewTask);
						    // NewTask with ClearTask starts the next screen as a fresh task with
						    // earlier activities removed, which also lets it start from the
						    // application context.
						    val_act.AddFlags (ActivityFlags.ClearTask);
						    
						    HideLoadingOverlay (loading_view);
						    Android.App.Application.Context.StartActivity (val_act);
						    // destroy
						    
						    Finish ();
						    return;
						}
						
						// open wallets activity
						var wa_act = new Intent (Android.App.Application.Context, typeof (WalletActivity));

						wa_act.AddFlags (ActivityFlags.ClearTop);
						wa_act.AddFlags (ActivityFlags.SingleTop);
						wa_act.AddFlags (ActivityFlags.NewTask);
						wa_act.AddFlags (ActivityFlags.ClearTask);
						
						HideLoadingOverlay (loading_view);
						Android.App.Application.Context.StartActivity (wa_act);
						// destroy
						
						Finish ();
						return;
					}
				}
				catch (Exception e1) {
					// Any failure after the notice, such as wallet creation or the address save,
					// shows the exception message under a generic error.
					UpdateLoadingOverlay (loading_view, "An error occured while trying to setup wallet. Please check your internet connection and retry!\n\n" + e1.Message);
				}
			};
		}
		/// <summary>
		/// Scrolls to the top, hides the submit button and agreement switch, and shows an overlay
		/// with no buttons, returned for later updates.
		/// </summary>
		private View ShowLoadingOverlay(string txt) {
			ScrollView v_scroll = FindViewById<ScrollView>(Resource.Id.scroll_view_setup);
			v_scroll.ScrollTo (0, 0);

			Button sw_btn = FindViewById<Button>(Resource.Id.go_back);
			Switch agreebox = FindViewById<Switch> (Resource.Id.agree_box);

			sw_btn.Visibility = ViewStates.Invisible;
			agreebox.Visibility = ViewStates.Invisible;

			View overlay = OverlayMaker.Make (ApplicationContext);
			OverlayMaker.HideSecondButton (overlay);
			OverlayMaker.HideFirstButton (overlay);

			OverlayMaker.SetText (overlay, txt);

			OverlayMaker.PullUp (overlay);

			return overlay;
		}
		private void HideLoadingOverlay(View overlay) {
			Button sw_btn = FindViewById<Button>(Resource.Id.go_back);
			Switch agreebox = FindViewById<Switch> (Resource.Id.agree_box);

			sw_btn.Visibility = ViewStates.Visible;
			agreebox.Visibility = ViewStates.Visible;

			OverlayMaker.CloseOverlay (overlay);
		}
		/// <summary>
		/// Shows the message with an OK button. Its handler, added with index 1, restores the
		/// button and switch and closes the overlay, or, when fin is true, finishes the activity
		/// without closing the overlay.
		/// </summary>
		private void UpdateLoadingOverlay(View overlay, string txt, bool fin = false) {
			ScrollView v_scroll = FindViewById<ScrollView>(Resource.Id.scroll_view_setup);
			v_scroll.ScrollTo (0, 0);

			OverlayMaker.SetButtonTitles (overlay, "OK", "");
			OverlayMaker.SetText (overlay, txt);
			OverlayMaker.ShowFirstButton (overlay);

			Button sw_btn = FindViewById<Button>(Resource.Id.go_back);
			Switch agreebox = FindViewById<Switch> (Resource.Id.agree_box);

			OverlayMaker.AddHandler (overlay, (a, b) => {
				sw_btn.Visibility = ViewStates.Visible;
				agreebox.Visibility = ViewStates.Visible;
				if (fin) {
					Finish();
					return;
				}
				OverlayMaker.CloseOverlay (overlay);
			}, 1);
		}

		/// <summary>
		/// Builds a new overlay with the same OK behaviour as UpdateLoadingOverlay, hiding the
		/// submit button and switch first.
		/// </summary>
		private void ShowOverlay(string txt, bool fin = false) {
			ScrollView v_scroll = FindViewById<ScrollView>(Resource.Id.scroll_view_setup);
			v_scroll.ScrollTo (0, 0);

			Button sw_btn = FindViewById<Button>(Resource.Id.go_back);
			Switch agreebox = FindViewById<Switch> (Resource.Id.agree_box);

			sw_btn.Visibility = ViewStates.Invisible;
			agreebox.Visibility = ViewStates.Invisible;

			View overlay = OverlayMaker.Make (ApplicationContext);
			OverlayMaker.SetButtonTitles (overlay, "OK", "");
			OverlayMaker.SetText (overlay, txt);
			OverlayMaker.AddHandler (overlay, (a, b) => {
				sw_btn.Visibility = ViewStates.Visible;
				agreebox.Visibility = ViewStates.Visible;
				if (fin) {
					Finish();
					return;
				}
				OverlayMaker.CloseOverlay (overlay);
			}, 1);
			OverlayMaker.HideSecondButton (overlay);
			OverlayMaker.PullUp (overlay);
		}
	}
}
