/*
 * Wallet dashboard screen. On creation it decrypts the stored user token and asks the backend for
 * a KYC status, redirecting to validation unless the answer is "7". Otherwise it sizes the chart
 * and five buttons from the screen height, cleans up and re-saves the stored wallet address, and
 * wires each button to another activity or to QR scanning. Balances are loaded by
 * calculateAndDisplayBalance, which OnResume and chart taps both call; it fetches up to four
 * amounts in turn and draws them as a radar chart while toggling a progress bar. Shared state
 * lives in default shared preferences (user_token, wallet_address, needs_validation) and in the
 * application object's temporary amount and destination fields, which a QR scan fills before
 * triggering the transfer button.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Json;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using ZXing.Mobile;
using Nethereum.KeyStore.Crypto;
using Microcharts;
using Microcharts.Droid;
using SkiaSharp;
using System.Numerics;
using RallaBex.Helpers;
using RallaBex.Droid.Helpers;
using RallaBex.Droid.Activities;
using Plugin.CurrentActivity;
using Plugin.Clipboard;
using Microsoft.AppCenter.Crashes;
using static Android.Views.ViewGroup;
using static Android.Widget.LinearLayout;

namespace RallaBex.Droid
{
    /// <summary>
    /// Portrait is fixed, and because orientation and screen-size changes are declared as handled,
    /// Android does not recreate the activity for them. SingleInstance keeps this activity alone in
    /// its own task.
    /// </summary>
    [Activity(Label = "TALNETRA Dashboard", Icon = "@mipmap/icon", LaunchMode = Android.Content.PM.LaunchMode.SingleInstance, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, NoHistory = false)]
    public class WalletActivity : BaseActivity
    {
        protected override int LayoutResource => Resource.Layout.activity_main;

        /// <summary>
        /// Starts from the application context, so NewTask is required. Adding ClearTask empties
        /// the target task first, which drops this dashboard from the back stack. It is static so
        /// the click lambdas can call it without capturing the instance. The QR flow reaches it
        /// through the transfer button's click.
        /// </summary>
        private static void startTransferActivity()
        {
            Intent i = new Intent(Android.App.Application.Context, typeof(TransferActivity));
            i.AddFlags(ActivityFlags.NewTask);
            i.AddFlags(ActivityFlags.ClearTask);
            Android.App.Application.Context.StartActivity(i);
        }

        /// <summary>
        /// Same launch pattern as startTransferActivity, with the same NewTask and ClearTask
        /// effect, but it opens the claim request screen.
        /// </summary>
        private static void startClaimRequestActivity()
        {
            Intent i = new Intent(Android.App.Application.Context, typeof(ClaimRequestActivity));
            i.AddFlags(ActivityFlags.NewTask);
            i.AddFlags(ActivityFlags.ClearTask);
            Android.App.Application.Context.StartActivity(i);
        }

        /// <summary>
        /// Asks for the read-phone-state permission only where runtime permissions exist and the
        /// permission is not yet granted. The request itself waits until the user taps OK on an
        /// indefinite snackbar, and it uses request code 1.
        /// </summary>
        private void checkForPhoneStatePermission()
        {
            // The device is below API 23 (M). Runtime permissions do not exist there, so there is
            // nothing to ask.
            if (Android.OS.BuildVersionCodes.M > Android.OS.Build.VERSION.SdkInt)
            {
                return;
            }

            // Reflection lookup on the runtime type. If no public method of that name is found,
            // the check is skipped.
            if (GetType().GetMethod("CheckSelfPermission") == null)
            {
                return;
            }

            if (CheckSelfPermission(Android.Manifest.Permission.ReadPhoneState) != Android.Content.PM.Permission.Granted)
            {
                Snackbar
                    .Make(Window.PeekDecorView(), "We need phone permissions in order to read your device ID and ensure against duplicate accounts. In order to continue using the app, you will need to allow these permissions when the next modal dialog is displayed.",
                    Snackbar.LengthIndefinite)
                    .SetAction("OK", v => RequestPermissions(new string[] { Android.Manifest.Permission.ReadPhoneState }, 1))
                    .Show();
            }
        }

        /// <summary>
        /// Because this is async void, Android regards OnCreate as finished at the first await.
        /// OnResume can therefore run, and start a balance load, before the KYC answer arrives and
        /// before the views below are configured.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            ISharedPreferences mPrefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            ISharedPreferencesEditor mEditor = mPrefs.Edit();

            // A missing token yields the empty default, which is still passed through Decrypt with
            // the shared salt constant.
            string tok = mPrefs.GetString("user_token", "");
            BouncyCastleHashing hasher = new BouncyCastleHashing();
            tok = hasher.Decrypt(tok, BouncyCastleHashing.salt_and_pepper);

            // Any result other than the exact string "7", including null, takes the validation
            // branch.
            string needVal = await WebApi.TalnetraGetKYCStatus(tok);

            //If account is not yet validated, then force start Validation Activity
            //even though user said he finished it.
            if (needVal != "7")
            {
                // The flag is written before the redirect so later launches also see that
                // validation is pending.
                mEditor.PutString("needs_validation", "yes");
                mEditor.Apply();

                Intent i = new Intent(Android.App.Application.Context, typeof(ValidationActivity));
                // NewTask plus ClearTask wipes the task the validation screen starts in. Finish
                // and return also end this instance, so none of the dashboard setup below runs.
                i.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                i.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
                Android.App.Application.Context.StartActivity(i);

                Finish();
                return;
            }

            // The scanner must be initialized with the application before the quick-pay handler
            // calls Scan.
            MobileBarcodeScanner.Initialize(Application);

            checkForPhoneStatePermission();

            // Any exception during setup is reported to App Center Crashes and its message is
            // shown as a toast, leaving the screen partly configured.
            try
            {
                ProgressBar p = (ProgressBar)FindViewById(Resource.Id.progressBar);

                ChartView chartView = FindViewById<Microcharts.Droid.ChartView>(Resource.Id.chartView1);

                Button claim_btn = FindViewById<Button>(Resource.Id.claimButton);
                Button quickpay_btn = FindViewById<Button>(Resource.Id.quickpayButton);
                Button reqpay_btn = FindViewById<Button>(Resource.Id.reqpayButton);
                Button transfer_btn = FindViewById<Button>(Resource.Id.transferButton);
                Button transact_btn = FindViewById<Button>(Resource.Id.transactButton);

                EditText address = (EditText)FindViewById(Resource.Id.addressTextEdit);

                DisplayMetrics metrics = Resources.DisplayMetrics;
                

                //Height of device
                int measuredHeight = (metrics.HeightPixels - Toolbar.Height);

                // Text size is the usable height divided by 45, using integer division. Example:
                // 1920 px screen minus a 168 px toolbar gives 1752, and 1752 / 45 = 38 px.
                int textHeight = measuredHeight / 45;

                //Chart is easy - set to fixed value of 25%

                p.LayoutParameters.Height = (int)(measuredHeight * 0.25);
                // The chart gets the same height as the progress bar so the two can swap in the
                // same slot while balances load.
                chartView.LayoutParameters.Height = p.LayoutParameters.Height;

                // Converts 70 dp to pixels for the current density. For example, a density of 3.0
                // gives 210 px.
                float appBarHeight = TypedValue.ApplyDimension(ComplexUnitType.Dip, 70, metrics);

                System.Console.Out.WriteLine(appBarHeight.ToString() + "px for app bar");

                // Five buttons share 75% of the usable height, after two app-bar heights and 100
                // px are taken off. Example: 1752 × 0.75 = 1314; 1314 − 420 − 100 = 794; 794 / 5 =
                // 158 px after truncation.
                int buttonHeight = (int)(((measuredHeight * (0.75)) - (appBarHeight * 2) - 100) / 5);

                

                // Sizes are given in raw pixels so text scales with screen height rather than with
                // the user's font setting.
                address.SetTextSize(ComplexUnitType.Px, textHeight);
                claim_btn.SetTextSize(ComplexUnitType.Px, textHeight);

                // Copying the existing layout params keeps the width and weight, and only the
                // height and a 1 px top margin change. The same five steps repeat for each button:
                // padding 2 and a 5 px upward shift.
                LinearLayout.LayoutParams laybtn = new LinearLayout.LayoutParams(claim_btn.LayoutParameters);
                laybtn.Height = buttonHeight;
                laybtn.SetMargins(0, 1, 0, 0);
                claim_btn.LayoutParameters = laybtn;
                claim_btn.SetPadding(2, 2, 2, 2);
                claim_btn.SetY(claim_btn.GetY() - 5.0f);

                quickpay_btn.SetTextSize(ComplexUnitType.Px, textHeight);
                laybtn = new LinearLayout.LayoutParams(quickpay_btn.LayoutParameters);
                laybtn.Height = buttonHeight;
                laybtn.SetMargins(0, 1, 0, 0);
                quickpay_btn.LayoutParameters = laybtn;
                quickpay_btn.SetPadding(2, 2, 2, 2);
                quickpay_btn.SetY(quickpay_btn.GetY() - 5.0f);

                reqpay_btn.SetTextSize(ComplexUnitType.Px, textHeight);
                laybtn = new LinearLayout.LayoutParams(reqpay_btn.LayoutParameters);
                laybtn.Height = buttonHeight;
                laybtn.SetMargins(0, 1, 0, 0);
                reqpay_btn.LayoutParameters = laybtn;
                reqpay_btn.SetPadding(2, 2, 2, 2);
                reqpay_btn.SetY(reqpay_btn.GetY() - 5.0f);

                transfer_btn.SetTextSize(ComplexUnitType.Px, textHeight);
                laybtn = new LinearLayout.LayoutParams(transfer_btn.LayoutParameters);
                laybtn.Height = buttonHeight;
                laybtn.SetMargins(0, 1, 0, 0);
                transfer_btn.LayoutParameters = laybtn;
                transfer_btn.SetPadding(2, 2, 2, 2);
                transfer_btn.SetY(transfer_btn.GetY() - 5.0f);

                transact_btn.SetTextSize(ComplexUnitType.Px, textHeight);
                laybtn = new LinearLayout.LayoutParams(transact_btn.LayoutParameters);
                laybtn.Height = buttonHeight;
                laybtn.SetMargins(0, 1, 0, 0);
                transact_btn.LayoutParameters = laybtn;
                transact_btn.SetPadding(2, 2, 2, 2);
                transact_btn.SetY(transact_btn.GetY() - 5.0f);


                

                CultureInfo us_culture = CultureInfo.CreateSpecificCulture("en-US");

                // Hides the up arrow and disables the home button on the action bar.
                SupportActionBar.SetDisplayHomeAsUpEnabled(false);
                SupportActionBar.SetHomeButtonEnabled(false);

               

               

                string imei = mPrefs.GetString("base_imei", "");

                string base_imei = mPrefs.GetString("base_imei", imei);
                
                string addr = mPrefs.GetString("wallet_address", "");


                // The stored strings "false" and "0x" are treated as no address, and the stored
                // value is cleared.
                if (addr == "false" || addr == "0x") {
                    addr = "";
                    var prefEditor = mPrefs.Edit();
                    prefEditor.PutString("wallet_address", "");
                    prefEditor.Apply();
                }
                // Strips surrounding double quotes, so a stored value of "\"ab12\"" becomes ab12.
                addr = addr.Trim('"');

                //Re-save it just in case preferences decide to delete for some reason
                var prefEdit1 = mPrefs.Edit();
                // Writes the trimmed value back so preferences hold the cleaned form.
                prefEdit1.PutString("wallet_address", addr);
                prefEdit1.Apply();

                // Only strings longer than 30 characters with no "0x" anywhere get the prefix. For
                // example, a bare 40-character hex string becomes 42 characters; a 20-character
                // string is left as is.
                if (!addr.Contains("0x") && addr.Length > 30)
                {
                    addr = "0x" + addr;
                    var prefEdit2 = mPrefs.Edit();
                    prefEdit2.PutString("wallet_address", addr);
                    prefEdit2.Apply();
                }

                // With fin set to true, tapping OK on the overlay finishes the activity. The
                // return skips all button wiring.
                if (addr == "") {
                    ShowOverlay("FATAL: No wallet address.", true);
                    return;
                }

                // The displayed text adds "0x" only if it is still missing. The clipboard copy
                // below uses addr exactly as stored, without that display-only prefix.
                address.Text = "Wallet address (tap to copy):\n" +
                    (addr.Contains("0x") ? "" : "0x") + addr;
                address.Click += delegate (object a, EventArgs b)
                {

                    CrossClipboard.Current.SetText(addr);

                    ToastMaker.Make("Copied to clipboard!").Show();
                };

                

                // Uses NewTask without ClearTask, so the dashboard stays in the back stack under
                // the transactions screen.
                transact_btn.Click += (a, b) =>
                {
                    Intent i = new Intent(Android.App.Application.Context, typeof(TransactionsActivity));
                    i.AddFlags(ActivityFlags.NewTask);
                    Android.App.Application.Context.StartActivity(i);
                };

                //Start Request Payments Activity

                reqpay_btn.Click += delegate (object a, EventArgs b)
                {

                    // Launched from this activity's context, so no task flags are needed, and it
                    // is posted to the UI thread of whichever activity is current.
                    CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                    {
                        Intent i = new Intent(Android.App.Application.Context, typeof(RequestPaymentActivity));
                        this.StartActivity(i);
                    });
                };

                //Start Claim Request Activity

                claim_btn.Click += (a, b) =>
                {
                    startClaimRequestActivity();
                };



                //Start Transfer Activity

                transfer_btn.Click += (a, b) =>
                {


                    startTransferActivity();
                };

                // Checks camera permission, scans a QR code, and expects the text to be
                // "amount;wallet". Example: "\"12.5\";\"0xab\"" splits into amount 12.5 and wallet
                // 0xab, which are placed on MainApplication before the transfer button is clicked.
                quickpay_btn.Click += async delegate (object a, EventArgs b)
                {
                    try
                    {
                        // If the permission check itself throws, the empty catch swallows the
                        // exception and scanning goes ahead.
                        if (GetType().GetMethod("CheckSelfPermission") != null)
                        {
                            if (CheckSelfPermission(Android.Manifest.Permission.Camera) != Android.Content.PM.Permission.Granted)
                            {
                                ToastMaker.Make("Camera permission needed! Please check settings for TALNETRA Wallet App and allow Camera permissions.").Show();
                                return;
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }

                    var scanner = new MobileBarcodeScanner();
                    scanner.UseCustomOverlay = false;
                    scanner.TopText = "Hold the camera up to the QR code\nAbout 6 inches away";
                    scanner.BottomText = "Wait for the QR scanner to automatically scan!";
                    sessions_paused += 1;
                    var result = await scanner.Scan();
                    // A null result leaves the amount and destination fields unchanged and opens
                    // nothing.
                    if (result != null)
                    {
                        string[] results = result.Text.Split(';');
                        
                        // Zero semicolons, or more than one, yields a field count other than two
                        // and is rejected.
                        if (results.Length != 2)
                        {
                            ToastMaker.Make("Invalid QRCode!").Show();
                        }
                        else
                        {
                            string amount = results[0].Trim('\"');
                            string to_wallet = results[1].Trim('\"');

                            ((MainApplication)this.Application).temp_amount = amount;
                            ((MainApplication)this.Application).temp_to_wallet = to_wallet;

                            // Runs the transfer button's handler directly, which goes through
                            // startTransferActivity and clears this task.
                            transfer_btn.CallOnClick();
                        }
                    }
                };

                // Tapping the chart reloads every balance and redraws it.
                chartView.Click += (a, b) =>
                {

                    calculateAndDisplayBalance();
                };
            }

            catch (Exception z)
            {
                Crashes.TrackError(z);
                ToastMaker.Make(z.Message).Show();
            }
            
        }

        /// <summary>
        /// These hold the most recently drawn chart and its entries. Each balance load replaces
        /// both.
        /// </summary>
        private Microcharts.RadarChart chart;
        private IEnumerable<Microcharts.Entry> entries;

        /// <summary>
        /// Loads the backend unclaimed and transactable balances, then the claimed token and ether
        /// balances for the address, and draws them. A null or empty backend response returns early
        /// with the progress bar hidden and the chart view showing, drawing no new chart.
        /// </summary>
        private async void calculateAndDisplayBalance()
        {
            ProgressBar p = (ProgressBar)FindViewById(Resource.Id.progressBar);

            ISharedPreferences mPrefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            string tok = mPrefs.GetString("user_token", "");
            BouncyCastleHashing hasher = new BouncyCastleHashing();
            tok = hasher.Decrypt(tok, BouncyCastleHashing.salt_and_pepper);

            string addr = mPrefs.GetString("wallet_address", "");

            // Unlike OnCreate, this adds the prefix to any non-empty address that lacks it, with
            // no length check, and does not save the result.
            if (addr != "" && !addr.StartsWith("0x"))
            {
                addr = "0x" + addr;
            }

            CultureInfo us_culture = CultureInfo.CreateSpecificCulture("en-US");

            ChartView chartView = FindViewById<Microcharts.Droid.ChartView>(Resource.Id.chartView1);

            // Hides the chart and shows the spinner while requests are in flight.
            RunOnUiThread(() =>
            {
                chartView.Visibility = ViewStates.Invisible;
                p.Visibility = ViewStates.Visible;
            });

            JsonValue val = await WebApi.GetBalanceBO(tok);

            float uncl_text = 0;
            float cl_text = 0;
            float tran_text = 0;
            float eth_text = 0;


            if (val != null && val.Count > 0)
            {
                // Status "0" parses "current" with en-US rules, so "." is the decimal separator.
                // The JSON string's quotes are trimmed first, so "\"12.5\"" becomes 12.5. Statuses
                // "3" and "2" only show a toast, and any other status leaves the amount at 0 and
                // still continues.
                switch (((val["status"].ToString()).Trim('\"')))
                {
                    case "0":

                        RunOnUiThread(() =>
                        {
                            p.Visibility = ViewStates.Invisible;
                        });


                        double ucl = double.Parse((val["current"].ToString()).Trim('\"'), us_culture);
                        uncl_text = (float)ucl;
                        break;
                    case "3":


                        ToastMaker.Make("Wrong token!").Show();
                        break;
                    case "2":

                        ToastMaker.Make("Invalid token!").Show();
                        break;

                }

            }


            else
            {

                RunOnUiThread(() =>
                {
                    p.Visibility = ViewStates.Invisible;
                    chartView.Visibility = ViewStates.Visible;
                });

                return;
            }

            JsonValue val1 = await WebApi.GetTransactableBalanceBO(tok);

            if (val1 != null && val1.Count > 0)
            {
                // Same status handling as the unclaimed balance, filling the transactable amount
                // instead.
                switch (((val1["status"].ToString()).Trim('\"')))
                {
                    case "0":

                        RunOnUiThread(() =>
                        {
                            p.Visibility = ViewStates.Invisible;
                        });


                        double tra = double.Parse((val1["current"].ToString()).Trim('\"'), us_culture);
                        tran_text = (float)tra;
                        break;
                    case "3":


                        ToastMaker.Make("Wrong token!").Show();
                        break;
                    case "2":

                        ToastMaker.Make("Invalid token!").Show();
                        break;

                }

            }


            else
            {

                RunOnUiThread(() =>
                {
                    p.Visibility = ViewStates.Invisible;
                    chartView.Visibility = ViewStates.Visible;
                });

                return;
            }

            // With no address, the claimed and ether amounts stay 0, and the chart is drawn from
            // the backend amounts alone.
            if (addr != "")
            {
                string total_claimed = "0";

                // Any failure here is swallowed, and total_claimed stays "0".
                try
                {
                    total_claimed = await WebApi.TalnetraGetBalance(addr);
                }
                catch (Exception)
                {
                    RunOnUiThread(() =>
                    {
                    });
                }

                cl_text = (float)double.Parse(total_claimed, us_culture);

                string total_eth = "0";

                // A failure here shows the error text and returns before drawing, so the
                // visibility set at the start (spinner shown, chart hidden) stays as it is.
                try
                {
                    total_eth = await WebApi.ChainGetBalance(addr);
                }
                catch (Exception ex)
                {
                    ToastMaker.Make(ex.Message).Show();
                    return;
                }

                eth_text = (float)double.Parse(total_eth, us_culture);
            }

            // Four entries in a fixed order: Ether, Unclaimed, Transactable, Claimed. The ether
            // label uses a custom format with 339 optional decimals, so small values print in
            // plain decimals rather than exponent form; for example, 0.00001 prints as "0.00001".
            entries = new[]
            {
                new Entry(eth_text)
                {
                    Label = "Ether",
                    ValueLabel = eth_text.ToString("0." + new string('#', 339)) + " ETH",
                    Color = SKColor.Parse("#FF0041B5"),
                     TextColor = SKColor.Parse("#000000")

                },
                new Entry(uncl_text)
                {
                    Label = "Unclaimed",
                    ValueLabel = uncl_text.ToString() + " xKN",
                    Color = SKColor.Parse("#FF82B541"),
                     TextColor = SKColor.Parse("#000000")
                },
                 new Entry(tran_text)
                {
                    Label = "Transactable",
                    ValueLabel = tran_text.ToString() + " xKN",
                    Color = SKColor.Parse("#bb2061d5"),
                     TextColor = SKColor.Parse("#000000")
                },
                new Entry(cl_text)
                {
                    Label = "Claimed",
                    ValueLabel = cl_text.ToString() + " xKN",
                    Color = SKColor.Parse("#ff427501"),
                     TextColor = SKColor.Parse("#000000")
                },
                };

            DisplayMetrics metrics = Resources.DisplayMetrics;

            //Height of device
            int measuredHeight = (metrics.HeightPixels - Toolbar.Height);

            int textHeight = measuredHeight / 45;

            chart = new RadarChart
            {
                Entries = entries
            };

            chart.LabelTextSize = textHeight;
            // The radar scale runs from 0 to unclaimed plus claimed. For example, 40 unclaimed and
            // 60 claimed give a maximum of 100. Ether and transactable values are not part of this
            // sum.
            chart.MaxValue = uncl_text + cl_text;
            chart.MinValue = 0;


            // Hands the chart to the view, swaps the spinner for the chart, then awaits the
            // notification count. Any count other than "0" turns the transactions button red and
            // appends the number in brackets, for example "(3)". A count of "0" sets only the text
            // and leaves the color as it was.
            RunOnUiThread(async () => {
                chartView.Chart = chart;

                p.Visibility = ViewStates.Invisible;
                chartView.Visibility = ViewStates.Visible;

                string count = await WebApi.TalnetraGetNotificationCount(tok);

                Button b = FindViewById<Button>(Resource.Id.transactButton);


                string suffix = "Events & Notifications";

                if (count != "0")
                {
                    b.SetTextColor(Android.Graphics.Color.Red);
                    suffix += " ("+count+")";
                }

                b.Text = suffix;
            });
        }



        public override void OnBackPressed()
        {
            
                base.OnBackPressed();
            
            
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Runs a full balance load each time the activity comes to the foreground, including the
        /// first time after OnCreate.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            calculateAndDisplayBalance();
        }

        /// <summary>
        /// Hides the five action buttons behind a one-button overlay. When OK is tapped, the
        /// buttons are shown again, and then the activity finishes if fin is true; otherwise only
        /// the overlay closes.
        /// </summary>
        private void ShowOverlay(string txt, bool fin = false)
        {
            var overlay = RallaBex.Droid.Helpers.OverlayMaker.Make(ApplicationContext);

            Button claim_btn = FindViewById<Button>(Resource.Id.claimButton);
            Button quickpay_btn = FindViewById<Button>(Resource.Id.quickpayButton);
            Button reqpay_btn = FindViewById<Button>(Resource.Id.reqpayButton);
            Button transfer_btn = FindViewById<Button>(Resource.Id.transferButton);
            Button transact_btn = FindViewById<Button>(Resource.Id.transactButton);

            claim_btn.Visibility = ViewStates.Invisible;
            quickpay_btn.Visibility = ViewStates.Invisible;
            reqpay_btn.Visibility = ViewStates.Invisible;
            transfer_btn.Visibility = ViewStates.Invisible;
            transact_btn.Visibility = ViewStates.Invisible;

            // The second title is empty, and that button is hidden below, so OK is the only
            // choice.
            RallaBex.Droid.Helpers.OverlayMaker.SetButtonTitles(overlay, "OK", "");
            RallaBex.Droid.Helpers.OverlayMaker.SetText(overlay, txt);
            RallaBex.Droid.Helpers.OverlayMaker.AddHandler(overlay, (a, b) => {
                claim_btn.Visibility = ViewStates.Visible;
                quickpay_btn.Visibility = ViewStates.Visible;
                reqpay_btn.Visibility = ViewStates.Visible;
                transfer_btn.Visibility = ViewStates.Visible;
                transact_btn.Visibility = ViewStates.Visible;
                if (fin) {
                    Finish();
                } else {
                    RallaBex.Droid.Helpers.OverlayMaker.CloseOverlay(overlay);
                }
            }, 1);
            RallaBex.Droid.Helpers.OverlayMaker.HideSecondButton(overlay);

            // The overlay appears only after its text, handler and buttons are set.
            RallaBex.Droid.Helpers.OverlayMaker.PullUp(overlay);
        }
    }
}
