/*
 * Shows the user's claim requests as a tappable list, each row opening its transaction hash under
 * the URL base in WebApi.etherscan. OnCreateView reads and decrypts the stored token into tok,
 * inflates the layout, wires the tap handler and starts a BackgroundWorker whose DoWork handler
 * requests transactions of type "request". On status "0" the handler, on the UI thread, rebuilds
 * txs and the adapter rows in the same loop, so a row's position is also its hash's index in txs.
 * Empty responses and exceptions hide the progress bar and show a toast.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using RallaBex.Helpers;
using System.Json;
using System.Text;
using Android.Content;
using Android.Preferences;
using RallaBex.Droid.Helpers;
using System.Globalization;

namespace RallaBex.Droid
{
    public class ClaimRequestsFragment : Android.Support.V4.App.Fragment, IFragmentVisible
    {
        private ProgressBar progress;
        private ListView list;
        /// <summary>
        /// Transaction hashes kept parallel to the adapter rows; null until the first successful
        /// load.
        /// </summary>
        private List<string> txs;
        private View view;

        private BackgroundWorker bworker_claimed;

        /// <summary>
        /// Decrypted user token sent with every request; set in OnCreateView before the worker
        /// starts.
        /// </summary>
        private string tok;

        public static ClaimRequestsFragment NewInstance()
        {
            return new ClaimRequestsFragment { Arguments = new Bundle() };
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            // A missing preference yields an empty string, which is still passed to Decrypt.
            tok = prefs.GetString("user_token", "");
            BouncyCastleHashing bc = new BouncyCastleHashing();
            tok = bc.Decrypt(tok, BouncyCastleHashing.salt_and_pepper);

            view = inflater.Inflate(Resource.Layout.ClaimRequests, container, false);
            list = view.FindViewById<ListView>(Resource.Id.list);
            list.ItemClick += delegate (object sender, AdapterView.ItemClickEventArgs e)
            {
                // Only hashes of at least 40 characters are treated as ready; shorter or null
                // entries get the retry toast instead.
                if (txs[e.Position] != null && txs[e.Position].Length >= 40)
                {
                    var command = new Xamarin.Forms.Command(() =>
                    {
                        // The stored hash has no prefix, so "0x" is added before appending it to
                        // the explorer base.
                        Plugin.Share.CrossShare.Current.OpenBrowser(WebApi.etherscan + "0x" + txs[e.Position], null);
                    });
                    command.Execute(null);
                }
                else
                {
                    ToastMaker.Make("Transaction hash not yet available. Please try again in a couple of minutes.").Show();
                }
            };
            progress = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
            // The worker is started here, so every inflation of the view triggers a new fetch.
            bworker_claimed = new BackgroundWorker();
            bworker_claimed.DoWork += Bworker_GetClaimed;
            bworker_claimed.RunWorkerCompleted += Bworker_GetClaimedCompleted;
            bworker_claimed.RunWorkerAsync();

            return view;
        }

        /// <summary>
        /// Runs on the worker thread, so every change to views is posted through RunOnUiThread.
        /// </summary>
        private async void Bworker_GetClaimed(object sender, DoWorkEventArgs e)
        {
            try
            {
                var res = await WebApi.TalnetraGetTransactions(tok, "request", "", "", "");
                // A null or empty response hides the progress bar and leaves the list untouched.
                if (res != null && res.Count > 0)
                {
                    // The status arrives as a JSON string value, so its quotes are trimmed before
                    // matching; values other than "0", "1" and "2" take no action.
                    switch (res["status"].ToString().Trim('"'))
                    {
                        case "0": //Success
                            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() => {
                                progress.Visibility = ViewStates.Invisible;
                                List<string> data = new List<string>();
                                // Replaced rather than cleared, so the tap handler sees the new
                                // list only once the rows are rebuilt with it.
                                txs = new List<string>();
                                foreach (JsonArray jarr in res["trans"])
                                {
                                    txs.Add(jarr[6].ToString().Trim('"'));
                                    // Field 3 must match "yyyy-MM-dd HH:mm:ss" exactly; any other
                                    // shape throws and lands in the catch, which shows the
                                    // exception message.
                                    DateTime d = DateTime.ParseExact(jarr[3].ToString().Trim('"'), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                    // Each row reads as field 4 uppercased, the date as
                                    // MM/dd/yyyy, a slash, then field 1 followed by " xKN".
                                    data.Add(jarr[4].ToString().Trim('"').ToUpper() + " " + string.Format("{0:MM/dd/yyyy}", d) + " / " + jarr[1].ToString().Trim('"') + " xKN");
                                }
                                list.Adapter = new ArrayAdapter<string>(Context, Android.Resource.Layout.SimpleListItem1, data);

                            });
                            break;
                        case "1": //Wrong token
                            ToastMaker.Make("Wrong token!").Show();
                            break;
                        case "2": //Invalid token
                            ToastMaker.Make("Invalid token!").Show();
                            break;
                    }
                }
                else
                {
                    Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() => {
                        progress.Visibility = ViewStates.Invisible;
                        ToastMaker.Make("Could not load your claim requests! Please check your internet connection!").Show();
                    });
                }
            }
            catch (Exception ex)
            {
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() => {
                    progress.Visibility = ViewStates.Invisible;
                    ToastMaker.Make(ex.Message).Show();
                });
            }
        }

        /// <summary>
        /// Left empty; all result handling happens inside the DoWork handler.
        /// </summary>
        private void Bworker_GetClaimedCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
           
        }

        /// <summary>
        /// Empty, so becoming visible does not reload the list.
        /// </summary>
        public void BecameVisible()
        {
        }
    }
}
