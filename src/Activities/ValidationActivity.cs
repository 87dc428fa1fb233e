/*
 * Drives a portrait dashboard that shows an identity-check status and a wallet balance, and
 * unlocks the next steps based on them. OnCreate sizes the spinner, chart and three buttons from
 * the screen height, normalises the stored wallet address and wires the click handlers. OnResume
 * and taps on the chart then call calculateAndDisplayBalance, which decrypts the stored token,
 * fetches the status and balances through WebApi and redraws a radar chart. The kyc_stat field is
 * the state they share: the refresh writes it, and the identity button's handler reads it to
 * choose where to go. ShowOverlay hides the two step buttons behind a message and can end the
 * activity when dismissed.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using RallaBex.Droid.Helpers;
using Microcharts;
using SkiaSharp;
using System;
using Android.Widget;
using Android.Util;
using System.Globalization;
using RallaBex.Helpers;
using System.Collections.Generic;
using Android.Views;
using System.Timers;
using System.Json;
using System.Linq;
using System.Reflection;
using Microcharts.Droid;
using Android.Support.Design.Widget;
using Android;
using Android.Graphics;
using Microsoft.AppCenter.Crashes;
using Plugin.Clipboard;
using RallaBex.Droid.Activities;

namespace RallaBex.Droid.Activities
{
    /// <summary>
    /// ConfigurationChanges names keyboard and orientation changes, so Android passes those to the
    /// running activity instead of recreating it; the screen is also locked to portrait.
    /// </summary>
    [Activity(Label = "TALNETRA Dashboard",
        ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation,
        NoHistory = false, ScreenOrientation = ScreenOrientation.Portrait, Icon = "@mipmap/icon")]
    public class ValidationActivity : BaseActivity
    {
        /// <summary>
        /// Supplies the layout resource to the base class; every FindViewById in this class expects
        /// ids from activity_validation.
        /// </summary>
        protected override int LayoutResource
        {
            get
            {
                return Resource.Layout.activity_validation;
            }
        }

        /// <summary>
        /// Rebuilt on every refresh in calculateAndDisplayBalance and then handed to the chart
        /// view.
        /// </summary>
        RadarChart chart;
        /// <summary>
        /// The two chart points from the last refresh, unclaimed tokens first and Ether second.
        /// </summary>
        IEnumerable<Entry> entries;
        public System.Timers.Timer timer;

        /// <summary>
        /// Identity-check status string from the last refresh. It is null until the first
        /// TalnetraGetKYCStatus call completes, and in that case the identity button's handler
        /// falls through to the license scan.
        /// </summary>
        string kyc_stat;

        /// <summary>
        /// On API 23 and later, if ReadPhoneState is not granted yet, shows an indefinite snackbar
        /// whose OK action requests it with request code 1. Older versions skip this because
        /// permissions are granted at install there.
        /// </summary>
        void checkForPhoneStatePermission()
        {
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M && this.GetType().GetMethod("CheckSelfPermission") != null)
            { //api23+

                if (CheckSelfPermission(Manifest.Permission.ReadPhoneState) != Permission.Granted)
                {
                    Snackbar.Make(this.Window.PeekDecorView(), "We need phone permissions in order to read your device ID and ensure against duplicate accounts. In order to continue using the app, you will need to allow these permissions when the next modal dialog is displayed.", Snackbar.LengthIndefinite)
                    .SetAction("OK", v => RequestPermissions(new[] { Manifest.Permission.ReadPhoneState }, 1)).Show();
                }
            }
        }

        /// <summary>
        /// Refreshes status, balances and chart. It is async void, so OnResume and the chart tap do
        /// not wait for it. The order is status first, then the back-office balance (a missing
        /// response ends here), then the chain balance when an address exists, then the chart and
        /// notification count.
        /// </summary>
        async void calculateAndDisplayBalance()
        {
            ((MainApplication)this.Application).cur_validate_act = this;

            var aml_btn = FindViewById<Button>(Resource.Id.aml_btn);
            var step2_btn = FindViewById<Button>(Resource.Id.step2_btn);
                        
            var p = (ProgressBar)FindViewById(Resource.Id.loading);

            var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            // The token is stored encrypted, and Decrypt with BouncyCastleHashing.salt_and_pepper
            // recovers the value that WebApi calls take.
            var tok = prefs.GetString("user_token", "");
            RallaBex.Helpers.BouncyCastleHashing crypt = new RallaBex.Helpers.BouncyCastleHashing();
            tok = crypt.Decrypt(tok, RallaBex.Helpers.BouncyCastleHashing.salt_and_pepper);

            // Any non-empty address without a leading 0x gets one, so ChainGetBalance receives the
            // prefixed form. An empty address skips the chain lookup further down.
            var addr = prefs.GetString("wallet_address", "");
            if (addr != "" && !addr.StartsWith("0x"))
                addr = "0x" + addr;

            // Amounts are parsed with en-US rules, so a dot is the decimal separator whatever the
            // device locale.
            CultureInfo us_culture = CultureInfo.CreateSpecificCulture("en-US");

            ChartView chartView = FindViewById<ChartView>(Resource.Id.chartView);
            // Hides the chart and shows the spinner while the requests run.
            RunOnUiThread(() => {
                chartView.Visibility = ViewStates.Invisible;
                p.Visibility = ViewStates.Visible;
            });

            // Kept in the field so the identity button handler can branch on it later, and reused
            // below once the Ether balance is known.
            kyc_stat = await WebApi.TalnetraGetKYCStatus(tok);

            // Status 7 marks identity as passed and enables the second step. Statuses 5, 1 and 9
            // keep the identity button tappable as in progress. Status 4 and any other non-empty
            // value except 0 disable both buttons as failed. For 0 or an empty string, the buttons
            // keep whatever state they already had.
            if (kyc_stat == "7")
            {
                aml_btn.Text = "✔ Passed Identity Validation";
                aml_btn.SetTextColor(Android.Graphics.Color.DarkGreen);
                aml_btn.Enabled = false;
                step2_btn.Enabled = true;
            }
            else if ((kyc_stat == "5") ||
                      (kyc_stat == "1") ||
                      (kyc_stat == "9"))
            {
                aml_btn.Text = "- Identity Validation In Progress";
                aml_btn.SetTextColor(Android.Graphics.Color.DarkGreen);
                aml_btn.Enabled = true;
                step2_btn.Enabled = false;
            }
            else if (kyc_stat == "4")
            {
                aml_btn.Text = "× Failed Photo Verification";
                aml_btn.SetTextColor(Android.Graphics.Color.DarkRed);
                aml_btn.Enabled = false;
                step2_btn.Enabled = false;
            }
            else if (kyc_stat != "0" && kyc_stat != "")
            {
                aml_btn.Text = "× Failed Identity Validation";
                aml_btn.SetTextColor(Android.Graphics.Color.DarkRed);
                aml_btn.Enabled = false;
                step2_btn.Enabled = false;
            }

            var results = await WebApi.GetBalanceBO(tok);
            float uncl_text = 0;
            float cl_text = 0;
            float eth_text = 0;
            // A null or empty response shows the existing chart view again and returns, so no
            // chain lookup or redraw happens.
            if ((results != null) && (results.Count > 0))
            {
                string retres = results["status"].ToString().Trim('"');
                if (retres != null)
                {
                    switch (retres)
                    {
                        // Status 0 carries the unclaimed balance in the current field; for example
                        // "12.5" becomes 12.5f and hides the spinner.
                        case "0":
                            RunOnUiThread(() => {
                                p.Visibility = ViewStates.Invisible;
                            });
                            double s = double.Parse(results["current"].ToString().Trim('"'), us_culture);
                            uncl_text = (float)s;
                            break;
                        // Statuses 3 and 2 only show a toast, and any other status does nothing.
                        // In these cases the unclaimed value stays 0, and the chart is still drawn
                        // with it.
                        case "3":
                            try
                            {
                                ToastMaker.Make("Wrong token!").Show();
                            }
                            catch (Exception ee) { };
                            break;
                        case "2":
                            try
                            {
                                ToastMaker.Make("Invalid token!").Show();
                            }
                            catch (Exception ee) { };
                            break;
                    }
                }
            }
            else
            {
                RunOnUiThread(() => {
                    p.Visibility = ViewStates.Invisible;
                    chartView.Visibility = ViewStates.Visible;
                });
                return;
            }

            // The chain balance is looked up only when an address is stored.
            if (addr != "")
            {
                string total_eth = "0";
                try
                {
                    total_eth = await WebApi.ChainGetBalance(addr);
                }
                catch (Exception ee)
                {
                    // When the lookup throws, its message is shown as a toast and the method
                    // returns before the chart is drawn.
                    try { ToastMaker.Make(ee.Message).Show(); return; } catch (Exception lee) { };
                }

                // The chain balance string is parsed in en-US form; for example "0.05" gives
                // 0.05f.
                eth_text = (float)(double.Parse(total_eth, us_culture));

                // A positive Ether balance marks the second step as done. If identity has also
                // passed (status 7), the needs_validation flag is removed and WalletActivity
                // starts in a fresh task, replacing this screen. Otherwise the identity button is
                // relabelled from kyc_stat using the same mapping as above.
                if (eth_text > 0)
                {
                    RunOnUiThread(() => {
                        step2_btn.Text = "✔ Sent ETH to Wallet";
                        step2_btn.SetTextColor(Android.Graphics.Color.DarkGreen);
                        step2_btn.Enabled = false;

                        if (kyc_stat == "7")
                        {
                            var editor = prefs.Edit();
                            editor.Remove("needs_validation");
                            editor.Apply();

                            Context cont = Android.App.Application.Context;
                            var intent = new Intent(cont, typeof(WalletActivity));
                            // ClearTask together with NewTask empties the back stack, so pressing
                            // back in the wallet does not return here.
                            intent.AddFlags(ActivityFlags.ClearTop);
                            intent.AddFlags(ActivityFlags.SingleTop);
                            intent.AddFlags(ActivityFlags.NewTask);
                            intent.AddFlags(ActivityFlags.ClearTask);
                            cont.StartActivity(intent);
                            Finish();
                        }
                        else if ((kyc_stat == "5") ||
                                (kyc_stat == "1") ||
                                (kyc_stat == "9"))
                        {
                            aml_btn.Text = "- Identity Validation In Progress";
                            aml_btn.SetTextColor(Android.Graphics.Color.DarkGreen);
                            aml_btn.Enabled = true;
                        }
                        else if (kyc_stat == "4")
                        {
                            aml_btn.Text = "× Failed Photo Verification";
                            aml_btn.SetTextColor(Android.Graphics.Color.DarkRed);
                            aml_btn.Enabled = false;
                        }
                        else if (kyc_stat != "0" && kyc_stat != "")
                        {
                            aml_btn.Text = "× Failed Identity Validation";
                            aml_btn.SetTextColor(Android.Graphics.Color.DarkRed);
                            aml_btn.Enabled = false;
                        }
                    });
                }
            }

            // Unclaimed tokens are drawn in green and Ether in blue. The Ether label uses a custom
            // format with up to 339 optional decimals, so a tiny balance prints in fixed-point
            // rather than exponent form, with no trailing zeros.
            entries = new[]
            {
                new Entry(uncl_text)
                {
                    Label = "Unclaimed",
                    ValueLabel = uncl_text + " xKN",
                    Color = SKColor.Parse("#ff82b541"),
                    TextColor = SKColor.Parse("#000000")
                },
                new Entry(eth_text)
                {
                    Label = "Ether",
                    ValueLabel = eth_text.ToString("0." + new String('#', 339)) + " ETH",
                    Color = SKColor.Parse("#0055ff"),
                    TextColor = SKColor.Parse("#000000")
                },
            };

            // Label text is one forty-fifth of the screen height below the toolbar; for example
            // 1920 px minus a 120 px toolbar gives 1800 / 45 = 40 px.
            var displayMetrics = Resources.DisplayMetrics;
            var height = displayMetrics.HeightPixels - Toolbar.Height;
            int height_px = height / 45;

            chart = new RadarChart() { Entries = entries };
            chart.LabelTextSize = height_px;
            // The radar's scale runs from 0 to the unclaimed amount, and the Ether point is
            // plotted against that same maximum.
            chart.MaxValue = uncl_text + cl_text;
            chart.MinValue = 0;
            // Shows the new chart, then fetches the notification count. A count other than "0",
            // such as "3", turns the events button red and makes it read "Events & Notifications
            // (3)".
            RunOnUiThread(async () => {
                chartView.Chart = chart;
                p.Visibility = ViewStates.Invisible;
                chartView.Visibility = ViewStates.Visible;

                string noti_man = await WebApi.TalnetraGetNotificationCount(tok);
                var events_btn = FindViewById<Button>(Resource.Id.events_btn);
                string btn_txt = "Events & Notifications";
                if (noti_man != "0")
                {
                    events_btn.SetTextColor(Color.Red);
                    btn_txt = btn_txt + " (" + noti_man + ")";
                }
                events_btn.Text = btn_txt;
            });
        }

        /// <summary>
        /// Layout sizing, address handling and handler wiring all sit in one try. Any exception is
        /// reported through App Center Crashes and shown as a toast instead of ending the app. The
        /// data refresh itself happens in OnResume, which follows creation.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The phone-state permission prompt is queued before any layout work.
            checkForPhoneStatePermission();

            try
            {
                var p = (ProgressBar)FindViewById(Resource.Id.loading);

                var chartView = FindViewById<ChartView>(Resource.Id.chartView);

                var events_btn = FindViewById<Button>(Resource.Id.events_btn);
                var aml_btn = FindViewById<Button>(Resource.Id.aml_btn);
                var step2_btn = FindViewById<Button>(Resource.Id.step2_btn);

                var addr_address_fbox = (EditText)FindViewById(Resource.Id.addr_address);
                var addr_address_label_fbox = (TextView)FindViewById(Resource.Id.addr_address_label);

                // Sizes come from the screen height minus the toolbar; for example 1800 px gives
                // 40 px text and a 450 px spinner and chart, a quarter of the height each.
                var displayMetrics = Resources.DisplayMetrics;
                var height = displayMetrics.HeightPixels - Toolbar.Height;
                int height_px = height / 45;

                p.LayoutParameters.Height = (int)(height * 0.25);
                chartView.LayoutParameters.Height = p.LayoutParameters.Height;

                Console.Out.WriteLine(TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, 70, displayMetrics).ToString() + "px for app bar");
                // Five button slots share what is left: three quarters of the height, minus two 70
                // dp bars, minus 100 px. At 1800 px and density 2.625, 70 dp is 183.75 px, so
                // (1350 - 367.5 - 100) / 5 = 176.5, truncated to 176.
                int btn_height = (int)((height * 0.75 - TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, 70, displayMetrics) * 2.0 - 100) / 5.0);

                addr_address_fbox.SetTextSize(ComplexUnitType.Px, height_px);

                var btnLayoutParams = new Android.Widget.LinearLayout.LayoutParams(events_btn.LayoutParameters);
                btnLayoutParams.Height = btn_height;
                btnLayoutParams.SetMargins(0, 1, 0, 0);

                events_btn.SetTextSize(ComplexUnitType.Px, height_px);
                // Each button gets its own copy of layout params with the computed height and a 1
                // px top margin, plus 2 px padding.
                btnLayoutParams = new Android.Widget.LinearLayout.LayoutParams(events_btn.LayoutParameters);
                btnLayoutParams.Height = btn_height;
                btnLayoutParams.SetMargins(0, 1, 0, 0);
                events_btn.LayoutParameters = btnLayoutParams;
                events_btn.SetPadding(2, 2, 2, 2);
                events_btn.SetY(events_btn.GetY() - 5);

                aml_btn.SetTextSize(ComplexUnitType.Px, height_px);
                btnLayoutParams = new Android.Widget.LinearLayout.LayoutParams(aml_btn.LayoutParameters);
                btnLayoutParams.Height = btn_height;
                btnLayoutParams.SetMargins(0, 1, 0, 0);
                aml_btn.LayoutParameters = btnLayoutParams;
                aml_btn.SetPadding(2, 2, 2, 2);
                // Buttons are placed by Y translation: the identity button 15 px below the address
                // label, and the step button 15 px below the identity button. Each position uses
                // the other view's position and height at the moment of the call.
                aml_btn.SetY(addr_address_label_fbox.GetY() + addr_address_label_fbox.Height +
                            15);

                step2_btn.SetTextSize(ComplexUnitType.Px, height_px);
                btnLayoutParams = new Android.Widget.LinearLayout.LayoutParams(step2_btn.LayoutParameters);
                btnLayoutParams.Height = btn_height;
                btnLayoutParams.SetMargins(0, 1, 0, 0);
                step2_btn.LayoutParameters = btnLayoutParams;
                step2_btn.SetPadding(2, 2, 2, 2);
                step2_btn.SetY(aml_btn.GetY() + aml_btn.Height +
                            15);

                CultureInfo us_culture = CultureInfo.CreateSpecificCulture("en-US");

                // No up or home button is shown, so the toolbar offers no way back from this
                // screen.
                SupportActionBar.SetDisplayHomeAsUpEnabled(false);
                SupportActionBar.SetHomeButtonEnabled(false);

                var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
                var editor = prefs.Edit();
                var tok = prefs.GetString("user_token", "");
                RallaBex.Helpers.BouncyCastleHashing crypt = new RallaBex.Helpers.BouncyCastleHashing();
                tok = crypt.Decrypt(tok, RallaBex.Helpers.BouncyCastleHashing.salt_and_pepper);
                var imei_old = prefs.GetString("base_imei", "");

                var imei = prefs.GetString("base_imei", imei_old);
                var addr = prefs.GetString("wallet_address", "");

                // A stored "false" or a bare "0x" counts as no address. Quotes are trimmed, and an
                // address longer than 30 characters without 0x gets the prefix; for example a
                // 40-character hex string becomes 42 characters starting with 0x.
                if (addr == "false" || addr == "0x")
                {
                    addr = "";
                    editor.PutString("wallet_address", "");
                }
                addr = addr.Trim('"');
                editor.PutString("wallet_address", addr);
                if (!addr.Contains("0x") && addr.Length > 30)
                {
                    addr = "0x" + addr;
                    editor.PutString("wallet_address", addr);
                }

                editor.Apply();
                editor.Commit();
                // Without an address, an overlay finishes the activity on OK, and none of the
                // click handlers below are attached.
                if (addr == "")
                {
                    ShowOverlay("FATAL: No wallet address.", true);
                    return;
                }

                // The label adds 0x only when the address still lacks it, which covers short
                // values that the rule above left unprefixed.
                addr_address_fbox.Text = "Wallet address (tap to copy):\n" + (addr.Contains("0x") ? "" : "0x") + addr;

                // Tapping the address copies the normalised value to the clipboard.
                addr_address_fbox.Click += (object sa, EventArgs eZ) => {
                    CrossClipboard.Current.SetText(addr);
                    ToastMaker.Make("Copied to clipboard!").Show();
                };

                // NewTask is required because the intent is started from the application context
                // rather than from this activity.
                events_btn.Click += (object sa, EventArgs eZ) => {
                    Context context = Android.App.Application.Context;
                    var intent = new Android.Content.Intent(context, typeof(TransactionsActivity));
                    intent.AddFlags(ActivityFlags.NewTask);
                    Android.App.Application.Context.StartActivity(intent);
                };

                // Statuses 5, 7 and 9 open the identity flow through WebApi.OpenKYC with the
                // token. Any other value, including null before the first refresh completes,
                // launches LicenseScanActivity.
                aml_btn.Click += (object sa, EventArgs eZ) => {
                    if (kyc_stat == "5")
                    {
                        WebApi.OpenKYC(tok);
                    }
                    else if (kyc_stat == "7" || kyc_stat == "9")
                    {
                        WebApi.OpenKYC(tok);
                    }
                    else
                    {
                        Context context = Android.App.Application.Context;
                        var intent = new Intent(context, typeof(LicenseScanActivity));
                        intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.BroughtToFront);
                        Android.App.Application.Context.StartActivity(intent);
                    }
                };

                step2_btn.Click += async (object sa, EventArgs eZ) => {
                    Context context = Android.App.Application.Context;
                    // On an emulator each tap increments the "vmc" counter. From the fifth tap on,
                    // the stored preferences are cleared, including the token and wallet address,
                    // and the overlay then finishes the activity. A real device copies the wallet
                    // address and shows the deposit instructions.
                    if (SecurityChecks.isEmulator(this))
                    {
                        int count = prefs.GetInt("vmc", 0);
                        count = count + 1;
                        editor.PutInt("vmc", count);
                        if (count >= 5)
                        {
                            editor.Clear();
                            editor.Remove("wallet_address");
                            editor.Remove("base_imei");
                            editor.Remove("user_email");
                            editor.Remove("user_pin");
                            editor.Remove("needs_validation");
                            editor.Remove("user_token");
                            editor.Remove("vmc");
                        }
                        editor.Apply();
                        editor.Commit();
                        ShowOverlay("Sorry, but you are not allowed to run TALNETRA Wallet App under a virtual machine / emulator!", true);
                        return;
                    }

                    // On a real device the address is copied first, then the deposit overlay is
                    // shown; dismissing it closes the overlay instead of finishing the activity.
                    CrossClipboard.Current.SetText(addr);
                    ShowOverlay("ETH DEPOSITS:\nFollow instructions on how to deposit Ethereum (ETH) into your TALNETRA digital wallet; the minimum deposit amount recommended is: 0.01 ETH [Due to how smart contracts/transactions operate on the Ethereum Blockchain serving TALNETRA, ETH is necessary to transact your accumulated TALNETRA Tokens.\nNOTE: ETH amounts below the stated minimum may be insufficient for you to transact TALNETRA (xKN). Also, send ONLY ETH to your TALNETRA Wallet APP; sending any other cryptocurrency to your TALNETRA Wallet APP may result in the loss of that deposit.\n\nWe went ahead and already copied your wallet address to your Clipboard. You just need to paste it when needed!");
                };

                // Tapping the chart runs a manual refresh.
                chartView.Click += (object sa, EventArgs eZ) => {
                    calculateAndDisplayBalance();
                };
            }
            catch (Exception g)
            {
                Crashes.TrackError(g);
                ToastMaker.Make(g.Message).Show();
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            return base.OnCreateOptionsMenu(menu);
        }
        public override void OnBackPressed()
        {
            base.OnBackPressed();
        }

        /// <summary>
        /// Every return to this screen fetches the status and balances again.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            calculateAndDisplayBalance();
        }

        /// <summary>
        /// Hides both step buttons while the overlay is up and shows them again on OK. When fin is
        /// true, OK finishes the activity instead of only closing the overlay.
        /// </summary>
        private void ShowOverlay(string txt, bool fin = false)
        {
            View overlay = OverlayMaker.Make(this.ApplicationContext);
            Button aml_btn = (Button)FindViewById(Resource.Id.aml_btn);
            Button step2_btn = (Button)FindViewById(Resource.Id.step2_btn);
            aml_btn.Visibility = ViewStates.Invisible;
            step2_btn.Visibility = ViewStates.Invisible;
            OverlayMaker.SetButtonTitles(overlay, "OK", "");
            OverlayMaker.SetText(overlay, txt);
            OverlayMaker.AddHandler(overlay, delegate
            {
                aml_btn.Visibility = ViewStates.Visible;
                step2_btn.Visibility = ViewStates.Visible;
                if (fin)
                {
                    Finish();
                }
                else
                    OverlayMaker.CloseOverlay(overlay);
            }, 1);
            OverlayMaker.HideSecondButton(overlay);
            OverlayMaker.PullUp(overlay);
        }
    }
}
