/*
 * Confirms a transfer whose recipient, amount and type were set on MainApplication by an earlier
 * screen, and then carries it out through WebApi. The scan button reads a QR code, has the server
 * decode it with the stored user token, and fills the passphrase field from the decoded text. The
 * confirm button first records the transaction. For "talnetra" transfers it then just reports the
 * server's status; for other types it sends the chain transaction and updates the saved record
 * with its hash. Both handlers block the form with a full-screen OverlayMaker overlay, and its OK
 * button ends the flow, finishing the earlier transfer screen too on success.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using RallaBex.Droid.Helpers;
using RallaBex.Droid.Activities;
using Plugin.Share;
using ZXing.Mobile;
using ZXing;
using Button = Android.Widget.Button;
using System.Numerics;
using System.Collections;
using System.Json;
using RallaBex.Helpers;

namespace RallaBex.Droid
{
	[Activity (Label="Confirm Transfer", Icon = "@mipmap/icon")]
	public class TransferConfirmActivity : BaseActivity
	{
		protected override int LayoutResource
		{
			get { return Resource.Layout.transfer_confirm; }
		}

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			// The scan and confirm buttons are found by the ids save_seed_btn and change_pwd_btn,
			// and the overlay helpers below look them up by the same ids to hide and show them.
			Button scan_qr_btn = FindViewById<Button>(Resource.Id.save_seed_btn);
			Button confirm_and_send = FindViewById<Button>(Resource.Id.change_pwd_btn);
			EditText wpwd1 = FindViewById<EditText>(Resource.Id.wpwd1);

			TextView trec_addr = FindViewById<TextView> (Resource.Id.trec_txt);
			TextView trec_amount = FindViewById<TextView> (Resource.Id.rec_amount);

			trec_addr.Text = ((MainApplication)(this.Application)).recipient_txt;
			trec_amount.Text = ((MainApplication)(this.Application)).transfer_amount.ToString() + " xKN";

			scan_qr_btn.Click += async (sender, e) =>
			{
				try {
					// CheckSelfPermission is looked up by reflection before it is called, and any
					// exception from the check is swallowed, so when the check can't run the scan
					// goes ahead anyway.
					if (this.GetType().GetMethod ("CheckSelfPermission") != null) {
						if (CheckSelfPermission (Android.Manifest.Permission.Camera) != Android.Content.PM.Permission.Granted) {
							
							ToastMaker.Make ("Camera permission needed! Please check settings for TALNETRA Wallet App and allow Camera permissions.").Show ();

							// no need to re-request, user needs to go to settings
							return;
						}
					}
				}
				catch (Exception e1) {
					
				}

				// The confirm button is disabled and relabelled while scanning and decoding, and
				// its old label is kept in btnt so the exits below can restore it.
				confirm_and_send.Enabled = false;
				string btnt = confirm_and_send.Text;
				confirm_and_send.Text = "Decrypting ...";

				MobileBarcodeScanner scanner = new MobileBarcodeScanner ();
				scanner.UseCustomOverlay = false;
				scanner.TopText = "Hold the camera up to the QR code\nAbout 6 inches away";
				scanner.BottomText = "Wait for the QR scanner to automatically scan!";

				// Bumps the static BaseActivity.sessions_paused counter before the scanner takes
				// over the screen.
				BaseActivity.sessions_paused++;

				var result = await scanner.Scan();

				if (result != null)
				{
					// Surrounding double quotes are stripped from the raw scanned text before it
					// is sent to the server for decoding.
					var res_text = result.Text.Trim('"');
					var dec_qr = "";
          
					ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
					string tok = prefs.GetString ("user_token", "");
					BouncyCastleHashing bh = new BouncyCastleHashing ();
					// The token is kept encrypted in shared preferences and is decrypted with the
					// shared salt_and_pepper key before each server call.
					tok = bh.Decrypt (tok, BouncyCastleHashing.salt_and_pepper);

					JsonValue res_dec;
					try {
						// The server decodes the scanned text; a network or parse error restores
						// the button and shows the exception message.
						res_dec = await WebApi.RallaBexRestore (tok, res_text, BouncyCastleHashing.salt_and_pepper);
					} catch (Exception e1) {
						confirm_and_send.Text = btnt;
						confirm_and_send.Enabled = true;
						ToastMaker.Make ("Error: " + e1.Message).Show ();
						return;
					}
					if (res_dec != null && res_dec.Count > 0) {
						var st_rd = (string)res_dec ["status"];
						// Only status "0" yields the decoded text, read as JSON and stripped of
						// quotes; any other status, or an empty reply, is rejected as an invalid
						// code.
						if (st_rd != null && st_rd == "0") {
							dec_qr = res_dec ["decoded"].ToString ().Trim ('"');
						} else {
							confirm_and_send.Text = btnt;
							confirm_and_send.Enabled = true;
							ToastMaker.Make ("Invalid QRCode!").Show ();
							return;
						}
					} else {
						confirm_and_send.Text = btnt;
						confirm_and_send.Enabled = true;
						ToastMaker.Make ("Invalid QRCode!").Show ();
						return;
					}

					String[] spl_qr = dec_qr.Split (':');

					// Fewer than three fields shows an error but still falls through to restore
					// the button below.
					if (spl_qr.Length < 3) {
						ToastMaker.Make ("Invalid QRCode!").Show ();
					} else {
						// expected format type:target:password - but in case password has : inside it
						var qr_type = spl_qr[0];
						var qr_target = spl_qr [1];
						var qr_pass = spl_qr [2];

						// Joins every field after the third back onto the passphrase, so "a:b:c:d"
						// gives type "a", target "b" and passphrase "c:d".
						for (int fx = 3; fx < spl_qr.Length; fx++) {
							qr_pass = qr_pass + ":" + spl_qr [fx];
						}
						// Only the passphrase reaches the form; the type and target fields play no
						// further part here.
						wpwd1.Text = qr_pass;
					}
				}

				confirm_and_send.Text = btnt;
				confirm_and_send.Enabled = true;
			};

			confirm_and_send.Click += async (sender, e) =>
			{
				// The overlay hides both form buttons and shows none of its own, so the user can't
				// resubmit until UpdateLoadingOverlay shows its OK button.
				var loading_view = ShowLoadingOverlay ("Please wait while we process your transaction. This might take a few minutes.");
				loading_view.RequestFocus ();

				ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
				string tok = prefs.GetString ("user_token", "");
				BouncyCastleHashing bh = new BouncyCastleHashing ();
				tok = bh.Decrypt (tok, BouncyCastleHashing.salt_and_pepper);

				// The wallet address saved during wallet setup is used with a "0x" prefix, added
				// when missing, e.g. "ab12" becomes "0xab12".
				string addr = prefs.GetString ("wallet_address", "");
				if (!addr.StartsWith ("0x")) {
					addr = "0x" + addr;
				}
				string err_msg = "";

				try {
					// Only "talnetra" transfers check the passphrase up front. Chain transfers
					// rely on the transaction call itself to reject a wrong passphrase.
					if (((MainApplication)(this.Application)).transfer_type == "talnetra") {
          
						var verif = await WebApi.VerifyPassphrase (addr, wpwd1.Text);
						if (!verif) {
							UpdateLoadingOverlay (loading_view, "Incorrect passphrase. Please retry.");
							return;
						}
					}


					// The amount is scaled to 18 decimals, so 1.5 gives 1500000000000000000.
					// Computing in decimal avoids double rounding, so 2.3 gives 2300000000000000000.
					BigInteger tran_val = new BigInteger ((decimal)((MainApplication)(this.Application)).transfer_amount * 1000000000000000000m);


					JsonValue resp_trans;
                    // Chain transfers are recorded as "pending" in wei to recipient_wally.
                    // Talnetra transfers are recorded in whole units to recipient_txt, and the
                    // server settles them directly.
                    if (((MainApplication)(this.Application)).transfer_type != "talnetra")
                    {
                        // Type "eth" is recorded as "ether" and any other non-talnetra type as
                        // "blockchain"; tran_val.ToString() gives the scaled integer, e.g.
                        // "1500000000000000000" for 1.5.
                        resp_trans = await WebApi.SaveTransactionDetails(tok, ((MainApplication)(this.Application)).recipient_wally, tran_val.ToString (), "", null, "", (((MainApplication)(this.Application)).transfer_type == "eth")?"ether":"blockchain", "pending");
                    } else {
                        // Here the unscaled amount string is sent instead, e.g. "1.5".
                        resp_trans = await WebApi.SaveTransactionDetails(tok, ((MainApplication)(this.Application)).recipient_txt, ((MainApplication)(this.Application)).transfer_amount.ToString(), "", null, "", "talnetra", "");
                    }

					var tran_id = "";
					var status = "";
					if (resp_trans != null && resp_trans.Count > 0) {
						// A transaction id is taken only from a status "0" reply. An empty reply, or
						// an empty id of a chain transfer, stops the flow before any funds move.
						status = resp_trans ["status"].ToString().Trim('"');
						if (status != null && status == "0") {
							tran_id = resp_trans ["tran_id"].ToString().Trim('"');
						}
					}

					// For a talnetra transfer, a non-"0" status with no id still reaches the
					// status switch below, so status "4" shows the balance message rather than
					// this one.
					if (tran_id == "" && (status == "" || ((MainApplication)(this.Application)).transfer_type != "talnetra")) {
						UpdateLoadingOverlay (loading_view, "Unexpected error while processing your request. Please check your internet connection and retry.");
						return;
					}
            
					if (((MainApplication)(this.Application)).transfer_type == "talnetra") {
						// For talnetra transfers the save reply is already the final result, with
						// its status telling success, a wrong recipient or too little balance.
						if (status != null) {
							switch (status) {
							case "0": // ok
								UpdateLoadingOverlay(loading_view, "Your transfer went through successfuly! Click OK to go back to your dashboard.", true);
								return;
							case "9": // wrong recipient
								UpdateLoadingOverlay(loading_view, "You are attempting to send TALNETRA to an invalid recipient. Please confirm that you have entered all the information correctly!");
								return;
							case "4": // not enough transactable
								UpdateLoadingOverlay(loading_view, "Not enough transactable TALNETRA available!");
								return;
							case "3": // wrong token
								UpdateLoadingOverlay(loading_view, "Fatal error: Wrong token! If the issue persists, try reopening the application or reinstalling!");
								return;
							case "2": // invalid token
								UpdateLoadingOverlay(loading_view, "Fatal error: Invalid token! If the issue persists, try reopening the application or reinstalling!");
								return;
							}
						}
						// Any status not in the switch, such as "5", falls through to this generic
						// error.
						UpdateLoadingOverlay(loading_view, "Unexpected error! Please retry!");

						return;
					}
            

					// Eth transfers go through ChainMakeTransaction and others through
					// TalnetraMakeTransaction with the token; each returns an ArrayList with the
					// hash at index 0 and the error text at index 2 or 3 respectively.
					ArrayList resp_main;
					if (((MainApplication)(this.Application)).transfer_type == "eth") {
						resp_main = await WebApi.ChainMakeTransaction (addr, ((MainApplication)(this.Application)).recipient_wally, tran_val, wpwd1.Text);
						err_msg = (string)resp_main [2];
					} else {
						resp_main = await WebApi.TalnetraMakeTransaction (tok, addr, ((MainApplication)(this.Application)).recipient_wally, tran_val, wpwd1.Text);
						err_msg = (string)resp_main [3];
					}

					var tran_hash = resp_main [0].ToString ();

					// could likely be wrapped in quotes hence >= 40
					if (tran_hash.Length >= 40) {
						// Drops the first two characters, e.g. a 42-character "0x…" hash becomes
						// 40 characters; values shorter than 40 are kept whole.
						tran_hash = tran_hash.Substring (2);
					}
					// The record saved earlier under tran_id is marked "processing" when a hash
					// came back and "failed" when it is empty, along with any error text.
					var resp_update = await WebApi.UpdateTransactionDetails (tok, tran_id, tran_hash, (tran_hash.Length > 0 ? "processing" : "failed"), err_msg);

					bool res_chk = false;

					if (resp_update != null && resp_update.Count > 0) {
						var sr = resp_update ["status"].ToString().Trim('"');
						if (sr != null && sr == "0") {
							res_chk = true;
						}
					}
	
					// When the update fails, the transaction may already have been sent while its
					// record is stale, so the user is pointed to the hash.
					if (!res_chk) {
						UpdateLoadingOverlay (loading_view, "Unexpected error while updating transaction details. Please check your transaction through Etherscan.io and contact support with your transaction hash.");
						return;
					}
				} catch (Exception e1) {
					// Any exception in the flow, including from VerifyPassphrase or the
					// transaction calls, ends with its message in the overlay.
					UpdateLoadingOverlay (loading_view, "Error: " + e1.Message);
					return;
				}

				// Reached only after a successful record update; a non-empty err_msg is still
				// shown as an error, and only an empty one gives the success message whose OK
				// finishes both screens.
				if (err_msg != "") {
					UpdateLoadingOverlay (loading_view, "Error: " + err_msg);
				} else {
					UpdateLoadingOverlay (loading_view, "Your transfer is being processed! You can check the status from your Events tab and refresh your balance by tapping on the Balance Chart.\n\nClick OK to return to your dashboard.", true);
				}
			};
		}
		/// <summary>
		/// Scrolls the form to the top, hides both form buttons and both overlay buttons, sets the
		/// message and shows the overlay, returning it so later calls can update or close it.
		/// </summary>
		private View ShowLoadingOverlay(string txt) {
			ScrollView v_scroll = FindViewById<ScrollView>(Resource.Id.scroll_view_transcconfirm);
			v_scroll.ScrollTo (0, 0);

			View overlay = OverlayMaker.Make (ApplicationContext);

			Button scan_qr_btn_a = FindViewById<Button>(Resource.Id.save_seed_btn);
			Button confirm_and_send_a = FindViewById<Button>(Resource.Id.change_pwd_btn);

			scan_qr_btn_a.Visibility = ViewStates.Invisible;
			confirm_and_send_a.Visibility = ViewStates.Invisible;

			OverlayMaker.HideSecondButton (overlay);
			OverlayMaker.HideFirstButton (overlay);

			OverlayMaker.SetText (overlay, txt);

			OverlayMaker.PullUp (overlay);

			return overlay;
		}
		/// <summary>
		/// Reverses ShowLoadingOverlay: both form buttons become visible again and the overlay
		/// closes.
		/// </summary>
		private void HideLoadingOverlay(View overlay) {
			Button scan_qr_btn_a = FindViewById<Button>(Resource.Id.save_seed_btn);
			Button confirm_and_send_a = FindViewById<Button>(Resource.Id.change_pwd_btn);

			scan_qr_btn_a.Visibility = ViewStates.Visible;
			confirm_and_send_a.Visibility = ViewStates.Visible;

			OverlayMaker.CloseOverlay (overlay);
		}
		/// <summary>
		/// Turns the waiting overlay into a result with an OK button. Its handler, added with index
		/// 1, restores the form buttons and closes the overlay. When fin is true it also finishes
		/// the transfer activity kept on MainApplication and then this one.
		/// </summary>
		private void UpdateLoadingOverlay(View overlay, string txt, bool fin = false) {

			ScrollView v_scroll = FindViewById<ScrollView>(Resource.Id.scroll_view_transcconfirm);
			v_scroll.ScrollTo (0, 0);

			OverlayMaker.SetButtonTitles (overlay, "OK", "Cancel Transfer");
			OverlayMaker.SetText (overlay, txt);
			OverlayMaker.ShowFirstButton (overlay);

			Button scan_qr_btn_a = FindViewById<Button>(Resource.Id.save_seed_btn);
			Button confirm_and_send_a = FindViewById<Button>(Resource.Id.change_pwd_btn);

			OverlayMaker.AddHandler (overlay, (a, b) => {
				scan_qr_btn_a.Visibility = ViewStates.Visible;
				confirm_and_send_a.Visibility = ViewStates.Visible;

				OverlayMaker.CloseOverlay (overlay);
				if (fin) {
					// this should close TransferActivity too
					((MainApplication)(this.Application)).cur_transfer_act.Finish();
					Finish();
					return;
				}
			}, 1);
		}

		/// <summary>
		/// Builds a fresh message overlay. Unlike UpdateLoadingOverlay, its OK handler always
		/// finishes this activity, and with fin it also finishes the earlier transfer activity.
		/// </summary>
		private void ShowOverlay(string txt, bool fin = false) {
			ScrollView v_scroll = FindViewById<ScrollView>(Resource.Id.scroll_view_transcconfirm);
			v_scroll.ScrollTo (0, 0);

			Button scan_qr_btn_a = FindViewById<Button>(Resource.Id.save_seed_btn);
			Button confirm_and_send_a = FindViewById<Button>(Resource.Id.change_pwd_btn);

			scan_qr_btn_a.Visibility = ViewStates.Invisible;
			confirm_and_send_a.Visibility = ViewStates.Invisible;

			View overlay = OverlayMaker.Make (ApplicationContext);
			OverlayMaker.SetButtonTitles (overlay, "OK", "Cancel Transfer");
			OverlayMaker.SetText (overlay, txt);
			OverlayMaker.AddHandler (overlay, (a, b) => {
				scan_qr_btn_a.Visibility = ViewStates.Visible;
				confirm_and_send_a.Visibility = ViewStates.Visible;

				if (fin) {
					// this should close TransferActivity too
					((MainApplication)(this.Application)).cur_transfer_act.Finish();
				}
				// close this too
				Finish();
			}, 1);
			OverlayMaker.HideSecondButton (overlay);
			OverlayMaker.PullUp (overlay);
		}

		/// <summary>
		/// Every menu item, such as the toolbar's up arrow, acts as back.
		/// </summary>
		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			OnBackPressed ();

			return true;
		}

		public override void OnBackPressed() {
			base.OnBackPressed ();
		}
	}
}
