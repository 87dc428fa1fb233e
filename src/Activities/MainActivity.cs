/*
 * Picks the first screen: on an emulator the stored token, if any, is flagged to the server and an
 * overlay stops the app; a stored token goes straight to the PIN pad; otherwise the login form is
 * wired up. A login sends e-mail, password and IMEI; status "0" saves the encrypted token, uid and
 * e-mail plus the wallet address and validation flag, while "5" parks the credentials in
 * PinService statics for a device registration after the PIN pad.
 */
using System.Json;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Telephony;
using Android.Widget;
using RallaBex.Droid.Helpers;
using RallaBex.Helpers;

namespace RallaBex.Droid.Activities
{
    /// <summary>
    /// Login screen and launcher. A stored token goes straight to the PIN pad; emulators are refused.
    /// </summary>
    [Activity(Label = "TALNETRA Wallet", MainLauncher = true, Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : BaseActivity
    {
        protected override int LayoutResource => Resource.Layout.login;

        /// <summary>
        /// async void because this is an Android override with no result; the base call sets the
        /// layout before any await, so the screen is up while the emulator flag is sent.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            BouncyCastleHashing hasher = new BouncyCastleHashing();
            // No stored token decrypts to "", which is what the checks below take as not logged
            // in.
            string tok = hasher.Decrypt(prefs.GetString("user_token", ""), BouncyCastleHashing.salt_and_pepper);

            if (SecurityChecks.isEmulator(this))
            {
                if (tok != "")
                {
                    await WebApi.SetVMFlag(tok);
                }
                // Returning here leaves the login button without a handler, so no login can start
                // on an emulator.
                PinService.ShowOverlay("Sorry, but you are not allowed to run TALNETRA Wallet App under a virtual machine / emulator!", true);
                return;
            }

            if (tok != "")
            {
                // Returns before the form is wired; the PIN pad takes over from a stored token.
                PinService.LaunchPinPad(this);
                return;
            }

            EditText email = FindViewById<EditText>(Resource.Id.email);
            EditText password = FindViewById<EditText>(Resource.Id.password);
            Button login_btn = FindViewById<Button>(Resource.Id.login_btn);

            login_btn.Click += async (sender, e) =>
            {
                string mail = email.Text.Trim();
                if (mail == "" || password.Text == "")
                {
                    ToastMaker.Make("Please enter your e-mail and password!").Show();
                    return;
                }

                // The IMEI is read once and cached, so later logins reuse it without asking
                // TelephonyManager again.
                string imei = prefs.GetString("base_imei", "");
                if (imei == "")
                {
                    var manager = (TelephonyManager)ApplicationContext.GetSystemService(Context.TelephonyService);
                    imei = manager.DeviceId;
                    var imei_editor = prefs.Edit();
                    imei_editor.PutString("base_imei", imei);
                    imei_editor.Apply();
                }

                login_btn.Enabled = false;
                JsonValue res = await WebApi.AttemptLogin(mail, password.Text, imei);
                login_btn.Enabled = true;

                // An empty response gives an empty status, which falls to the default case and is
                // reported as wrong credentials.
                string status = res.Count > 0 ? (string)res["status"] : "";
                var editor = prefs.Edit();
                switch (status)
                {
                    case "0":
                        editor.PutString("user_token", hasher.Encrypt((string)res["token"], BouncyCastleHashing.salt_and_pepper));
                        editor.PutString("user_uid", hasher.Encrypt(res["uid"].ToString().Trim('"'), BouncyCastleHashing.salt_and_pepper));
                        editor.PutString("user_email", hasher.Encrypt(mail, BouncyCastleHashing.salt_and_pepper));
                        editor.PutString("wallet_address", res["wally"].ToString().Trim('"'));
                        // Only a kyc value of "7" stores "no"; any other, e.g. "3", stores "yes".
                        editor.PutString("needs_validation", res["kyc"].ToString().Trim('"') == "7" ? "no" : "yes");
                        editor.Apply();
                        PinService.LaunchPinPad(this);
                        break;
                    case "5": // new device: the PIN pad confirms the user's PIN, then registers the device
                        // These statics carry the login to PinService, which needs them after the
                        // PIN is confirmed.
                        PinService.new_device = true;
                        PinService.email = mail;
                        PinService.pwd = password.Text;
                        PinService.imei = imei;
                        editor.PutString("user_email", hasher.Encrypt(mail, BouncyCastleHashing.salt_and_pepper));
                        // The server's PIN is stored only as a PBKDF2 hash (1000 rounds, 128 bits)
                        // over the shared salt, so checking a typed PIN needs exactly these
                        // parameters.
                        editor.PutString("user_pin", hasher.CreatePasswordHash_Single((string)res["pin"], BouncyCastleHashing.salt_and_pepper, 1000, 128));
                        editor.Apply();
                        PinService.LaunchPinPad(this);
                        break;
                    default:
                        ToastMaker.Make("Wrong e-mail or password!").Show();
                        break;
                }
            };
        }
    }
}
