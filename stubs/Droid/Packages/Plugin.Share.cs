// Stand-in for the Plugin.Share package: opening the browser prints the address it shows.
using System;
using System.Threading.Tasks;
using Android.App;

namespace Plugin.Share {
	public class CrossShare {
		public static CrossShare Current { get; } = new CrossShare();

		public Task<bool> OpenBrowser(string url, object options = null) {
			if(!Uri.TryCreate(url, UriKind.Absolute, out _)) {
				Console.WriteLine("Unable to open browser: " + url);
				return Task.FromResult(false);
			}
			Host.Print("[browser] " + url);
			return Task.FromResult(true);
		}
	}
}
