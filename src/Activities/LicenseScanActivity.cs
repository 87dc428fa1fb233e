/*
 * Starts the ZXing scanner and, once any code is read, marks the KYC photos as accepted on the
 * server with the decrypted token. Success closes the screen so the previous one shows again; a
 * failed save leaves the user here to scan once more.
 */
using System.Json;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Widget;
using RallaBex.Droid.Helpers;
using RallaBex.Helpers;
using ZXing.Mobile;

namespace RallaBex.Droid.Activities
{
    /// <summary>
    /// First step of identity validation: scans the code on the driving licence and marks the
    /// user's KYC photos as accepted. ValidationActivity reloads the state when it resumes.
    /// </summary>
    [Activity(Label = "Identity Validation", Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LicenseScanActivity : BaseActivity
    {
        protected override int LayoutResource => Resource.Layout.license_scan;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The scanner has to be given the application before any scan starts.
            MobileBarcodeScanner.Initialize(Application);

            FindViewById<Button>(Resource.Id.scan_license_btn).Click += async (sender, e) =>
            {
                var scanner = new MobileBarcodeScanner();
                scanner.UseCustomOverlay = false;
                scanner.TopText = "Hold the camera up to the code on the back of your licence";
                scanner.BottomText = "Wait for the scanner to automatically scan!";
                // Counted before Scan so BaseActivity.OnPause treats the scanner's own screen as
                // part of the session and OnResume does not ask for the PIN again.
                sessions_paused += 1;
                var result = await scanner.Scan();
                // A null result means the scan was cancelled; nothing is sent then.
                if (result == null)
                {
                    return;
                }

                ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
                BouncyCastleHashing bh = new BouncyCastleHashing();
                string tok = bh.Decrypt(prefs.GetString("user_token", ""), BouncyCastleHashing.salt_and_pepper);

                JsonValue res = await WebApi.SetKycPhotosOK(tok);
                // An empty response or any status but "0" keeps this screen open.
                if (res.Count > 0 && res["status"].ToString().Trim('"') == "0")
                {
                    ToastMaker.Make("Licence scanned! Your identity validation is in progress.").Show();
                    Finish();
                }
                else
                {
                    ToastMaker.Make("Your licence could not be saved! Please scan it again.").Show();
                }
            };
        }
    }
}
