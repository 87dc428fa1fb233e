/*
 * Gives the mobile app access to two backends: an HTTP JSON API reached through base_url, and an
 * Ethereum node reached with Nethereum through localnode. init fetches a settings document, fills
 * the shared static fields (node URL, token contract address and ABI, owner account, gas price,
 * explorer endpoints) and then builds the shared contract and token-service objects; most chain
 * methods call init first when localnode is still empty. API helpers build a URL from the caller's
 * token and hand it to FetchFromAPI, which turns any failure into an empty JSON object. Chain
 * helpers return wei values, ether strings with a '.' separator, or ArrayLists holding a hash, an
 * optional event and error text.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Json;
using System.Linq;
using System.Numerics;
using Nethereum.StandardTokenEIP20;
using Nethereum.Util;
using Nethereum.Contracts;
using Nethereum.RPC.Eth;
using Nethereum.RPC.Eth.DTOs;
using Nethereum.JsonRpc.Client;
using Nethereum.Web3.Accounts;
using Nethereum.Web3.Accounts.Managed;
using Nethereum.Web3;
using Nethereum.Hex.HexTypes;
using Nethereum.ABI.FunctionEncoding.Attributes;
using Nethereum.RPC.Accounts;
using Android.Content;
using Plugin.Share;

namespace RallaBex.Helpers
{
    public class WebApi
    {
        /// <summary>
        /// Sent URL-encoded as the hass query parameter when init requests the settings document.
        /// </summary>
        public static string ADMIN_HASH = "<admin-hash>";
        /// <summary>
        /// Prefix of every backend endpoint; each helper appends a script name and its query
        /// string.
        /// </summary>
        public static string base_url = "https://www.wallet-backend.example/apibase/";
        /// <summary>
        /// Filled by init; OpenKYC appends the caller's token to it to form the page it opens.
        /// </summary>
        public static string kyc_base = "";
        public static string about_url = "";
        /// <summary>
        /// Filled by init; GetEthValue requests this URL exactly as stored, so while it is empty
        /// that request fails and yields an empty JSON object.
        /// </summary>
        public static string base_ethvalueapi = "";
        // localnode, talnetra_address, and on get coinbase will be populated dynamically by the results from base_url/talnetra_get_settings.php in init();

        public static string localnode = "";
        /// <summary>
        /// Token contract address, used to build the contract and token service and as the
        /// contractaddress filter in the tokentx lookup.
        /// </summary>
        public static string talnetra_address = "";
        /// <summary>
        /// Owner account: TalnetraEstimateClaimWEI estimates the claim call as sent from it, and
        /// TalnetraEstimateClaim estimates the gas payment as sent to it.
        /// </summary>
        public static string coinbase = "";
        /// <summary>
        /// ABI JSON text that init builds the contract object from; GetFunction lookups depend on
        /// the names it declares.
        /// </summary>
        public static string talnetra_abi = "";
        /// <summary>
        /// Prefix for transaction pages; init replaces it with the configured value.
        /// </summary>
        public static string etherscan = "https://etherscan.io/tx/";
        public static string etherscan_api = "https://api.etherscan.io/api?";
        /// <summary>
        /// Appended as the apikey parameter to both Etherscan account queries.
        /// </summary>
        public static string etherscan_api_key = "<etherscan-api-key>";

        /// <summary>
        /// Price in wei per gas unit; the default 40000000000 wei is 40 gwei. It is both the
        /// GasPrice of sent transactions and the multiplier that turns gas estimates into wei, e.g.
        /// 21000 gas × 40 gwei = 840000000000000 wei = 0.00084 ether.
        /// </summary>
        public static HexBigInteger gas_price = new HexBigInteger(40000000000);

        public static string platform = "Android";
        /// <summary>
        /// Counts failed settings fetches over all init calls; nothing in this class resets it, so
        /// once 25 failures have built up, later init calls stop retrying.
        /// </summary>
        public static int init_tries = 0;

        public WebApi()
        {
        }

        /// <summary>
        /// Event DTO for token transfers: the Parameter order numbers give the ABI position, and
        /// true marks the two addresses as indexed topics while the value comes from the log data.
        /// </summary>
        public class TransferedEvent
        {
            [Parameter("address", "from", 1, true)]
            public string From { get; set; }
            [Parameter("address", "sender", 2, true)]
            public string To { get; set; }
            [Parameter("int", "value", 3, false)]
            public int Value { get; set; }
        }

        /// <summary>
        /// Built by init from talnetra_abi and talnetra_address and used for gas estimates of the
        /// transfer and func2 functions; stays null if init never reached its construction or that
        /// step threw.
        /// </summary>
        public static Nethereum.Contracts.Contract talnetra;
        /// <summary>
        /// Set by init and replaced by TalnetraEstimateClaimWEI and TalnetraMakeTransaction (the
        /// latter bound to a managed account), so TalnetraGetBalance uses whichever instance was
        /// assigned last.
        /// </summary>
        public static StandardTokenService talnetra_service;

        /// <summary>
        /// Loads the settings, retrying failed fetches, and then builds the Nethereum objects.
        /// After 25 failures it still falls through and builds them from whatever field values
        /// exist, and the final try swallows construction errors so that init itself does not fail
        /// there.
        /// </summary>
        public static async Task init()
        {
            string url = base_url + "talnetra_get_settings.php?hass=" + WebUtility.UrlEncode(ADMIN_HASH);
            JsonValue json = await FetchFromAPI(url);
            // Count > 0 rules out the empty object FetchFromAPI returns on failure before the
            // status key is read; a status of "0" means success.
            if (json != null && json.Count > 0 && json["status"] == "0")
            {
                localnode = json["settings"]["blockchain_url"];
                talnetra_address = json["settings"]["talnetra_contract"];
                base_ethvalueapi = json["settings"]["ethvalue_api"];
                kyc_base = json["settings"]["kyc_base"];
                talnetra_abi = json["settings"]["abi"];
                coinbase = json["settings"]["owner"];
                string gp = json["settings"]["gas_price"];
                // gas_price arrives as a decimal wei string such as "40000000000"; a missing or
                // non-numeric value makes BigInteger.Parse throw outside the try, so init fails.
                gas_price = new HexBigInteger(BigInteger.Parse(gp));
                etherscan = json["settings"]["etherscan"];
                about_url = json["settings"]["about_url"];
                etherscan_api = json["settings"]["etherscan_api"];
                etherscan_api_key = json["settings"]["etherscan_api_key"];
            }
            else
            {
                // Retries every 100 ms, up to 25 attempts in all, by calling init recursively.
                init_tries++;
                if (init_tries < 25)
                {
                    await Task.Delay(100);
                    // The return after the nested call stops this level from building the
                    // Nethereum objects a second time, because the innermost successful or final
                    // call already did so.
                    await init();
                    return;
                }
            }
            try
            {
                // Any exception here, such as a bad node URL or ABI, is swallowed and leaves
                // talnetra and talnetra_service with their previous values.
                Web3 w3 = new Web3(localnode);
                talnetra = new Nethereum.Contracts.Contract(new Nethereum.RPC.EthApiService(w3.Client), talnetra_abi, talnetra_address);
                // this can adversely affect the mobile interface, hanging for a while if the eth/talnetra connection is down, brief stutter if it is slow.
                Nethereum.JsonRpc.Client.ClientBase.ConnectionTimeout = TimeSpan.FromMilliseconds(12000);
                talnetra_service = new StandardTokenService(w3, talnetra_address);
            }
            catch (Exception)
            {
            }
        }

        public static void OpenKYC(string tok)
        {
            // Fire-and-forget: the task returned by OpenBrowser is discarded, so the method
            // returns before the browser opens and browser errors are not observed.
            _ = CrossShare.Current.OpenBrowser(kyc_base + tok);
        }

        // KYC status is retrieved from the KYC_API
        public static async Task<string> TalnetraGetKYCStatus(string tok)
        {
            // Returns "0" when the request fails or status is not "0"; otherwise it returns the
            // kyc value.
            string url = WebApi.base_url + "talnetra_get_kyc_status.php?jwt=" + tok;
            // Logs only the script path before '?', so the token in the query is not written to
            // the console.
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            string q = "0";
            if (json != null && json.Count > 0 && json["status"] == "0")
            {
                // ToString of a JSON string keeps its quotes, so they are trimmed: a stored "2"
                // becomes 2 rather than "2" with quotes.
                q = json["kyc"].ToString().Trim('"');
            }
            return q;
        }

        // create a new blockchain wallet protected by the given passphrase
        public static async Task<string> ChainCreateWallet(string password)
        {
            // Lazy setup shared by the chain helpers: an empty localnode means settings were never
            // loaded.
            if (localnode == "")
            {
                await init();
            }
            Web3 w3 = new Web3(localnode);
            // Calls personal_newAccount, so the node creates the key, stores it encrypted with the
            // password and returns the new address; the key never reaches this app.
            string result = await w3.Personal.NewAccount.SendRequestAsync(password);
            return result;
        }

        /// <summary>
        /// Checks a passphrase by unlocking the account for one second. Any exception gives false,
        /// so a wrong passphrase and an unreachable node look the same to callers.
        /// </summary>
        public static async Task<Boolean> VerifyPassphrase(string addr, string passphrase)
        {
            if (localnode == "")
            {
                await init();
            }
            Web3 web3 = new Web3(localnode);
            bool ret = true;
            try
            {
                await web3.Personal.UnlockAccount.SendRequestAsync(addr, passphrase, 1);
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }


        /// <summary>
        /// Sends plain ether. The result list holds the transaction hash (or ""), an always-null
        /// second slot and the error text ("" on success) at index 2, which gives it the same
        /// three-slot shape as TalnetraMakeTransaction's result.
        /// </summary>
        public static async Task<ArrayList> ChainMakeTransaction(String from, String to, BigInteger value, String passphrase)
        {
            if (localnode == "")
            {
                await init();
            }
            ArrayList ret = new ArrayList() { "", null };

            string ret_err = "";
            string transactionHash = "";
            Web3 web3 = new Web3(localnode);
            TransactionInput inpt = new TransactionInput();
            inpt.From = from;
            inpt.To = to;
            inpt.Value = new HexBigInteger(value);
            // estimate gas required for transfer, use that amount: seems to hang when there is insufficient valu to transact, and/or
            // when no funds are present in the account
            try
            {
                // The gas limit comes from the node's estimate in gas units (justgas true), while
                // the price comes from the settings value.
                BigInteger ge = await ChainEstimateTransactionWEI(from, to, value, true);
                inpt.Gas = new HexBigInteger(ge);
                inpt.GasPrice = gas_price;
                // The account stays unlocked for at most 30 seconds and is locked again right
                // after the send, so the signing window is limited to this call.
                await web3.Personal.UnlockAccount.SendRequestAsync(from, passphrase, 30);
                transactionHash = await web3.Eth.Transactions.SendTransaction.SendRequestAsync(inpt);
                await web3.Personal.LockAccount.SendRequestAsync(from, passphrase);
                ret[0] = transactionHash;
                ret[1] = null;
            }
            catch (Exception exp2)
            {
                // On failure the account is relocked as well; errors from relocking are ignored so
                // that the original failure message is what gets returned.
                try
                {
                    await web3.Personal.LockAccount.SendRequestAsync(from, passphrase);
                }
                catch (Exception)
                {
                }
                ret_err = exp2.Message;
            }
            ret.Add(ret_err);
            return ret;
        }

        /// <summary>
        /// Runs eth_estimateGas for a plain value transfer. With justgas it returns gas units;
        /// otherwise it returns wei cost, e.g. 21000 × 40000000000 = 840000000000000. RPC errors
        /// give 0, while other exceptions propagate to the caller.
        /// </summary>
        public static async Task<BigInteger> ChainEstimateTransactionWEI(String fromAddress, String to, BigInteger value, Boolean justgas = false)
        {
            if (localnode == "")
            {
                await init();
            }
            BigInteger ret = 0;
            try
            {
                Web3 w3 = new Web3(localnode);
                CallInput inpt = new CallInput() { From = fromAddress, To = to, Value = new HexBigInteger(value) };
                var estimateGas = await w3.TransactionManager.EstimateGasAsync(inpt);
                if (justgas)
                {
                    ret = estimateGas.Value;
                }
                else
                {
                    ret = estimateGas.Value * gas_price;
                }
            }
            catch (RpcResponseException exp)
            {
                System.Console.WriteLine("gas estimate exception" + exp.Message);
            }
            return ret;
        }

        public static async Task<string> ChainEstimateTransaction(String fromAddress, String to, BigInteger value, Boolean justgas = false)
        {
            // With justgas the gas count is returned as an integer string; otherwise wei is
            // converted to ether and any ',' decimal separator produced by the current culture is
            // turned into '.', e.g. 840000000000000 wei becomes "0.00084".
            BigInteger wei_total = await ChainEstimateTransactionWEI(fromAddress, to, value, justgas);
            if (justgas)
            {
                return wei_total.ToString();
            }
            return Web3.Convert.FromWei(wei_total, UnitConversion.EthUnit.Ether).ToString().Replace(',', '.');
        }

        /// <summary>
        /// Estimates gas for the token's transfer(to, value) as if sent from fromAddress, passing
        /// null gas and ether value. Any exception, including a null talnetra when init never built
        /// it, yields 0.
        /// </summary>
        public static async Task<BigInteger> TalnetraEstimateTransactionWEI(String fromAddress, String to, BigInteger value, Boolean justgas = false)
        {
            if (localnode == "")
            {
                await init();
            }
            BigInteger ret = 0;
            try
            {
                Function tf = talnetra.GetFunction("transfer");
                var ret_gas = tf.EstimateGasAsync(fromAddress, null, null, to, value);
                if (justgas)
                {
                    ret = (await ret_gas).Value;
                }
                else
                {
                    ret = (await ret_gas).Value * gas_price;
                }
            }
            catch (Exception exp)
            {
                System.Console.WriteLine("gas estimate exception" + exp.Message);
            }
            return ret;
        }

        /// <summary>
        /// Same formatting as ChainEstimateTransaction, applied to the token transfer estimate.
        /// </summary>
        public static async Task<string> TalnetraEstimateTransaction(String fromAddress, String to, BigInteger value, Boolean justgas = false)
        {
            BigInteger ret = await TalnetraEstimateTransactionWEI(fromAddress, to, value, justgas);
            if (justgas)
            {
                return ret.ToString();
            }
            return Web3.Convert.FromWei(ret, UnitConversion.EthUnit.Ether).ToString().Replace(',', '.');
        }

        // estimate gas for a transaction
        public static async Task<BigInteger> TalnetraEstimateClaimWEI(String toAddress, BigInteger value, Boolean justgas = false)
        {
            // Estimates gas for the contract's func2(toAddress, value) as sent from the owner
            // account. As a side effect it also replaces the shared talnetra_service with a plain
            // node-bound instance, and any failure yields 0.
            if (localnode == "")
            {
                await init();
            }
            BigInteger ret = 0;
            try
            {
                Web3 w3 = new Web3(localnode);
                talnetra_service = new StandardTokenService(w3, talnetra_address);
                // the claim is estimated from the coinbase: fetch it from the node when none was configured.
                if (coinbase.Length < 40)
                {
                    // An address has 40 hex digits after 0x, so an empty or shorter value is
                    // replaced with the node's eth_coinbase, and that result stays in the shared
                    // field for later calls.
                    coinbase = await w3.Eth.CoinBase.SendRequestAsync();
                }
                Function tf = talnetra.GetFunction("func2");
                var ret_gas = tf.EstimateGasAsync(coinbase, null, null, toAddress, value);
                BigInteger claim_talnetra_gas = (await ret_gas).Value;
                if (justgas)
                {
                    ret = claim_talnetra_gas;
                }
                else
                {
                    ret = claim_talnetra_gas * gas_price;
                }
            }
            catch (Exception exp)
            {
                System.Console.WriteLine("gas estimate exception" + exp.Message);
            }
            return ret;
        }

        public static async Task<string> TalnetraEstimateClaim(String toAddress, BigInteger value, Boolean justgas = false)
        {
            // Total is the claim call plus a gas payment from the user to the owner. Without
            // justgas: claim 50000 gas × 40 gwei = 2000000000000000 wei, and the payment estimate
            // adds 21000 × 40 gwei = 840000000000000 wei, giving 0.00284 ether. With justgas:
            // claim 50000 gas; the payment value is passed as 50000 × 40 gwei in wei and adds
            // 21000 gas, giving "71000".
            BigInteger claim_est = await TalnetraEstimateClaimWEI(toAddress, value, justgas);
            // next, the transaction to the coinbase to pay the gas (its value is in wei, its estimate in the unit of claim_est)...
            BigInteger payment_est = await ChainEstimateTransactionWEI(toAddress, coinbase, justgas ? claim_est * gas_price : claim_est, justgas);
            BigInteger total_est = claim_est + payment_est;
            if (justgas)
            {
                return total_est.ToString();
            }
            return Web3.Convert.FromWei(total_est, UnitConversion.EthUnit.Ether).ToString().Replace(',', '.');
        }



        // transfer funds from one wallet to another using a passphrase to unlock the account for the transfer
        public static async Task<ArrayList> TalnetraMakeTransaction(String tok, String fromAddress, String to, BigInteger value, String passphrase)
        {
            // Sends tokens and returns the transaction id (or ""), the token's Transfer event
            // object so the caller can watch for the transfer, and the error text at index 2. Only
            // RpcResponseException is caught; other exceptions propagate.
            if (localnode == "")
            {
                await init();
            }
            ArrayList ret = new ArrayList() { "", null, null };
            string ret_err = "";
            try
            {
                // With a ManagedAccount, Nethereum sends through the node's
                // personal_sendTransaction with the passphrase, so no separate unlock or lock call
                // is made here.
                ManagedAccount from = new ManagedAccount(fromAddress, passphrase);
                Web3 web3 = new Web3(from, localnode);
                talnetra_service = new StandardTokenService(web3, talnetra_address);
                Nethereum.Contracts.Event tfr = talnetra_service.GetTransferEvent();
                HexBigInteger bn = await tfr.CreateFilterAsync();
                BigInteger ge = await TalnetraEstimateTransactionWEI(fromAddress, to, value, true);
                // TransferAsync receives only the gas limit, so the configured price is set on the
                // transaction manager before the send.
                web3.TransactionManager.DefaultGasPrice = gas_price;
                String txnid = await talnetra_service.TransferAsync<BigInteger>(from.Address, to, value, new HexBigInteger(ge));
                if (txnid == null) txnid = "";
                ret[0] = txnid;
                ret[1] = tfr;
            }
            catch (RpcResponseException exp)
            {
                ret_err = exp.Message;
            }
            ret.Add(ret_err);
            return ret;
        }

        // get the balance for an address (represented in TALNETRA, not Wei)
        public static async Task<string> TalnetraGetBalance(String address)
        {
            // balanceOf returns base units with 18 decimals, so 1500000000000000000 becomes 1.5;
            // balances beyond the range of decimal make the cast throw OverflowException.
            if (localnode == "")
            {
                await init();
            }
            var ci = CultureInfo.CreateSpecificCulture("en-US");
            BigInteger balance = await talnetra_service.GetBalanceOfAsync<BigInteger>(address);
            decimal retd = (decimal)balance / (decimal)Math.Pow(10, 18);
            // The format prints every significant fractional digit, with no exponent and no
            // trailing zeros, and en-US fixes '.' as the separator.
            return retd.ToString("0." + new string('#', 339), ci);
        }

        public static async Task<string> TalnetraGetNotificationCount(String tok)
        {
            // Has no status check, unlike the KYC lookup: any non-empty response must contain
            // count, and an empty or failed one gives "0".
            string url = WebApi.base_url + "talnetra_get_notification_count.php?jwt=" + tok;
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            string q = "0";
            if (json != null && json.Count > 0)
            {
                q = json["count"].ToString().Trim('"');
            }
            return q;
        }

        public static async Task<JsonValue> TalnetraGetNotifications(String tok)
        {
            string url = WebApi.base_url + "talnetra_list_notifications.php?jwt=" + tok;
            System.Console.WriteLine(url.Split('?')[0]);
            // Returns the raw response; on failure it is an empty object, so callers check Count
            // or keys before reading.
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get a list of transations from our API interface.
        public static async Task<JsonValue> TalnetraGetTransactions(String tok, string type = "", string stat = "", string datefrom = "", string dateto = "")
        {
            // Each filter is appended only when non-empty and is not encoded, so callers pass
            // values already in query-safe form.
            string url = WebApi.base_url + "talnetra_tran_list.php?jwt=" + tok;
            if (type.Length > 0)
            {
                url = url + "&type=" + type;
            }
            if (stat.Length > 0)
            {
                url = url + "&tran_status=" + stat;
            }
            if (datefrom.Length > 0)
            {
                url = url + "&datefrom=" + datefrom;
            }
            if (dateto.Length > 0)
            {
                url = url + "&dateto=" + dateto;
            }
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get a list of ethereum transations from eth_scan for reconcilation purposes
        public static async Task<JsonValue> EtherscanTalnetraTransactions(String wally)
        {
            // Asks Etherscan for the 100 newest transfers of this token involving the address,
            // newest first; paging beyond the first page is not requested.
            string url = etherscan_api + "module=account&action=tokentx&contractaddress=" + talnetra_address + "&address=" + wally + "&page=1&offset=100&sort=desc&apikey=" + etherscan_api_key;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get a list of ethereum transations from eth_scan for reconcilation purposes
        public static async Task<JsonValue> EtherscanEthTransactions(String wally)
        {
            // Same query shape as the token lookup, but for the address's ordinary ether
            // transactions.
            string url = etherscan_api + "module=account&action=txlist&address=" + wally + "&page=1&offset=100&sort=desc&apikey=" + etherscan_api_key;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get a json web token for device check authentication
        public static async Task<string> AppleGetJWT(string secret)
        {
            // Returns "" unless the response carries a status of "0"; the status null check comes
            // before the comparison.
            string url = WebApi.base_url + "talnetra_get_devicecheck_jwt.php?secret=" + WebUtility.UrlEncode(secret);

            JsonValue json = await FetchFromAPI(url);
            string ret = "";
            if (json != null && json.Count > 0 && json["status"] != null)
            {
                if (json["status"] == "0")
                {
                    ret = (string)json["jwt"];
                }
            }
            return ret;
        }

        public static async Task<string> ChainGetBalance(String address)
        {
            if (localnode == "")
            {
                await init();
            }
            // Reads the balance in wei via eth_getBalance and prints it as ether in the same
            // full-precision, '.'-separated format as TalnetraGetBalance.
            var ci = CultureInfo.CreateSpecificCulture("en-US");
            Web3 web3 = new Web3(localnode);
            //Get the balance for the account in wei
            HexBigInteger wei = await web3.Eth.GetBalance.SendRequestAsync(address);
            //Converts from wie to ether
            decimal balance = Web3.Convert.FromWei(wei.Value, UnitConversion.EthUnit.Ether);
            return balance.ToString("0." + new string('#', 339), ci);
        }

        // get totals from the API for the admin platform...
        public static async Task<JsonValue> GetTotals(string tok)
        {
            string url = WebApi.base_url + "talnetra_get_totals.php?jwt=" + tok;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get eth value from the API for the admin platform...
        public static async Task<JsonValue> GetEthValue()
        {
            // The endpoint comes whole from the settings (ethvalue_api), so nothing is appended
            // here.
            string url = WebApi.base_ethvalueapi;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get a user from the API for the admin platform...
        public static async Task<JsonValue> GetWalletFromEmail(string tok, string email)
        {
            string url = WebApi.base_url + "talnetra_get_wallet_byemail.php?jwt=" + tok + "&email=" + WebUtility.UrlEncode(email);
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        public static async Task<JsonValue> SubmitClaimRequest(string tok, string amount, string eth_charge, string eth_hash)
        {
            // All four values are appended unencoded, so amount and eth_charge reach the API
            // exactly as the caller formatted them.
            string url = WebApi.base_url + "talnetra_claim_request.php?jwt=" + tok + "&amount=" + amount + "&eth_charge=" + eth_charge + "&eth_hash=" + eth_hash;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get the available TALNETRA balance for a user
        public static async Task<JsonValue> GetBalanceBO(string tok)
        {
            string url = WebApi.base_url + "talnetra_get_balance.php?jwt=" + tok;
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get the TALNETRA balance that is transactable for a user
        public static async Task<JsonValue> GetTransactableBalanceBO(string tok)
        {
            string url = WebApi.base_url + "talnetra_get_balance_tran.php?jwt=" + tok;
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get the Bonuses for a user
        public static async Task<JsonValue> GetBonuses(string tok)
        {
            string url = WebApi.base_url + "talnetra_get_bonuses.php?jwt=" + tok;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get the Rewards for a user
        public static async Task<JsonValue> GetRewards(string tok)
        {
            string url = WebApi.base_url + "talnetra_get_rewards.php?jwt=" + tok;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // get the status of a user
        public static async Task<JsonValue> GetUserStatus(string tok)
        {
            string url = WebApi.base_url + "talnetra_user_status.php?jwt=" + tok;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // trigger the pin_block flag if the PIN is bad
        public static async Task<JsonValue> TalnetraPINBlock(string tok)
        {
            string url = WebApi.base_url + "talnetra_pin_block.php?jwt=" + tok;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // reset the flag to show the wallet setup notice
        public static async Task<JsonValue> TalnetraWSetupNotice(string tok)
        {
            string url = WebApi.base_url + "talnetra_set_wsetupnotice.php?jwt=" + tok;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }


        // get the user's network.
        public static async Task<JsonValue> GetNetwork(string tok)
        {
            string url = WebApi.base_url + "talnetra_network.php?jwt=" + tok;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // set the VM flag for a user
        public static async Task<JsonValue> SetVMFlag(string tok, string val = "99")
        {
            // val defaults to "99" and is URL-encoded; the response is logged in full.
            string url = WebApi.base_url + "talnetra_set_vm_flag.php?val=" + WebUtility.UrlEncode(val) + "&jwt=" + tok;
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // mark the KYC photos of a user as accepted
        public static async Task<JsonValue> SetKycPhotosOK(string tok)
        {
            string url = WebApi.base_url + "talnetra_set_kyc53.php?jwt=" + tok;
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // save the blockchain wallet address of a user
        public static async Task<JsonValue> SaveWalletAddress(string addr, string tok)
        {
            string url = WebApi.base_url + "talnetra_save_wallet.php?wallet=" + WebUtility.UrlEncode(addr) + "&jwt=" + tok;
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // save a notification for a user
        public static async Task<JsonValue> SaveNotification(string tok, string noti, string is_read = "0")
        {
            string url = WebApi.base_url + "talnetra_save_notification.php?jwt=" + tok + "&notification=" + WebUtility.UrlEncode(noti) + "&status=notified&is_read=" + is_read;
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // save the push notification token of the device
        public static async Task<JsonValue> SaveAPNToken(string apn, string tok)
        {
            string url = WebApi.base_url + "talnetra_saveAPNToken.php?apntok=" + WebUtility.UrlEncode(apn) + "&jwt=" + tok;
            System.Console.WriteLine(url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // get the push notification token of a user
        public static async Task<JsonValue> GetAPNToken(string tok)
        {
            string url = WebApi.base_url + "talnetra_getAPNToken.php?jwt=" + tok;
            JsonValue json = await FetchFromAPI(url);
            return json;
        }

        // save the details of a transaction to the API
        public static async Task<JsonValue> SaveTransactionDetails(string tok, string to, string value, string transactionHash, TransactionReceipt receipt, string message, string type = "blockchain", string status = "")
        {
            // type "talnetra" sends no hash, message or status. For any other type, a request with
            // no receipt is marked pending; otherwise an explicit status wins. Failing that, no
            // receipt gives failed when message is non-empty and processing when it is empty, and
            // a receipt gives complete when its Status is 1 and failed otherwise. The "0x"
            // prefixes are stripped from hashes and the recipient address.
            string url = WebApi.base_url + "talnetra_save_tran.php?jwt=" + tok + "&type=" + type;
            if (type != "talnetra")
            {
                url = url + "&thash=" + transactionHash.Replace("0x", "");
            }
            if (receipt != null)
            {
                // Receipt fields are sent only when a receipt exists, as decimal strings.
                url = url + "&gas=" + receipt.CumulativeGasUsed.Value.ToString();
                url = url + "&block=" + receipt.BlockNumber.Value.ToString();
                url = url + "&bhash=" + receipt.BlockHash.Replace("0x", "");
            }
            url = url + "&amount=" + value;
            url = url + "&tm=" + to.Replace("0x", "");
            if (type != "talnetra")
            {
                url = url + "&msg=" + WebUtility.UrlEncode(message);
                if (type == "request" && receipt == null)
                {
                    url += "&stat=pending";
                }
                else
                {
                    string stat = status;
                    if (stat == "")
                    {
                        if (receipt == null)
                        {
                            stat = message.Length > 0 ? "failed" : "processing";
                        }
                        else
                        {
                            stat = receipt.Status.Value == 1 ? "complete" : "failed";
                        }
                    }
                    url = url + "&stat=" + stat;
                }
            }
            System.Console.WriteLine("Save Transaction Call: " + url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // update the status of a saved transaction
        public static async Task<JsonValue> UpdateTransactionDetails(string tok, string tran_id, string transactionHash, string status, string message = "")
        {
            // Sends its fields as a form POST through FetchPostFromAPI, which, unlike
            // FetchFromAPI, lets network and parse errors propagate to the caller.
            string url = WebApi.base_url + "talnetra_tran_update.php?jwt=" + tok;
            System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
            dict.Add("thash", transactionHash.Replace("0x", ""));
            dict.Add("tran_status", status);
            dict.Add("tran_message", message);
            dict.Add("tran_id", tran_id);
            System.Console.WriteLine("Save Transaction Call: " + url.Split('?')[0]);
            JsonValue json = await FetchPostFromAPI(url, dict);
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // send invitations to a list of e-mail addresses
        public static async Task<JsonValue> SendInvites(string emails_json, string tok)
        {
            string url = WebApi.base_url + "talnetra_send_invitations.php?emails=" + WebUtility.UrlEncode(emails_json) + "&jwt=" + tok;
            System.Console.WriteLine("Trying to call " + url.Split('?')[0]);
            JsonValue json = await FetchFromAPI(url);
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // check or save the PIN of a user
        public static async Task<JsonValue> AttemptPIN(string pin, string tok)
        {
            string url = WebApi.base_url + "talnetra_save_pin.php?jwt=" + tok;
            // The PIN goes in the POST body through FetchFromAPI's form branch, keeping it out of
            // the URL; only the token is in the query.
            JsonValue json = await FetchFromAPI(url, new System.Collections.Generic.Dictionary<string, string> { { "pin", pin } });
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // log a user in with e-mail, password and device id
        public static async Task<JsonValue> AttemptLogin(string email, string password, string imei)
        {
            // Email and device id go in the query string and the password in the POST body.
            string url = WebApi.base_url + "talnetra_login.php?email=" + WebUtility.UrlEncode(email) + "&pid=" + WebUtility.UrlEncode(imei);
            JsonValue json = await FetchFromAPI(url, new System.Collections.Generic.Dictionary<string, string> { { "pass", password } });
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // log a user in on a device with e-mail, password, device id and PIN
        public static async Task<JsonValue> AttemptLoginDevice(string email, string password, string imei, string pin)
        {
            string url = WebApi.base_url + "talnetra_login_device.php?email=" + WebUtility.UrlEncode(email) + "&pid=" + imei;
            JsonValue json = await FetchFromAPI(url, new System.Collections.Generic.Dictionary<string, string> { { "pass", password }, { "pin", pin } });
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // build a url encoded query string from a dictionary
        public static string QueryString(System.Collections.Generic.Dictionary<string, string> dict)
        {
            // Values are URL-encoded but keys are not, and pairs follow dictionary enumeration
            // order; e.g. {jwt: "a b", salt: "x&y"} gives "jwt=a+b&salt=x%26y".
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, string> kv in dict)
            {
                parts.Add(kv.Key + "=" + WebUtility.UrlEncode(kv.Value));
            }
            return string.Join("&", parts);
        }

        // submit wallet QR code setup data to the API
        public static async Task<JsonValue> TalnetraSendQRCode(string tok, string wpwd, string salt)
        {
            // Unlike the GET helpers, the token travels in the POST body together with the other
            // two fields.
            string url = WebApi.base_url + "talnetra_send_qrcode.php";
            System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
            dict.Add("jwt", tok);
            dict.Add("wpd", wpwd);
            dict.Add("salt", salt);
            JsonValue json = await FetchPostFromAPI(url, dict);
            System.Console.WriteLine(json.ToString());
            return json;
        }

        // attempt a blockchain wallet restore by sending the output of a wallet file/manually entered seed data (hash)
        // via HTTP POST to the API
        public static async Task<JsonValue> RallaBexRestore(string tok, string hash, string salt)
        {
            string url = WebApi.base_url + "talnetra_wallet_restore.php";
            System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
            dict.Add("jwt", tok);
            dict.Add("hash", hash);
            dict.Add("salt", salt);
            JsonValue json = await FetchPostFromAPI(url, dict);
            System.Console.WriteLine(json.ToString());
            return json;
        }


        // generic post data to API function
        private static async Task<JsonValue> FetchPostFromAPI(string url, System.Collections.Generic.Dictionary<string, string> arr = null)
        {
            // ContentLength counts characters, which matches the UTF-8 bytes written only because
            // QueryString's output is all ASCII after encoding.
            string data = arr != null ? QueryString(arr) : "";
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new System.Uri(url));
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentLength = data.Length;
            if (arr != null)
            {
                using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(data);
                }
            }
            else
            {
                // With no fields, an empty POST is sent and no request stream is opened.
                httpWebRequest.ContentLength = 0;
            }
            using (System.Net.WebResponse response = await httpWebRequest.GetResponseAsync())
            {
                using (System.IO.Stream stream = response.GetResponseStream())
                {
                    // JsonValue.Load reads synchronously, so it runs on the thread pool; a
                    // non-JSON body throws to the caller.
                    JsonValue jsonDoc = await Task.Run(() => JsonValue.Load(stream));
                    System.Console.Out.WriteLine("Response: {0}", jsonDoc.ToString());
                    return jsonDoc;
                }
            }
        }

        // generic fetch data from API function; the fields in arr, if any, are posted in the body
        private static async Task<JsonValue> FetchFromAPI(string url, System.Collections.Generic.Dictionary<string, string> arr = null)
        {
            // Sends a GET when arr is null and otherwise POSTs arr as form fields, with a
            // 120-second timeout. Any exception, including HTTP errors and unparsable bodies,
            // yields an empty JSON object, so callers tell failure apart only by Count being 0 or
            // keys being missing.
            try
            {
                System.Console.WriteLine(url.Split('?')[0]);
                SecureHttpClient.SecureHttpClientHandler httph = new SecureHttpClient.SecureHttpClientHandler();
                using HttpClient client = new HttpClient(httph);
                client.Timeout = TimeSpan.FromSeconds(120);
                // ConfigureAwait(false) lets the continuations run off the caller's context, such
                // as the UI thread.
                string content = arr == null ? await client.GetStringAsync(url).ConfigureAwait(continueOnCapturedContext: false)
                    : await (await client.PostAsync(url, new FormUrlEncodedContent(arr)).ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false);
                JsonValue json = JsonValue.Parse(content);
                System.Console.Out.WriteLine("Response: {0}", json.ToString());

                return json;
            }
            catch (System.Exception)
            {
                return JsonValue.Parse("{}");
            }

        }

        // generic post containing data, and return results, function
        public static async Task<JsonValue> FetchComplex(string url, string headers, string data)
        {
            // headers must be a single "Name: value" line for Headers.Add(string), and data must
            // be ASCII for ContentLength, which counts characters, to match the bytes written.
            // Errors propagate to the caller.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new System.Uri(url));
            httpWebRequest.Headers.Add(headers);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentLength = data.Length;
            using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(data);
            }
            using (System.Net.WebResponse response = await httpWebRequest.GetResponseAsync())
            {
                using (System.IO.Stream stream = response.GetResponseStream())
                {
                    JsonValue jsonDoc = await Task.Run(() => JsonValue.Load(stream));
                    System.Console.Out.WriteLine("Response: {0}", jsonDoc.ToString());
                    return jsonDoc;
                }
            }
        }


    }
}
