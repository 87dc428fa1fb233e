// Stand-in for the Plugin.Clipboard package: the device's clipboard, read by its `clipboard` command.
using Android.App;

namespace Plugin.Clipboard {
	public class CrossClipboard {
		public static CrossClipboard Current { get; } = new CrossClipboard();
		string text = "";

		public void SetText(string text) {
			this.text = text;
			Host.Print("[clipboard] " + text);
		}

		public string GetText() {
			return text;
		}
	}
}
