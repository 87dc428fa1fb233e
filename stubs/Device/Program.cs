// The stand-in phone: starts the app the way Android does (its [Application], then its MainLauncher
// activity) and reads commands from standard input, one a line, printing what a user would see.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;
using Firebase.Iid;
using Passcode.Google;
using Plugin.Clipboard;
using Plugin.PushNotification;
using ZXing.Mobile;

static class Program {
	const string AppAssembly = "RallaBex.Droid";
	static Assembly app;
	// Where the printed lines of the last command (not a wait) begin.
	static int mark;

	static int Main(string[] args) {
		for(int i = 0; i < args.Length; i++) {
			if(args[i] == "--data" && i + 1 < args.Length) Host.DataDir = args[++i];
			else if(args[i] == "--build" && i + 1 < args.Length && args[i + 1].Contains('=')) {
				string[] kv = args[++i].Split('=', 2);
				Host.BuildValues[kv[0]] = kv[1];
			} else {
				Console.Error.WriteLine("usage: Device [--data DIR] [--build KEY=VALUE]...");
				return 2;
			}
		}
		Host.DataDir = Path.GetFullPath(Host.DataDir);
		Console.SetOut(new AppConsole());
		Directory.CreateDirectory(Host.DataDir);
		AppDomain.CurrentDomain.UnhandledException += (s, e) => Host.Crash((Exception)e.ExceptionObject);
		app = Assembly.Load(AppAssembly);
		Host.LoadResources(app);
		Host.StartLoop();
		Host.Send(Start);
		string line;
		while((line = Console.In.ReadLine()) != null) {
			line = line.Trim();
			if(line == "" || line.StartsWith("#")) continue;
			if(line == "quit") break;
			string[] words = line.Split(' ', 2);
			string arg = words.Length > 1 ? words[1] : "";
			if(words[0] == "wait") Wait(arg);
			else {
				mark = Host.LineCount;
				Host.Send(() => Run(words[0], arg));
			}
		}
		Host.Send(() => { });
		return 0;
	}

	static void Start() {
		Type appType = app.GetTypes().First(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
		var application = (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
		Application.Context = application;
		application.OnCreate();
		Type main = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
		Host.Launch(new Intent(application, main).AddFlags(ActivityFlags.NewTask));
	}

	static void Run(string command, string arg) {
		string[] args = arg.Split(' ', 2);
		Activity act = Host.Current;
		switch(command) {
		case "screen":
			Console.Out.WriteLine(Screen());
			break;
		case "type":
			View field = Find(args[0]);
			if(field == null) break;
			if(!(field is TextView text)) Host.Print("[error] " + args[0] + " is not a text field");
			else if(!text.Enabled) Host.Print("[type] " + args[0] + " is disabled");
			else text.Text = args.Length > 1 ? args[1] : "";
			break;
		case "tap":
		case "check":
			View view = Find(arg);
			if(view == null) break;
			if(command == "check" && !(view is CompoundButton)) Host.Print("[error] " + arg + " is not a check box, switch or radio button");
			else if(!view.Enabled) Host.Print("[" + command + "] " + arg + " is disabled");
			else view.PerformClick();
			break;
		case "item":
			View listView = Find(args[0]);
			if(listView == null) break;
			if(!(listView is ListView list)) Host.Print("[error] " + args[0] + " is not a list");
			else if(int.TryParse(args.ElementAtOrDefault(1), out int n) && n >= 0 && n < list.RowCount) list.ClickItem(n);
			else Host.Print("[error] no row " + args.ElementAtOrDefault(1) + " in " + args[0]);
			break;
		case "tab":
			ViewPager pager = act == null ? null : Host.Shown(act.Decor).OfType<ViewPager>().FirstOrDefault();
			if(pager == null) Host.Print("[error] no pager");
			else if(int.TryParse(arg, out int tab) && tab >= 0 && tab < (pager.Adapter?.Count ?? 0)) pager.Select(tab);
			else Host.Print("[error] no tab " + arg);
			break;
		case "pin":
			if(PasscodeManager.Shown == null) Host.Print("[error] no PIN pad");
			else PasscodeManager.Shown.Enter(arg);
			break;
		case "scan":
			if(MobileBarcodeScanner.Pending == null) Host.Print("[error] no scanner waiting");
			else MobileBarcodeScanner.Pending.Complete(arg == "cancel" ? "cancel" : Path.GetFullPath(arg));
			break;
		case "push":
			PushNotificationManager.Receive(arg);
			break;
		case "token":
			// The token is set by hand and every service filtered for the instance-ID event is
			// created anew and told to refresh, where Firebase itself chooses when a token
			// changes.
			FirebaseInstanceId.Instance.Token = arg;
			foreach(Type t in app.GetTypes().Where(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains("com.google.firebase.INSTANCE_ID_EVENT")))) {
				var service = (FirebaseInstanceIdService)Activator.CreateInstance(t);
				service.OnCreate();
				service.OnTokenRefresh();
			}
			break;
		case "back":
			act?.OnBackPressed();
			break;
		case "home":
			Host.Background = true;
			if(act != null) Host.Move(act, 1);
			break;
		case "open":
			Host.Background = false;
			if(act != null) Host.Move(act, 3);
			break;
		case "clipboard":
			Host.Print("[clipboard] " + CrossClipboard.Current.GetText());
			break;
		default:
			Host.Print("[error] unknown command " + command);
			break;
		}
	}

	// The topmost visible view with that id: the overlays (last added first), the snackbar, the content.
	static View Find(string idName) {
		int id = Host.IdOf("Id", idName);
		Activity act = Host.Current;
		View found = null;
		if(id != 0 && act != null) {
			lock(Host.Tree) {
				var layers = act.Decor.Children.Skip(1).Reverse().Append(act.Snackbar).Append(act.Decor.Children.FirstOrDefault()).Where(v => v != null);
				found = layers.SelectMany(Host.Shown).FirstOrDefault(v => v.Id == id);
			}
		}
		if(found == null) Host.Print("[error] no view " + idName);
		return found;
	}

	static string Screen() {
		var sb = new StringBuilder();
		Activity act = Host.Current;
		if(act == null) sb.AppendLine("activity: none");
		else {
			string state = Host.Background ? " (in background)" : act.State < 3 ? " (paused)" : "";
			sb.AppendLine("activity: " + act.GetType().Name + " \"" + Host.Label(act) + "\"" + state);
			lock(Host.Tree) {
				View content = act.Decor.Children.FirstOrDefault();
				foreach(View v in content == null ? Enumerable.Empty<View>() : Host.Shown(content)) {
					string id = Host.NameOf("Id", v.Id);
					if(id != null) sb.AppendLine("  " + id + ": " + v.Describe());
					else if(v is TextView t && t.Text != "") sb.AppendLine("  -: " + v.Describe());
				}
				string overlay = Host.OverlayText(act);
				if(overlay != null) sb.AppendLine("overlay: " + overlay);
				if(act.Snackbar != null) sb.AppendLine("snackbar: " + Host.TextOf(new[] { act.Snackbar }));
			}
		}
		if(PasscodeManager.Shown != null) sb.AppendLine(PasscodeManager.Shown.Describe());
		if(MobileBarcodeScanner.Pending != null) sb.AppendLine("scanner: waiting for a code");
		return sb.Append("--").ToString();
	}

	// Until a line printed since the last command, or the screen, shows the text; at most 60 s.
	static void Wait(string text) {
		DateTime end = DateTime.UtcNow.AddSeconds(60);
		while(DateTime.UtcNow < end) {
			if(Host.Printed(mark, text) || ScreenWithin(end).Contains(text)) {
				Host.Print("[wait] ok " + text);
				return;
			}
			Thread.Sleep(100);
		}
		Host.Print("[wait] timeout " + text);
	}

	static string ScreenWithin(DateTime end) {
		string screen = "";
		var done = new ManualResetEventSlim();
		Host.Post(() => { screen = Screen(); done.Set(); });
		TimeSpan left = end - DateTime.UtcNow;
		return done.Wait(left > TimeSpan.Zero ? left : TimeSpan.Zero) ? screen : "";
	}
}

// The app's own console lines (its requests and responses) are printed lines too, so `wait` sees them.
sealed class AppConsole : TextWriter {
	readonly StringBuilder line = new StringBuilder();

	public override Encoding Encoding => Encoding.UTF8;

	public override void Write(char value) {
		if(value == '\n') {
			Host.Print(line.ToString());
			line.Clear();
		} else if(value != '\r') line.Append(value);
	}
}
