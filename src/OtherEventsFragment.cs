/*
 * Shows the user's notifications in a two-line list and opens a detail overlay for a tapped row.
 * OnCreateView decrypts the stored token, inflates the layout and wires the list's click handler.
 * BecameVisible, called later through IFragmentVisible, looks up the progress bar and starts a
 * BackgroundWorker whose handler fetches the notifications and fills the list on the UI thread.
 * Each raw JSON row is kept in notis at the same index as its list row, which is how the click
 * handler finds the tapped entry.
 */
using Android.App;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using RallaBex.Helpers;
using RallaBex.Droid.Helpers;
using Android.Support.V7.App;
using Android.Content;
using System.Json;
using RallaBex.Droid.Fragments;
using Android.Support.V4.App;
using Plugin.CurrentActivity;

namespace RallaBex.Droid
{
    public class OtherEventsFragment : Android.Support.V4.App.Fragment, IFragmentVisible
    {
        private ProgressBar progress;

        ListView list;
        /// <summary>
        /// Raw rows in list order. The list is rebuilt on each successful load and read by position
        /// in the item click handler.
        /// </summary>
        private List<JsonArray> notis;
        private BackgroundWorker bworker_other;
        private string tok;
        private View view;

        /// <summary>
        /// Factory that attaches an empty argument bundle.
        /// </summary>
        public static OtherEventsFragment NewInstance()
        {
            return new OtherEventsFragment { Arguments = new Bundle() };
        }
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }
        /// <summary>
        /// Has to run before BecameVisible, which reads view to find the progress bar.
        /// </summary>
        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
        {
            var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            tok = prefs.GetString("user_token", "");
            RallaBex.Helpers.BouncyCastleHashing crypt = new RallaBex.Helpers.BouncyCastleHashing();
            tok = crypt.Decrypt(tok, RallaBex.Helpers.BouncyCastleHashing.salt_and_pepper);

            view = inflater.Inflate(Resource.Layout.other_events, container, false);
                        
            list = view.FindViewById<ListView>(Resource.Id.list);

            list.ItemClick += (sender, e) =>
            {
                // An empty or "false" value in column 2 is shown as a received transfer with
                // sender and amount. Any other value is shown as the notification text itself.
                var item = notis[e.Position];
                // 0     1       2                3     4        5          6          7       8       9        10
                // date, date_s, others/other_info, type, sender, sender_l, sender_f, amount, xamount, method, memo 
                string oth = item[2].ToString().Trim('"');
                if (oth == "false")
                {
                    oth = "";
                }
                string msgg = "Event: " + (oth.Length == 0 ? "Received TALNETRA" : "General Notification") + "\n\n";
                if (oth.Length == 0)
                {
                    string amount = item[8].ToString().Trim('"'); //x-amount
                    // The server sends a dot as the decimal separator, so the amount is parsed in
                    // the invariant culture whatever the device locale.
                    var ba = double.Parse(amount, System.Globalization.CultureInfo.InvariantCulture);
                    // Rows whose method is "blockchain" carry the amount in units of 10^-18; for
                    // example 1500000000000000000 becomes 1.5.
                    if (item[9].ToString().Trim('"') == "blockchain") //eth-network
                        ba = ba / (Math.Pow(10, 18));
                    // The fixed-point format with up to 339 optional decimals avoids exponent
                    // notation. Trailing zeros and a bare dot are then trimmed.
                    amount = ba.ToString("0." + new String('#', 339));
                    if (amount.Contains("."))
                        amount = amount.TrimEnd('0').TrimEnd('.');
                    // The sender line shows columns 5 and 6 as the name, with column 4 in
                    // brackets.
                    msgg = msgg + "From: " + item[5].ToString().Trim('"') + " " + item[6].ToString().Trim('"') + " (" + item[4].ToString().Trim('"') + ")\n";
                    msgg = msgg + "Amount: " + amount + " xKN\n";
                }
                else
                {
                    msgg = msgg + oth + "\n\n";
                }

                // The timestamp must match yyyy-MM-dd HH:mm:ss exactly, or ParseExact throws. Only
                // the date part is shown, as MM/dd/yyyy.
                DateTime dateTime = DateTime.ParseExact(item[0].ToString().Trim('"'), "yyyy-MM-dd HH:mm:ss",
                                                        System.Globalization.CultureInfo.InvariantCulture);
                msgg = msgg + "Date: " + string.Format("{0:MM/dd/yyyy}", dateTime);

                ShowOverlay(msgg);
            };

            return view;
        }

        /// <summary>
        /// Because this handler is async void, DoWork returns at the first await, so
        /// RunWorkerCompleted can fire before the data arrives. All view changes therefore go
        /// through the current activity's RunOnUiThread.
        /// </summary>
        private async void Bworker_GetEvents(object sender, DoWorkEventArgs e)
        {
            var results = await RallaBex.Helpers.WebApi.TalnetraGetNotifications(tok);

            if ((results != null) && (results.Count > 0))
            {
                // 0     1       2                3     4        5          6          7       8       9        10
                // date, date_s, others/other_info, type, sender, sender_l, sender_f, amount, xamount, method, memo 
                string retres = results["status"].ToString().Trim('"');
                switch (retres)
                {
                    case "0":
                        CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                        {
                            // notis and adapter_lst are filled in step, so list position n maps to
                            // notis[n].
                            notis = new List<System.Json.JsonArray>();
                            progress.Visibility = ViewStates.Invisible;
                            var adapter_lst = new List<Tuple<string, string>>();
                            foreach (System.Json.JsonArray valo in results["trans"])
                            {
                                notis.Add(valo);

                                DateTime dateTime = DateTime.ParseExact(valo[0].ToString().Trim('"'), "yyyy-MM-dd HH:mm:ss",
                                                                    System.Globalization.CultureInfo.InvariantCulture);
                                string oth = valo[2].ToString().Trim('"');
                                if (oth == "false")
                                {
                                    oth = "";
                                }
                                // A transfer row becomes a one-line summary using the same amount
                                // conversion as the click handler, followed by the sender's
                                // columns 5 and 6.
                                if (oth.Length == 0)
                                {
                                    string amount = valo[8].ToString().Trim('"'); //x-amount
                                    var ba = double.Parse(amount, System.Globalization.CultureInfo.InvariantCulture);
                                    if (valo[9].ToString().Trim('"') == "blockchain") //eth-network
                                        ba = ba / (Math.Pow(10, 18));
                                    amount = ba.ToString("0." + new String('#', 339));
                                    if (amount.Contains("."))
                                        amount = amount.TrimEnd('0').TrimEnd('.');
                                    oth = "Received " + amount + " xKN from " + valo[5].ToString().Trim('"') + " " + valo[6].ToString().Trim('"');
                                }
                                // Each tuple pairs the formatted date with the row's text.
                                adapter_lst.Add(new Tuple<string, string>(string.Format("{0:MM/dd/yyyy}", dateTime),
                                                                        oth));
                            }

                            list.Adapter = new TwoLineListItem_Adapter(CrossCurrentActivity.Current.Activity, adapter_lst);
                        });
                        break;
                    // Statuses "1" and "2" hide the progress bar and show a toast. Any other status
                    // leaves the list and the progress bar unchanged.
                    case "1":
                        CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                        {
                            progress.Visibility = ViewStates.Invisible;
                            ToastMaker.Make("Wrong token!").Show();
                        });
                        break;
                    case "2":
                        CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                        {
                            progress.Visibility = ViewStates.Invisible;
                            ToastMaker.Make("Invalid token!").Show();
                        });
                        break;
                }
            }
            else
            {
                // A null or empty response hides the spinner and asks the user to check the
                // connection.
                CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                {
                    progress.Visibility = ViewStates.Invisible;
                    ToastMaker.Make("Could not load your notifications! Please check your internet connection!").Show();
                });
            }
        }

        private void Bworker_GetEventsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Every call creates a new worker and a new fetch, so the list reloads each time the
        /// fragment becomes visible.
        /// </summary>
        public void BecameVisible()
        {
            progress = view.FindViewById<ProgressBar>(Resource.Id.progressbar);

            bworker_other = new BackgroundWorker();
            bworker_other.DoWork += Bworker_GetEvents;
            bworker_other.RunWorkerCompleted += Bworker_GetEventsCompleted;
            bworker_other.RunWorkerAsync();
        }

        /// <summary>
        /// A single-button overlay whose OK only closes it.
        /// </summary>
        private void ShowOverlay(string txt)
        {
            View overlay = OverlayMaker.Make(Context);
            OverlayMaker.SetButtonTitles(overlay, "OK", "");
            OverlayMaker.SetText(overlay, txt);
            OverlayMaker.AddHandler(overlay, delegate {
                OverlayMaker.CloseOverlay(overlay);
            }, 1);
            OverlayMaker.HideSecondButton(overlay);
            OverlayMaker.PullUp(overlay);
        }

    }
}
