/*
 * Shows a tabbed transactions screen whose pages are fragments built by a state pager adapter,
 * plus a separate screen that turns an amount and the user's email into a QR code. A fragment does
 * not load its data when it is created; the activity's page-change handler calls BecameVisible on
 * the selected fragment. That call starts a BackgroundWorker that fetches JSON from WebApi and
 * posts list and progress-bar updates back to the UI thread. The off-chain and on-chain fragments
 * read and decrypt the stored user token in OnCreateView, so the view and token exist before any
 * load runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using RallaBex.Helpers;
using ZXing;
using System.ComponentModel;
using Android.Graphics;
using ZXing.Mobile;
using Android.Preferences;
using ZXing.Common;
using RallaBex.Droid.Helpers;
using RallaBex.Droid.Activities;
using Nethereum.Signer;
using Nethereum.Hex.HexConvertors.Extensions;
using SkiaSharp;

namespace RallaBex.Droid
{
    /// <summary>
    /// The listed configuration changes are handled by the activity itself, so rotating or resizing
    /// does not recreate it or its pager.
    /// </summary>
    [Activity(Label = "Events & Notifications", Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = Android.Content.PM.LaunchMode.SingleInstance, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class TransactionsActivity : BaseActivity
    {
        protected override int LayoutResource => Resource.Layout.main_trans;

        ViewPager pager;
        TabsAdapterTrans adapter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            adapter = new TabsAdapterTrans(this, this.SupportFragmentManager);

            pager = FindViewById<ViewPager>(Resource.Id.transaction_pager);
            var tabLayout = FindViewById<TabLayout>(Resource.Id.transaction_tabs);

            pager.Adapter = adapter;
            tabLayout.SetupWithViewPager(pager);
            // GetItem handles five positions, so a limit of 5 on each side keeps every created tab
            // alive instead of destroying and rebuilding its view while swiping.
            pager.OffscreenPageLimit = 5;

            // On a state pager adapter, InstantiateItem returns the fragment already attached at
            // that position, so this reaches the live page and tells it to start loading.
            pager.PageSelected += (sender, args) =>
            {
                var visibleFragment = (sender as ViewPager)?.Adapter?.InstantiateItem(pager, args.Position) as IFragmentVisible;
                visibleFragment?.BecameVisible();
            };

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
        }

        /// <summary>
        /// Every menu item, including the Up arrow enabled above, behaves like the Back button.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            OnBackPressed();
            return true;
        }
    }



    /// <summary>
    /// Supplies the tab fragments and their titles; the page count comes from the title resource
    /// array, not from the switch in GetItem.
    /// </summary>
    class TabsAdapterTrans : FragmentStatePagerAdapter
    {
        string[] titles;

        public override int Count => titles.Length;

        public TabsAdapterTrans(Context context, Android.Support.V4.App.FragmentManager fm) : base(fm)
        {
            // The array length sets Count, so it must stay in step with the cases in GetItem; a
            // position with a title but no case gets a null fragment.
            titles = context.Resources.GetTextArray(Resource.Array.tabs_titles_trans);
        }

        public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
        {
            return new Java.Lang.String(titles[position]);
        }

        public override Android.Support.V4.App.Fragment GetItem(int position)
        {
            switch (position)
            {

                case 0:
                    return ClaimRequestsFragment.NewInstance();
                case 1:
                    return OffChainFragment.NewInstance();
                case 2:
                    return OnChainFragment.NewInstance();
                case 3:
                    return OtherEventsFragment.NewInstance();
                case 4:
                    return EtherFragment.NewInstance();

                default:
                    return null;
            }
        }
        /// <summary>
        /// PositionNone makes the pager drop and recreate every fragment when the data set changes.
        /// </summary>
        public override int GetItemPosition(Java.Lang.Object frag)
        {
            return PositionNone;
        }
    }

    /// <summary>
    /// Lists the user's off-chain transactions, fetched with the decrypted user token each time the
    /// page becomes visible.
    /// </summary>
    public class OffChainFragment : Android.Support.V4.App.Fragment, IFragmentVisible
    {
        ProgressBar progress;
        ListView list;
        View view;
        BackgroundWorker bworker_offchain;
        string tok;
        public static OffChainFragment NewInstance() =>
            new OffChainFragment { Arguments = new Bundle() };
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The token is read and decrypted here, once per view creation, and kept in tok for
            // the background load to use.
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            tok = prefs.GetString("user_token", "");
            BouncyCastleHashing pc = new BouncyCastleHashing();
            tok = pc.Decrypt(tok, BouncyCastleHashing.salt_and_pepper);

            view = inflater.Inflate(Resource.Layout.fragment_offchain, container, false);
            list = view.FindViewById<ListView>(Resource.Id.transactions_list);
            return view;
        }
        /// <summary>
        /// Runs as the worker's DoWork handler; the continuation after the await is not on the UI
        /// thread, so every view change goes through RunOnUiThread on the current activity.
        /// </summary>
        async void Bworker_GetOffChain(object sender, DoWorkEventArgs e)
        {
            var res = await WebApi.TalnetraGetTransactions(tok, "talnetra", "", "", "");

            if (res != null && res.Count > 0)
            {
                // JsonValue.ToString returns JSON text, so string values keep their quotes and
                // must be trimmed before comparing. Status "0" fills the list, while "1" and "2"
                // show different token errors.
                switch (res["status"].ToString().Trim('"'))
                {
                    case "0":
                        Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                        {
                            progress.Visibility = Android.Views.ViewStates.Invisible;

                            var list1 = new System.Collections.Generic.List<Tuple<string, string>>();
                            // Each entry is a JSON array: index 0 is a label, 1 an amount, 3 a
                            // timestamp in exact yyyy-MM-dd HH:mm:ss form, and 2 and 4 make up the
                            // second line.
                            foreach (System.Json.JsonArray item in res["trans"])
                            {
                                DateTime date = DateTime.ParseExact(item[3].ToString().Trim('"'), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                                string amount = item[1].ToString().Trim('"');
                                // Trailing zeros are trimmed only when there is a decimal point,
                                // so "12.500" becomes "12.5" and "3.000" becomes "3", but "100"
                                // stays "100".
                                if (amount.Contains("."))
                                    amount = amount.TrimEnd('0').TrimEnd('.');

                                // The first line reads like "LABEL: 12.5 xKN @ " followed by the
                                // date as MM/dd/yyyy. The second line joins fields 2 and 4 in
                                // upper case with " * ".
                                list1.Add(new Tuple<string, string>(
                                    item[0].ToString().Trim('"').ToUpper() + ": " + amount + " xKN" + " @ " + String.Format("{0:MM/dd/yyyy}", date),
                                   item[2].ToString().Trim('"').ToUpper()+" * "+ item[4].ToString().Trim('"').ToUpper()
                                    ));
                            }

                            list.Adapter = new TwoLineListItem_Adapter(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity, list1);
                        });
                        break;

                    case "1":
                        Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                        {
                            progress.Visibility = Android.Views.ViewStates.Invisible;
                            ToastMaker.Make("Wrong token!").Show();
                        });
                        break;

                    case "2":
                        Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                        {
                            progress.Visibility = Android.Views.ViewStates.Invisible;
                            ToastMaker.Make("Invalid token!").Show();
                        });
                        break;

                    default:
                        break;
                }
            }
            else
            {
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                {
                    progress.Visibility = Android.Views.ViewStates.Invisible;
                    ToastMaker.Make("Could not load your transactions! Please check your internet connection!").Show();
                });
            }






        }
        void Bworker_GetOffChainCompleted(object sender, RunWorkerCompletedEventArgs e)
        {



        }

        /// <summary>
        /// Depends on OnCreateView having set view. It builds a new worker on every call, so the
        /// list reloads each time the tab is selected.
        /// </summary>
        public void BecameVisible()
        {
            progress = view.FindViewById<ProgressBar>(Resource.Id.progressbar);



            bworker_offchain = new BackgroundWorker();
            bworker_offchain.DoWork += Bworker_GetOffChain;
            bworker_offchain.RunWorkerCompleted += Bworker_GetOffChainCompleted;
            bworker_offchain.RunWorkerAsync();
        }

    }

    /// <summary>
    /// Lists on-chain transactions for the stored wallet address; Unit and FetchTransactions are
    /// virtual so a subclass can change the data source and the unit label.
    /// </summary>
    public class OnChainFragment : Android.Support.V4.App.Fragment, IFragmentVisible
    {
        ProgressBar progress;
        ListView list;
        List<String> txs;
        BackgroundWorker bworker_onchain;
        string tok;
        View view;
        public static OnChainFragment NewInstance() =>
            new OnChainFragment { Arguments = new Bundle() };
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            tok = prefs.GetString("user_token", "");
            BouncyCastleHashing pc = new BouncyCastleHashing();
            tok = pc.Decrypt(tok, BouncyCastleHashing.salt_and_pepper);
            view = inflater.Inflate(Resource.Layout.fragment_onchain, container, false);

            list = view.FindViewById<ListView>(Resource.Id.transactions_list);
            // txs holds hashes with their "0x" removed, in the same order as the list rows, so the
            // tapped position picks the matching hash and the prefix is added back to build the
            // explorer URL.
            list.ItemClick += (sender, e) =>
            {
                var command = new Xamarin.Forms.Command(() =>
                {
                    Plugin.Share.CrossShare.Current.OpenBrowser(WebApi.etherscan + "0x" + txs[e.Position]);
                });
                command.Execute(null);
            };

            return view;
        }
        async void Bworker_GetOnChain(object sender, DoWorkEventArgs e)
        {
            Android.Content.ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);

            var wally = prefs.GetString("wallet_address", "");
            // The address is normalised to start with "0x" before it is used for the fetch and for
            // the direction check below.
            if (!wally.StartsWith("0x"))
            {
                wally = "0x" + wally;
            }

            var res = await FetchTransactions(wally);
            if (res != null && res.Count > 0)
            {
                // Only status "1" fills the list; any other status just hides the progress bar.
                if (res["status"].ToString().Trim('"') == "1")
                {
                    Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                    {
                        progress.Visibility = Android.Views.ViewStates.Invisible;

                        var list1 = new System.Collections.Generic.List<Tuple<string, string>>();
                        txs = new List<string>();

                        foreach (System.Json.JsonValue item in res["result"])
                        {
                            txs.Add(item["hash"].ToString().Trim('"').Substring(2));
                            // timeStamp holds Unix seconds, so it is added to the UTC epoch and
                            // then converted to local time; for example, 86400 gives one day after
                            // the epoch.
                            DateTime dt = new DateTime(1970, 01, 01, 0, 0, 0, 0, DateTimeKind.Utc);
                            dt = dt.AddSeconds((long)item["timeStamp"]).ToLocalTime();

                            var val = (string)item["value"];
                            // The value is an integer string in the smallest unit, scaled down by
                            // 10^18, so "1500000000000000000" becomes 1.5.
                            var value = double.Parse(val) / Math.Pow(10, 18);
                            // A fixed pattern of many optional digits prints small amounts in
                            // plain decimal form rather than exponent notation, so 1e-18 prints as
                            // 0.000000000000000001.
                            val = value.ToString("0." + new string('#', 339));
                            if (val.Contains("."))
                                val = val.TrimEnd('0').TrimEnd('.');

                            // The from field is compared, without further case change, with the
                            // lowercased wallet. A match marks the row SENT and shows the
                            // recipient; anything else is RECEIVED and shows the sender.
                            var str = ((string)item["from"]) == wally.ToLower() ? "TO " + (string)item["to"] : "FROM " + (string)item["from"];
                            list1.Add(new Tuple<string, string>(
                                (str.StartsWith("TO") ? "SENT" : "RECEIVED") + " " + val + Unit + " @ " + String.Format("{0:MM/dd/yyyy}", dt),
                                str
                                ));
                        }

                        list.Adapter = new TwoLineListItem_Adapter(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity, list1);
                    });
                }
                else
                {
                    Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                    {
                        progress.Visibility = Android.Views.ViewStates.Invisible;
                    });
                }
            }
            else
            {
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RunOnUiThread(() =>
                {
                    progress.Visibility = Android.Views.ViewStates.Invisible;
                    ToastMaker.Make("Could not load your transactions! Please check your internet connection!").Show();
                });
            }


        }
        /// <summary>
        /// The unit text is appended right after the amount, so it carries its own leading space.
        /// </summary>
        protected virtual string Unit => " xKN";
        /// <summary>
        /// Default source for the list; the call receives the "0x"-prefixed address built in the
        /// load method.
        /// </summary>
        protected virtual System.Threading.Tasks.Task<System.Json.JsonValue> FetchTransactions(string wally) => WebApi.EtherscanTalnetraTransactions(wally);

        void Bworker_GetOnChainCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Same pattern as the off-chain page: it needs view from OnCreateView and starts a fresh
        /// worker on every call.
        /// </summary>
        public void BecameVisible()
        {
            progress = view.FindViewById<ProgressBar>(Resource.Id.progressbar);

            bworker_onchain = new BackgroundWorker();
            bworker_onchain.DoWork += Bworker_GetOnChain;
            bworker_onchain.RunWorkerCompleted += Bworker_GetOnChainCompleted;
            bworker_onchain.RunWorkerAsync();
        }
    }

    /// <summary>
    /// Creates a payment-request QR code that another phone can scan from this screen.
    /// </summary>
    [Activity(Label = "Request Payment")]
    public class RequestPaymentActivity : BaseActivity
    {
        protected override int LayoutResource => Resource.Layout.activity_requestpayment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var alertbox = FindViewById<TextView>(Resource.Id.alertBox);
            alertbox.Visibility = Android.Views.ViewStates.Invisible;
            Button btn_submit = FindViewById<Button>(Resource.Id.button_requestpayment);
            var txt_amount = FindViewById<TextView>(Resource.Id.reqamount);
            var im = (ImageView)FindViewById(Resource.Id.qrcode);
            Android.Content.ISharedPreferences prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
            im.Visibility = Android.Views.ViewStates.Invisible;

            // The email is read and decrypted at click time, so it reflects the current preference
            // value rather than the value when the screen opened.
            btn_submit.Click += (a, b) =>
            {
                var writer = new ZXing.Mobile.BarcodeWriter
                {
                    Format = ZXing.BarcodeFormat.QR_CODE,
                    Options = new EncodingOptions
                    {
                        Height = 200,
                        Width = 200
                    }
                };
                string email = prefs.GetString("user_email", "");
                
                BouncyCastleHashing pc = new BouncyCastleHashing();
                email = pc.Decrypt(email, BouncyCastleHashing.salt_and_pepper);

                // The payload is the amount text as typed, a semicolon, then the email. The amount
                // is not checked, so an empty field gives a payload that starts with the
                // semicolon.
                var bitmap = writer.Write(txt_amount.Text + ";" + email);
                im.SetImageBitmap(bitmap);
                im.Visibility = Android.Views.ViewStates.Visible;

                alertbox.Text = "Have your friend scan this QR Code from your phone screen to execute the transfer!";
                alertbox.Visibility = Android.Views.ViewStates.Visible;
            };

        }
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            return base.OnCreateOptionsMenu(menu);
        }
        /// <summary>
        /// Every menu item, including Up, goes back to the previous screen.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            base.OnBackPressed();
            return true;
        }


        public override void OnBackPressed()
        {
            Console.WriteLine("teststttt");
            base.OnBackPressed();
        }
    }
}
