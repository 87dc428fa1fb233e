/*
 * Drives PIN entry through a shared passcode pad and then routes the user onward. LaunchPinPad
 * stores the calling activity, may check the account status on the server, and shows the pad with
 * PinHandler as its entry handler. PinHandler either validates the entry against the stored hash,
 * counting failures in preferences and blocking the account after three, or runs a two-entry setup
 * that registers the PIN with the server. On success, startWalletActivity opens wallet setup,
 * validation or the wallet; for a new device it first logs the device in and stores encrypted
 * credentials. ToastMaker and OverlayMaker build the messages and slide-up overlay used along the
 * way.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Passcode.Google;
using Plugin.PushNotification;
using RallaBex.Helpers;
using System.Text;
using System.Threading.Tasks;
using Android.Graphics;
using System.Net.Http;
using Android.Runtime;
using Java.Lang;
using Android.Preferences;
using System.Json;
using ZXing.Common;
using ZXing;
using Microcharts.Droid;
using System.Numerics;
using Plugin.Share;
using Plugin.CurrentActivity;
using RallaBex.Droid.Activities;
using ZXing.Mobile;

namespace RallaBex.Droid.Helpers {
	public class PinService {
		public static Passcode.Google.PasscodeManager PasscodeManager { get; private set; }
		/// <summary>
		/// Set by LaunchPinPad and read by PinHandler, which has no other way to reach the activity
		/// that launched the pad; it is finished once navigation starts.
		/// </summary>
		public static Activity cur_caller;
		/// <summary>
		/// new_device selects the device-login branch of startWalletActivity, which also reads
		/// email, pwd, imei and prevpin. confirmed marks that both setup entries matched and the
		/// server call has begun.
		/// </summary>
		public static bool new_device = false, confirmed = false;
		/// <summary>
		/// Holds the first entry during setup. After a successful check, it holds the accepted PIN,
		/// which a new-device login sends and hashes.
		/// </summary>
		public static string prevpin = "";
		public static string email = "";
		public static string imei = "";
		public static string pwd = "";
		public static int tries = 0;

		private async static void startWalletActivity(Activity caller) {
			ISharedPreferences prefss = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
			var editor = prefss.Edit();
			// For a new device, the server login must succeed and the account must pass the status
			// and kyc checks before anything is stored or any screen opens. Each failure shows an
			// overlay and returns, leaving the caller in place.
			if(new_device) {
				JsonValue res = await WebApi.AttemptLoginDevice(email, pwd, imei, prevpin);
				if(res.Count > 0) {
					string status = (string)res["status"];
					switch(status) {
					case "0": // carry on
						string token = (string)res["token"];
						// Uses the freshly issued token. A negative result means the status call
						// failed, 1 means locked, 0 means active, and any other value means
						// suspended.
						int sts = await CheckUserStatus(token);
						if(sts < 0) { ShowOverlay("API error: Please try again and confirm you are connected to the Internet!"); return; }
						else if(sts == 1) { ShowOverlay("PIN incorrectly entered too many times. Your account is now locked for the next 30 minutes. Please login to your web account and reset your PIN from the 'Change PIN' link on the left side pull-down menu."); return; }
						else if(sts == 0) {
							string kyc = res["kyc"].ToString().Trim('"');
							// Only the kyc values "0", "5" and "7" let setup continue; any other
							// value is refused.
							if(kyc != "0" && kyc != "5" && kyc != "7") {
								ShowOverlay("Access denied due to failed Identity Validation!");
								return;
							}
							// Marks the device for validation; together with the read below, this
							// sends a newly set up device to ValidationActivity.
							editor.PutString("needs_validation", "yes");
							editor.Apply();
							string wally_ = (string)res["wally"];
							BouncyCastleHashing hasher = new BouncyCastleHashing();
							string uid_ = res["uid"].ToString().Trim('"');
							editor.PutString("user_uid", hasher.Encrypt(uid_, BouncyCastleHashing.salt_and_pepper));
							editor.PutString("user_token", hasher.Encrypt(token, BouncyCastleHashing.salt_and_pepper));
							// Hashes the PIN that was just accepted with the same arguments as
							// every other hash and check in this file, so later launches validate
							// it locally.
							editor.PutString("user_pin", hasher.CreatePasswordHash_Single(prevpin, BouncyCastleHashing.salt_and_pepper, 1000, 128));
							editor.PutString("wallet_address", wally_);
							editor.Apply();
						} else { ShowOverlay("Looks like your account is suspended. Please contact us for more information."); return; }
						break;
					default:
						ShowOverlay("Failed to setup new device! Please retry.");
						return;
					}
				} else { ShowOverlay("Failed to setup new device! Please retry."); return; }
				// Apply updates the in-memory preferences at once, so after a successful setup
				// this read sees the "yes" written above.
				string needs_validation = prefss.GetString("needs_validation", "no");
				if(needs_validation == "yes") {
					Intent intent = new Intent(Android.App.Application.Context, typeof(ValidationActivity));
					intent.AddFlags(ActivityFlags.NewTask);
					intent.AddFlags(ActivityFlags.SingleTop);
					intent.AddFlags(ActivityFlags.ClearTask);
					intent.AddFlags(ActivityFlags.ClearTop);
					Android.App.Application.Context.StartActivity(intent);
					caller.Finish();
				} else {
					Intent intent = new Intent(Android.App.Application.Context, typeof(WalletActivity));
					intent.AddFlags(ActivityFlags.NewTask);
					intent.AddFlags(ActivityFlags.SingleTop);
					intent.AddFlags(ActivityFlags.ClearTask);
					intent.AddFlags(ActivityFlags.ClearTop);
					Android.App.Application.Context.StartActivity(intent);
					caller.Finish();
				}
			} else {
				// For an existing device, a missing wallet address opens WalletSetupActivity.
				// Otherwise a "yes" validation flag opens ValidationActivity, and any other value
				// opens WalletActivity.
				string wallet_address = prefss.GetString("wallet_address", "");
				Intent intent;
				if(wallet_address == "" || wallet_address == null) {
					intent = new Intent(Android.App.Application.Context, typeof(WalletSetupActivity));
				} else {
					string needs_validation = prefss.GetString("needs_validation", "no");
					if(needs_validation == "yes") {
						intent = new Intent(Android.App.Application.Context, typeof(ValidationActivity));
					} else intent = new Intent(Android.App.Application.Context, typeof(WalletActivity));
				}
				// NewTask is required when starting from the application context. ClearTask drops
				// the old task, and the caller is also finished explicitly.
				intent.AddFlags(ActivityFlags.NewTask);
				intent.AddFlags(ActivityFlags.SingleTop);
				intent.AddFlags(ActivityFlags.ClearTask);
				intent.AddFlags(ActivityFlags.ClearTop);
				Android.App.Application.Context.StartActivity(intent);
				caller.Finish();
			}
		}
		private static void startMainActivity(Activity caller) {
			Intent intent = new Intent(Android.App.Application.Context, typeof(MainActivity));
			intent.AddFlags(ActivityFlags.NewTask);
			intent.AddFlags(ActivityFlags.SingleTop);
			intent.AddFlags(ActivityFlags.ClearTask);
			intent.AddFlags(ActivityFlags.ClearTop);
			Android.App.Application.Context.StartActivity(intent);
			caller.Finish();
		}
		/// <summary>
		/// Maps the server reply to an int: the account's "stat" value when status is "0", -1 when
		/// status is "2", and -2 for a null, empty or other reply. Example: {status:"0", stat:0,
		/// pin:"1234"} caches a hash of "1234" and returns 0.
		/// </summary>
		public static async Task<int> CheckUserStatus(string tok) {
			JsonValue res = await WebApi.GetUserStatus(tok);
			if(res != null && res.Count > 0) {
				string status = (string)res["status"];
				switch(status) {
				case "0":
					int user_status = (int)res["stat"];
					// An active account whose server-side PIN has at least four characters
					// replaces the local hash, keeping the local check in step with the server.
					if(user_status == 0 && ((string)res["pin"]).Length > 3) {
						BouncyCastleHashing hasher = new BouncyCastleHashing();
						ISharedPreferences prefss = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
						var editor = prefss.Edit();
						editor.PutString("user_pin", hasher.CreatePasswordHash_Single((string)res["pin"], BouncyCastleHashing.salt_and_pepper, 1000, 128));
						editor.Apply();
					}
					string wally_ = res["wally"].ToString().Trim('"');
					// A server wallet address under 40 characters counts as unset; the locally
					// saved address is uploaded only if it has at least 40 characters.
					if(wally_.Length < 40) {
						// wallet address not saved, save it
						ISharedPreferences prefss = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
						string waddr = prefss.GetString("wallet_address", "");
						if(waddr != null && waddr.Length >= 40) {
							await WebApi.SaveWalletAddress(waddr, tok);
						}
					}
					return user_status;
				case "2":
					return -1;
				default:
					return -2;
				}
			}
			return -2;
		}

		/// <summary>
		/// Runs for every completed entry on the pad. With a stored hash it checks the entry.
		/// Without one it runs setup: the first entry is held in prevpin, a matching second entry
		/// is registered with the server, and a mismatch restarts setup. While confirmed is true
		/// and no hash is stored, entries are ignored; only the default-status and failed-request
		/// branches reset it.
		/// </summary>
		public static async void PinHandler(object sender, PasscodeEnteredEventArgs e) {
			ISharedPreferences prefss = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
			string tok = prefss.GetString("user_token", "");
			BouncyCastleHashing hash = new BouncyCastleHashing();
			if(tok != "") tok = hash.Decrypt(tok, BouncyCastleHashing.salt_and_pepper); //used for decryption
			string my_pin = prefss.GetString("user_pin", "");
			if(my_pin != "") { //pin exists
				if(hash.ValidatePassword_Single(e.GetPasscodeAsString(), my_pin, BouncyCastleHashing.salt_and_pepper, 1000, 128)) { //pin is correct
					prevpin = e.GetPasscodeAsString();
					prefss.Edit().PutInt("pin_tries", 0).Apply();
					// startWalletActivity is async void and returns at its first await, so Dismiss
					// runs while a new-device login may still be in progress.
					startWalletActivity(cur_caller);
					PasscodeManager.Dismiss();
				} else {
					tries = prefss.GetInt("pin_tries", 0) + 1; // kept in the preferences, so a restart does not reset it
					prefss.Edit().PutInt("pin_tries", tries).Apply();
					ToastMaker.Make("Wrong PIN code!").Show();
					PasscodeManager.WrongPasscode(); //alert wrong pin
					// Example: two earlier failures are stored and this entry makes 3. The counter
					// resets to 0, the server is told to block the PIN, and an overlay that
					// finishes the current activity is shown.
					if(tries == 3) {
						tries = 0;
						prefss.Edit().PutInt("pin_tries", 0).Apply();
						await WebApi.TalnetraPINBlock(tok);
						ShowOverlay("Your account has been locked for 30 minutes. Please login to your web account and reset your PIN from the 'Change PIN' link on the left side pull-down menu.", true);
					}
				}
			} else { //pin doesnt exist
				if(!confirmed) { //not confirmed and pin doesnt exist
					if(prevpin == "") {
						PasscodeManager.WrongPasscode(); //first step, confirm new pin number
						ToastMaker.Make("Please type your PIN again for confirmation!").Show();
						prevpin = e.GetPasscodeAsString();
					} else {
						if(prevpin == e.GetPasscodeAsString()) { //second step, confirm pins match
							confirmed = true;
							ToastMaker.Make("PIN setup, saving to cloud!").Show();
							// Setup reaches the server only after two identical entries. Status
							// "0" stores the hash and proceeds, "1" and "2" return to
							// MainActivity, and any other status restarts setup.
							JsonValue res = await WebApi.AttemptPIN(e.GetPasscodeAsString(), tok);
							if(res.Count > 0) {
								string status = (string)res["status"];
								switch(status) {
								case "0":
									BouncyCastleHashing hasher = new BouncyCastleHashing();
									ISharedPreferencesEditor editor = prefss.Edit();
									editor.PutString("user_pin", hasher.CreatePasswordHash_Single(e.GetPasscodeAsString(), BouncyCastleHashing.salt_and_pepper, 1000, 128));
									editor.Apply();
									startWalletActivity(cur_caller);
									PasscodeManager.Dismiss();
									break;
								case "1":
									ToastMaker.Make("Wrong token!").Show();
									startMainActivity(cur_caller);
									PasscodeManager.Dismiss();
									break;
								case "2":
									ToastMaker.Make("Invalid token!").Show();
									startMainActivity(cur_caller);
									PasscodeManager.Dismiss();
									break;
								default:
									PasscodeManager.WrongPasscode();
									confirmed = false;
									prevpin = "";
									break;
								}
							} else {
								ToastMaker.Make("PIN setup failed! Please check your internet connection!").Show();
								PasscodeManager.WrongPasscode();
								prevpin = "";
								confirmed = false;
								// Clears any stored hash so the next entry is treated as setup
								// again.
								ISharedPreferencesEditor editor = prefss.Edit(); editor.PutString("user_pin", ""); editor.Apply();
							}
						} else { //second step, pins do not match
							PasscodeManager.WrongPasscode();
							confirmed = false;
							prevpin = "";
							ToastMaker.Make("PINs didn't match! Please repeat setup!").Show();
						}
					}
				}
			}
		}
		/// <summary>
		/// Stores the caller for PinHandler. On a first launch with a saved token, it shows the pad
		/// only if CheckUserStatus returns 0; otherwise it shows an overlay that finishes the
		/// current activity. With neither a token nor new_device set, the user goes to MainActivity
		/// instead.
		/// </summary>
		public async static void LaunchPinPad(Activity caller, string message = "") {
			cur_caller = caller;
			ISharedPreferences prefss = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
			string tok = prefss.GetString("user_token", "");
			BouncyCastleHashing hash = new BouncyCastleHashing();
			if(tok != "") tok = hash.Decrypt(tok, BouncyCastleHashing.salt_and_pepper); //used for decryption
			if(tok != "" && BaseActivity.is_initial) {
				int sts = await CheckUserStatus(tok);
				if(sts < 0) { ShowOverlay("API error: Please try again and confirm you are connected to the Internet!", true); return; }
				else if(sts == 1) { ShowOverlay("PIN incorrectly entered too many times. Your account is now locked for the next 30 minutes. Please login to your web account and reset your PIN from the 'Change PIN' link on the left side pull-down menu.", true); return; }
				else if(sts != 0) { ShowOverlay("Looks like your account is suspended. Please contact us for more information.", true); return; }
			}
			if(tok != "" || new_device) {
				if(caller == null) return;
				// The manager is created once and reused. Removing PinHandler before adding it
				// stops repeated launches from subscribing it twice, which would run each entry
				// twice.
				if(PasscodeManager == null) PasscodeManager = new PasscodeManager();
				PasscodeManager.PasscodeLength = 4;
				PasscodeManager.PasscodeEntered -= PinHandler;
				PasscodeManager.PasscodeEntered += PinHandler;
				PasscodeManager.Show(caller);
				if(message != "") {
					await Task.Delay(500);
					await Task.Factory.StartNew(() => { ToastMaker.MakeSnack(message).Show(); });
				}
			} else startMainActivity(caller);
		}
		/// <summary>
		/// Builds and slides up a single-button overlay showing txt. With fin false, OK closes the
		/// overlay; with fin true, OK finishes the current activity, when there is one, instead.
		/// </summary>
		internal static void ShowOverlay(string txt, bool fin = false) {
			View overlay = OverlayMaker.Make(Android.App.Application.Context);
			// The second title is set and then hidden, so only OK is visible.
			OverlayMaker.SetButtonTitles(overlay, "OK", "Cancel Transfer");
			OverlayMaker.HideSecondButton(overlay);
			OverlayMaker.SetText(overlay, txt);
			OverlayMaker.AddHandler(overlay, new EventHandler((object a, EventArgs b) => {
				if(!fin) {
					OverlayMaker.CloseOverlay(overlay);
				} else {
					if(Plugin.CurrentActivity.CrossCurrentActivity.Current != null && Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity != null) {
						Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Finish();
					}
				}
			}), 1);
			OverlayMaker.PullUp(overlay);
		}
	}

	public class ToastMaker {
		public ToastMaker() { }
		/// <summary>
		/// Builds a long, centred toast from the custtoast layout, with txt in its displayText
		/// view; it needs a current activity to inflate into.
		/// </summary>
		public static Toast Make(string txt) {
			Toast toast = Toast.MakeText(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity, "", ToastLength.Long);
			LayoutInflater inflater = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.LayoutInflater;
			View toastView = inflater.Inflate(Resource.Layout.custtoast, null);
			TextView textview = (TextView)toastView.FindViewById(Resource.Id.displayText);
			textview.Text = txt;
			toast.SetGravity(GravityFlags.Center, 0, 0);
			toast.View = toastView;
			return toast;
		}
		/// <summary>
		/// Builds an indefinite snackbar over the current activity's decor view, and the empty OK
		/// action lets the user dismiss it. The bar and its text are both fixed at 525 pixels high,
		/// and the text may wrap to ten lines at size 18.
		/// </summary>
		public static Android.Support.Design.Widget.Snackbar MakeSnack(string txt) {
			Android.Support.Design.Widget.Snackbar snackbar = Android.Support.Design.Widget.Snackbar.Make(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Window.PeekDecorView(), txt, Android.Support.Design.Widget.Snackbar.LengthIndefinite);
			snackbar.SetAction("OK", v => { });
			var snack_params = new LinearLayout.LayoutParams(snackbar.View.LayoutParameters);
			snack_params.Gravity = GravityFlags.Center;
			snack_params.Height = 525;
			snackbar.View.LayoutParameters = snack_params;
			TextView textView = (TextView)snackbar.View.FindViewById(Resource.Id.snackbar_text);
			var text_params = textView.LayoutParameters;
			text_params.Height = 525;
			textView.LayoutParameters = text_params;
			textView.SetMaxLines(10);
			textView.TextSize = 18;
			return snackbar;
		}
	}

	public class OverlayMaker {
		public OverlayMaker() { }
		/// <summary>
		/// Inflates popup_layout and adds it at full size over the current activity's content. Top
		/// is set to the screen height so the view starts out of sight until PullUp moves it.
		/// </summary>
		public static View Make(Android.Content.Context ctx) {
			LayoutInflater li = LayoutInflater.From(ctx);
			View view = li.Inflate(Resource.Layout.popup_layout, null);
			LinearLayout.LayoutParams layout_params = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
			layout_params.SetMargins(0, 0, 0, 0);
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.AddContentView(view, layout_params);
			view.SetBackgroundColor(Android.Graphics.Color.SlateGray);
			view.Top = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Resources.DisplayMetrics.HeightPixels;
			return view;
		}

		/// <summary>
		/// Shared by all overlays: only the most recent PullUp's timer, view and layout parameters
		/// are tracked, and CloseOverlay stops whichever timer was started last.
		/// </summary>
		static System.Timers.Timer timer;
		static View last_view;
		static FrameLayout.LayoutParams lp;
		/// <summary>
		/// Slides my_view up by setting its top margin to its own height, then lowering it by 5
		/// pixels on the UI thread at each 2 ms timer tick. Example: a 600-pixel view reaches 0
		/// after 120 ticks. On the tick where the margin drops below 0, it is set to 0 and the
		/// timer stops. Exceptions during a tick are swallowed.
		/// </summary>
		public static void PullUp(View my_view) {
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(new Action(() => {
				lp = new FrameLayout.LayoutParams(my_view.LayoutParameters);
				lp.TopMargin = System.Math.Abs(my_view.Height);
				my_view.LayoutParameters = lp;
				my_view.BringToFront();
			}));
			last_view = my_view;
			timer = new System.Timers.Timer();      
			timer.Interval = 2;
			timer.Elapsed += new System.Timers.ElapsedEventHandler((sender, e) => {
				try {
					if(last_view != null) Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(new Action(() => {
						try {
							lp.TopMargin = lp.TopMargin - 5;
							last_view.LayoutParameters = lp;
						} catch(System.Exception ex) { }
					}));
					if (lp.TopMargin < 0 && my_view != null) {
						Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(new Action(() => {
							try {
								lp.TopMargin = 0;
								my_view.LayoutParameters = lp;
							} catch(System.Exception ex) { }
						}));
						((System.Timers.Timer)sender).Enabled = false;
					}
				} catch(System.Exception ex) { }
			});
			timer.Enabled = true;
		}

		public static void SetText(View my_view, string txt) {
			TextView t = my_view.FindViewById<TextView>(Resource.Id.OverlayText);
			t.Text = txt;
		}
		public static void CenterText(View my_view) { }
		public static void HideFirstButton(View my_view) {
			my_view.FindViewById<Button>(Resource.Id.okOverlayButton).Visibility = ViewStates.Invisible;
		}
		public static void HideSecondButton(View my_view) {
			my_view.FindViewById<Button>(Resource.Id.nokOverlayButton).Visibility = ViewStates.Invisible;
		}
		public static void ShowFirstButton(View my_view) {
			my_view.FindViewById<Button>(Resource.Id.okOverlayButton).Visibility = ViewStates.Visible;
		}
		public static void ShowSecondButton(View my_view) {
			my_view.FindViewById<Button>(Resource.Id.nokOverlayButton).Visibility = ViewStates.Visible;
		}
		public static void SetButtonTitles(View my_view, string text1, string text2 = "") {
			my_view.FindViewById<Button>(Resource.Id.okOverlayButton).Text = text1;
			// An empty second title hides the second button instead of renaming it.
			if(text2 != "") my_view.FindViewById<Button>(Resource.Id.nokOverlayButton).Text = text2;
			else my_view.FindViewById<Button>(Resource.Id.nokOverlayButton).Visibility = ViewStates.Invisible;
		}
		/// <summary>
		/// Index 1 selects the first button; any other value selects the second.
		/// </summary>
		public static void AddHandler(View my_view, EventHandler clickHandler, int btn_index = 1) {
			if (btn_index == 1) my_view.FindViewById<Button>(Resource.Id.okOverlayButton).Click += clickHandler;
			else my_view.FindViewById<Button>(Resource.Id.nokOverlayButton).Click += clickHandler;
		}
		/// <summary>
		/// Stops and disposes the shared timer, then detaches my_view from its parent and disposes
		/// it. Any exception is reported with a toast instead of being thrown.
		/// </summary>
		public static void CloseOverlay(View my_view) {
			try {
                if(timer != null) {
                    timer.Enabled = false;
                    timer.Dispose();
                }
                if(my_view != null) {
                    ((ViewGroup)my_view.Parent).RemoveView(my_view);
                    my_view.Dispose();
                }
            } catch(System.Exception ex) { ToastMaker.Make("An exception occured while trying to display overlay!").Show(); }
		}
	}
}
