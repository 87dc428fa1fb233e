/*
 * Claims the typed xKN amount in two steps: the chain's estimated charge in wei is paid from the
 * stored wallet to WebApi.coinbase, unlocked by the typed wallet password, and only if that
 * payment returns no error is the claim sent with the amount, the charge in ether and payment[0].
 * Both the token and the address come from the default shared preferences, and every outcome after
 * the amount check, success or error, ends in a PinService overlay.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Json;
using System.Numerics;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Widget;
using Nethereum.Web3;
using RallaBex.Droid.Helpers;
using RallaBex.Helpers;

namespace RallaBex.Droid.Activities
{
    /// <summary>
    /// Claims unclaimed xKN to the wallet: the wallet pays the claim's gas to the coinbase, then
    /// the claim is submitted with the payment's hash.
    /// </summary>
    [Activity(Label = "Claim Request", Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ClaimRequestActivity : BaseActivity
    {
        protected override int LayoutResource => Resource.Layout.claim_request;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            EditText claim_amount = FindViewById<EditText>(Resource.Id.claim_amount);
            EditText claim_wpwd = FindViewById<EditText>(Resource.Id.claim_wpwd);
            Button claim_btn = FindViewById<Button>(Resource.Id.claim_btn);

            claim_btn.Click += async (sender, e) =>
            {
                double value;
                // Invariant culture makes the dot the decimal separator whatever the phone's
                // locale; text, zero and negative amounts stop here before any network call.
                if (!double.TryParse(claim_amount.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value <= 0)
                {
                    ToastMaker.Make("Please enter a valid amount!").Show();
                    return;
                }

                ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
                BouncyCastleHashing bh = new BouncyCastleHashing();
                // The token is stored encrypted; an absent preference decrypts to "" and that
                // empty token is still sent on.
                string tok = bh.Decrypt(prefs.GetString("user_token", ""), BouncyCastleHashing.salt_and_pepper);
                string addr = prefs.GetString("wallet_address", "");
                // The address may be stored with or without the prefix; the chain calls always get
                // it prefixed, e.g. "ab12…" becomes "0xab12…".
                if (!addr.StartsWith("0x"))
                {
                    addr = "0x" + addr;
                }

                // Disabled for the whole exchange so a second tap cannot pay the charge twice; the
                // finally block re-enables it on every path, the early return on an error
                // included.
                claim_btn.Enabled = false;
                try
                {
                    // The amount is scaled to wei through a double, e.g. 1.5 gives
                    // 1500000000000000000.
                    BigInteger charge = await WebApi.TalnetraEstimateClaimWEI(addr, new BigInteger(value * Math.Pow(10, 18)));
                    ArrayList payment = await WebApi.ChainMakeTransaction(addr, WebApi.coinbase, charge, claim_wpwd.Text);
                    // payment[2] carries an error text and is empty on success; on an error the
                    // claim is never submitted.
                    if ((string)payment[2] != "")
                    {
                        PinService.ShowOverlay("Error: " + payment[2]);
                        return;
                    }
                    // The wei charge is sent as ether in invariant format, e.g. 2000000000000000
                    // wei becomes "0.002".
                    string eth_charge = Web3.Convert.FromWei(charge).ToString(CultureInfo.InvariantCulture);
                    JsonValue res = await WebApi.SubmitClaimRequest(tok, claim_amount.Text, eth_charge, (string)payment[0]);
                    // An empty response counts as failure; quotes left around the JSON string are
                    // trimmed, and only "0" is success.
                    string status = res.Count > 0 ? res["status"].ToString().Trim('"') : "";
                    if (status == "0")
                    {
                        PinService.ShowOverlay("Your claim request was submitted! Click OK to go back to your dashboard.", true);
                    }
                    else
                    {
                        PinService.ShowOverlay(res.ContainsKey("message") ? (string)res["message"] : "Your claim request failed! Please retry.");
                    }
                }
                catch (Exception ex)
                {
                    PinService.ShowOverlay("Error: " + ex.Message);
                }
                finally
                {
                    claim_btn.Enabled = true;
                }
            };
        }
    }
}
