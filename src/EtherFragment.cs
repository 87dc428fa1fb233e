using System.Json;
using System.Threading.Tasks;
using Android.OS;
using RallaBex.Helpers;

namespace RallaBex.Droid
{
    /// <summary>
    /// OnChainFragment's twin for the wallet's ether transfers; values are shown in ETH.
    /// </summary>
    public class EtherFragment : OnChainFragment
    {
        public static new EtherFragment NewInstance() =>
            new EtherFragment { Arguments = new Bundle() };

        protected override string Unit => " ETH";

        protected override Task<JsonValue> FetchTransactions(string wally) => WebApi.EtherscanEthTransactions(wally);
    }
}
