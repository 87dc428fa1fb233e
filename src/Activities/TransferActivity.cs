/*
 * Checks the transfer form and hands the result to TransferConfirmActivity through fields of
 * MainApplication, not the intent. A pending quick-pay amount and recipient fill the form once and
 * are cleared. The kind follows the radio buttons with ETH tested first and TALNETRA as the
 * default, and only the on-chain kinds must name a hexadecimal address.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using RallaBex.Droid.Helpers;

namespace RallaBex.Droid.Activities
{
    /// <summary>
    /// Recipient, amount and kind of a transfer: TALNETRA by e-mail (off-chain), xKN on chain or ETH
    /// to a wallet address. TransferConfirmActivity reads the choice from MainApplication.
    /// </summary>
    [Activity(Label = "Transfer", Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.Portrait)]
    public class TransferActivity : BaseActivity
    {
        protected override int LayoutResource => Resource.Layout.transfer;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            MainApplication app = (MainApplication)Application;
            EditText recipient = FindViewById<EditText>(Resource.Id.recipient);
            EditText amount = FindViewById<EditText>(Resource.Id.amount);
            RadioButton type_blockchain = FindViewById<RadioButton>(Resource.Id.type_blockchain);
            RadioButton type_eth = FindViewById<RadioButton>(Resource.Id.type_eth);

            // a quick pay scan hands its amount and recipient over through the application
            if (app.temp_amount != "" || app.temp_to_wallet != "")
            {
                amount.Text = app.temp_amount;
                recipient.Text = app.temp_to_wallet;
                // Cleared so that a later visit to this screen starts empty.
                app.temp_amount = "";
                app.temp_to_wallet = "";
            }

            FindViewById<Button>(Resource.Id.next_btn).Click += (sender, e) =>
            {
                double value;
                // Invariant parsing as on the claim screen: "1.5" is accepted on any locale, while
                // "0", "-2" and "abc" are refused.
                if (!double.TryParse(amount.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value <= 0)
                {
                    ToastMaker.Make("Please enter a valid amount!").Show();
                    return;
                }
                string to = recipient.Text.Trim();
                if (to == "")
                {
                    ToastMaker.Make("Please enter the recipient!").Show();
                    return;
                }
                string type = type_eth.Checked ? "eth" : type_blockchain.Checked ? "blockchain" : "talnetra";
                // Forty hex digits with an optional 0x pass; 39 digits or an e-mail do not.
                // TALNETRA recipients are not checked beyond being non-empty.
                if (type != "talnetra" && !Regex.IsMatch(to, "^(0x)?[0-9a-fA-F]{40}$"))
                {
                    ToastMaker.Make("Please enter a valid wallet address!").Show();
                    return;
                }

                // Both recipient fields get the same trimmed text, and the amount is kept as the
                // parsed double rather than the typed text.
                app.recipient_txt = to;
                app.recipient_wally = to;
                app.transfer_type = type;
                app.transfer_amount = value;
                // The current screen is kept on the application object for the confirm screen.
                app.cur_transfer_act = this;
                StartActivity(new Intent(this, typeof(TransferConfirmActivity)));
            };
        }
    }
}
