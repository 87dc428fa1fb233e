// Stand-in for the Android system around the app: the one UI loop (with its SynchronizationContext),
// the activity back stack and lifecycle, the app's Resource ids, the manifest's permissions, the
// phone's Build values, and the event lines the device prints.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;

[assembly: InternalsVisibleTo("Device")]

namespace Android.App {
	public static class Host {
		public static string DataDir { get; set; } = Path.Combine(Path.GetTempPath(), "rallabex-device");

		// Every view tree change and every read of it for the screen take this lock.
		internal static readonly object Tree = new object();

		static readonly object output = new object();
		static readonly List<string> lines = new List<string>();
		static readonly TextWriter stdout = Console.Out;

		internal static int LineCount {
			get { lock(output) return lines.Count; }
		}

		internal static bool Printed(int from, string text) {
			lock(output) return lines.Skip(from).Any(l => l.Contains(text));
		}

		public static void Print(string line) {
			line = line.Replace("\r", "").Replace("\n", "\\n");
			// The console stream locks Console.Out while it writes, and the app's lines come in holding it: take it first.
			lock(Console.Out)
			lock(output) {
				lines.Add(line);
				stdout.WriteLine(line);
				stdout.Flush();
			}
		}

		internal static void Crash(Exception e) {
			Print("[crash] " + e.GetType().FullName + ": " + e.Message);
		}

		// The UI loop.
		static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		static Thread ui;
		internal static bool OnUiThread => Thread.CurrentThread == ui;

		public static void Post(Action action) {
			queue.Add(action);
		}

		internal static void StartLoop() {
			ui = new Thread(() => {
				SynchronizationContext.SetSynchronizationContext(new Loop());
				foreach(Action a in queue.GetConsumingEnumerable()) {
					try { a(); } catch(Exception e) { Crash(e); }
					try { ShowOverlayChange(); } catch(Exception e) { Crash(e); }
				}
			}) { IsBackground = true, Name = "main" };
			ui.Start();
		}

		// Runs the action on the UI loop and waits for it.
		internal static void Send(Action action) {
			using(var done = new ManualResetEventSlim()) {
				Post(() => { try { action(); } finally { done.Set(); } });
				done.Wait();
			}
		}

		class Loop : SynchronizationContext {
			public override void Post(SendOrPostCallback d, object state) {
				Host.Post(() => d(state));
			}

			public override void Send(SendOrPostCallback d, object state) {
				if(OnUiThread) d(state);
				else Host.Send(() => d(state));
			}

			public override SynchronizationContext CreateCopy() {
				return this;
			}
		}

		// The back stack, top last; touched on the UI loop only.
		internal static readonly List<Activity> Stack = new List<Activity>();
		internal static bool Background;

		public static Activity Current {
			get { lock(Stack) return Stack.LastOrDefault(); }
		}

		internal static void Launch(Intent intent) {
			Activity prev = Current;
			bool single = LaunchModeOf(intent.Type) == LaunchMode.SingleInstance;
			Activity act;
			lock(Stack) act = single ? Stack.FirstOrDefault(a => a.GetType() == intent.Type && !a.IsFinishing) : null;
			var cleared = new List<Activity>();
			if(intent.Flags.HasFlag(ActivityFlags.ClearTask) && intent.Flags.HasFlag(ActivityFlags.NewTask)) {
				lock(Stack) cleared = Stack.Where(a => a != act && LaunchModeOf(a.GetType()) != LaunchMode.SingleInstance).ToList();
				foreach(Activity a in cleared) a.IsFinishing = true;
			}
			if(prev != null && prev.State == 3) Move(prev, 2);
			if(act == null) act = (Activity)Activator.CreateInstance(intent.Type);
			act.Intent = intent;
			lock(Stack) {
				Stack.Remove(act);
				Stack.Add(act);
			}
			Move(act, Background ? 1 : 3);
			if(prev != null && prev != act) Move(prev, 1);
			foreach(Activity a in cleared) Destroy(a);
		}

		internal static void Finish(Activity act) {
			lock(Stack) {
				if(!Stack.Contains(act)) return;
			}
			if(act == Current) {
				Move(act, Math.Min(act.State, 2));
				lock(Stack) Stack.Remove(act);
				if(Current != null) Move(Current, Background ? 1 : 3);
			}
			Destroy(act);
			if(Current == null) Print("[app] closed");
		}

		static void Destroy(Activity act) {
			lock(Stack) Stack.Remove(act);
			Move(act, 0);
		}

		static readonly string[] up = { null, "created", "started", "resumed" };
		static readonly string[] down = { "destroyed", "stopped", "paused" };

		internal static void Move(Activity act, int to) {
			while(act.State != to) {
				int next = act.State < to ? act.State + 1 : act.State - 1;
				try { act.Step(next); } catch(Exception e) { Crash(e); }
				string word = next > act.State ? up[next] : down[next];
				act.State = next;
				Print("[activity] " + act.GetType().Name + " " + word);
			}
		}

		internal static string Label(Activity act) {
			return act.GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? act.GetType().Name;
		}

		static LaunchMode LaunchModeOf(Type type) {
			return type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
		}

		public static void PauseForScanner() {
			OnUi(() => { if(Current?.State == 3) Move(Current, 2); });
		}

		public static void ResumeFromScanner() {
			OnUi(() => { if(Current != null && !Background) Move(Current, 3); });
		}

		static void OnUi(Action action) {
			if(OnUiThread) action();
			else Post(action);
		}

		// The app's Resource class (found through its ResourceDesigner attribute): name <-> id.
		static readonly Dictionary<string, Dictionary<string, int>> ids = new Dictionary<string, Dictionary<string, int>>();

		internal static void LoadResources(Assembly app) {
			var attr = app.GetCustomAttribute<ResourceDesignerAttribute>();
			Type resource = app.GetType(attr.FullName, true);
			foreach(Type kind in resource.GetNestedTypes())
				ids[kind.Name] = kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)).ToDictionary(f => f.Name, f => (int)f.GetValue(null));
		}

		internal static int IdOf(string kind, string name) {
			return ids.TryGetValue(kind, out var table) && table.TryGetValue(name, out int id) ? id : 0;
		}

		internal static string NameOf(string kind, int id) {
			return ids.TryGetValue(kind, out var table) ? table.FirstOrDefault(p => p.Value == id).Key : null;
		}

		// Permissions: what the app's AndroidManifest.xml declares is granted.
		static HashSet<string> declared;

		internal static bool Declared(string permission) {
			if(declared == null) {
				string file = new[] { "Properties/AndroidManifest.xml", "AndroidManifest.xml" }.Select(f => Path.Combine(AppContext.BaseDirectory, f)).FirstOrDefault(File.Exists);
				XNamespace android = "http://schemas.android.com/apk/res/android";
				declared = file == null ? new HashSet<string>() : XDocument.Load(file).Root.Elements("uses-permission").Select(e => (string)e.Attribute(android + "name")).ToHashSet();
			}
			return declared.Contains(permission);
		}

		// Build and telephony values of an ordinary phone; the device's --build K=V changes them.
		internal static readonly Dictionary<string, string> BuildValues = new Dictionary<string, string> {
			{ "Display", "PQ3A.190801.002" }, { "Hardware", "blueline" }, { "Host", "abfarm742" },
			{ "Manufacturer", "Google" }, { "Model", "Pixel 3" }, { "Radio", "g845-00023-190318-B-5457439" },
			{ "Serial", "unknown" }, { "SdkInt", "28" }, { "NetworkOperator", "310410" }, { "NetworkOperatorName", "AT&T" }
		};

		internal static string BuildValue(string key) {
			return BuildValues.TryGetValue(key, out string v) ? v : null;
		}

		// An overlay (a view added on top of the content) prints a line when its text changes.
		static string lastOverlay;

		static void ShowOverlayChange() {
			string text = Current == null ? null : OverlayText(Current);
			if(text != lastOverlay && !string.IsNullOrEmpty(text)) Print("[overlay] " + text);
			lastOverlay = text;
		}

		internal static string OverlayText(Activity act) {
			lock(Tree) return TextOf(act.Decor.Children.Skip(1));
		}

		// The visible texts of some views, buttons as [id "text"].
		internal static string TextOf(IEnumerable<View> roots) {
			lock(Tree) {
				var parts = roots.SelectMany(Shown)
					.Select(v => v is Button b ? "[" + (NameOf("Id", b.Id) ?? "-") + " \"" + b.Text + "\"]" : v is TextView t && t.Text != "" ? t.Text : null)
					.Where(s => s != null).ToList();
				return parts.Count == 0 ? null : string.Join(" ", parts).Replace("\n", "\\n");
			}
		}

		// The visible views of a tree, parents before children.
		internal static IEnumerable<View> Shown(View view) {
			if(view.Visibility != ViewStates.Visible) yield break;
			yield return view;
			if(view is ViewGroup g)
				foreach(View c in g.ShownChildren.ToList())
					foreach(View v in Shown(c)) yield return v;
		}
	}
}
