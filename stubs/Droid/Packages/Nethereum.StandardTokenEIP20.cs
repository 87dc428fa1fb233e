// Stand-in for the Nethereum.StandardTokenEIP20 package: StandardTokenService, an ERC20 token
// contract reached through Nethereum.Contracts.
using System.Threading.Tasks;
using Nethereum.Contracts;
using Nethereum.Hex.HexTypes;

namespace Nethereum.StandardTokenEIP20 {
	public class StandardTokenService {
		/// <summary>
		/// The ABI here has only balanceOf, transfer and Transfer, unlike the package's full ERC20
		/// ABI with approve, allowance and totalSupply.
		/// </summary>
		const string Abi = "[{\"constant\":true,\"inputs\":[{\"name\":\"_owner\",\"type\":\"address\"}],\"name\":\"balanceOf\",\"outputs\":[{\"name\":\"balance\",\"type\":\"uint256\"}],\"type\":\"function\"},"
			+ "{\"constant\":false,\"inputs\":[{\"name\":\"_to\",\"type\":\"address\"},{\"name\":\"_value\",\"type\":\"uint256\"}],\"name\":\"transfer\",\"outputs\":[{\"name\":\"success\",\"type\":\"bool\"}],\"type\":\"function\"},"
			+ "{\"anonymous\":false,\"inputs\":[{\"indexed\":true,\"name\":\"_from\",\"type\":\"address\"},{\"indexed\":true,\"name\":\"_to\",\"type\":\"address\"},{\"indexed\":false,\"name\":\"_value\",\"type\":\"uint256\"}],\"name\":\"Transfer\",\"type\":\"event\"}]";
		readonly Contract contract;

		public StandardTokenService(Web3.Web3 web3, string address) {
			contract = web3.Eth.GetContract(Abi, address);
		}

		public Event GetTransferEvent() {
			return contract.GetEvent("Transfer");
		}

		public Task<T> GetBalanceOfAsync<T>(string address) {
			return contract.GetFunction("balanceOf").CallAsync<T>(address);
		}

		public Task<string> TransferAsync<T>(string addressFrom, string addressTo, T value, HexBigInteger gas) {
			return contract.GetFunction("transfer").SendTransactionAsync(addressFrom, gas, null, addressTo, value);
		}
	}
}
