// Stand-in for Mono.Android's Android.Content (Context, Intent, dialog interfaces, shared
// preferences), Android.Content.Res (Resources read from the app's Resources/values/*.xml) and
// Android.Preferences (preferences kept as JSON in the device's data folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Telephony;
using Android.Util;

namespace Android.Content {
	public abstract class Context : Java.Lang.Object {
		public const string TelephonyService = "phone";

		public Context ApplicationContext => Application.Context;
		public virtual Resources Resources => Resources.App;

		public void StartActivity(Intent intent) {
			Host.Post(() => Host.Launch(intent));
		}

		public Java.Lang.Object GetSystemService(string name) {
			// Any name but "phone" gives null in this stub, unlike Android, which hands out many
			// other system services.
			return name == TelephonyService ? new TelephonyManager() : null;
		}

		/// <summary>
		/// A permission counts as granted once the manifest declares it, unlike Android from API 23
		/// on, where dangerous ones such as Camera also need the user's grant.
		/// </summary>
		public Permission CheckSelfPermission(string permission) {
			return Host.Declared(permission) ? Permission.Granted : Permission.Denied;
		}
	}

	[Flags]
	public enum ActivityFlags {
		ClearTask = 0x8000,
		BroughtToFront = 0x400000,
		ClearTop = 0x4000000,
		NewTask = 0x10000000,
		SingleTop = 0x20000000,
		NoHistory = 0x40000000
	}

	public class Intent : Java.Lang.Object {
		public Intent(Context context, Type type) {
			Type = type;
		}

		internal Type Type { get; }
		internal ActivityFlags Flags { get; private set; }

		public Intent AddFlags(ActivityFlags flags) {
			Flags |= flags;
			return this;
		}
	}

	public interface IDialogInterface {
	}

	public interface IDialogInterfaceOnShowListener {
		void OnShow(IDialogInterface dialog);
	}

	public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

	public class DialogClickEventArgs : EventArgs {
		public DialogClickEventArgs(int which) {
			Which = which;
		}

		public int Which { get; }
	}

	public interface ISharedPreferences {
		string GetString(string key, string defValue);
		int GetInt(string key, int defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor {
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor Remove(string key);
		ISharedPreferencesEditor Clear();
		void Apply();
		bool Commit();
	}
}

namespace Android.Content.Res {
	public class Resources : Java.Lang.Object {
		static Resources app;
		internal static Resources App => app ??= new Resources();
		readonly Dictionary<string, string> strings = new Dictionary<string, string>();
		readonly Dictionary<string, string[]> arrays = new Dictionary<string, string[]>();

		Resources() {
			string dir = Path.Combine(AppContext.BaseDirectory, "Resources", "values");
			if(!Directory.Exists(dir)) return;
			var files = Directory.GetFiles(dir, "*.xml").Select(XDocument.Load).ToList();
			foreach(XElement e in files.SelectMany(d => d.Root.Elements("string"))) strings[(string)e.Attribute("name")] = Unescape(e.Value);
			foreach(XElement e in files.SelectMany(d => d.Root.Elements("string-array"))) arrays[(string)e.Attribute("name")] = e.Elements("item").Select(i => Value(Unescape(i.Value))).ToArray();
		}

		public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

		public string GetString(int id) {
			return Find(strings, "String", id);
		}

		public string[] GetTextArray(int id) {
			return Find(arrays, "Array", id);
		}

		// A layout attribute's text: a literal or a @string/NAME reference.
		internal string Value(string text) {
			if(text == null || !text.StartsWith("@string/")) return text;
			return strings.TryGetValue(text.Substring(8), out string s) ? s : throw new NotFoundException(text);
		}

		static T Find<T>(Dictionary<string, T> table, string kind, int id) {
			string name = Host.NameOf(kind, id);
			return name != null && table.TryGetValue(name, out T value) ? value : throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
		}

		static string Unescape(string s) {
			return s.Trim().Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"");
		}

		public class NotFoundException : Exception {
			public NotFoundException(string message) : base(message) {
			}
		}
	}
}

namespace Android.Preferences {
	using Android.Content;

	public static class PreferenceManager {
		static Prefs prefs;

		public static ISharedPreferences GetDefaultSharedPreferences(Context context) {
			lock(typeof(PreferenceManager)) return prefs ??= new Prefs(Path.Combine(Host.DataDir, "shared_prefs.json"));
		}

		class Prefs : ISharedPreferences {
			readonly string file;
			readonly Dictionary<string, object> values = new Dictionary<string, object>();

			internal Prefs(string file) {
				this.file = file;
				if(!File.Exists(file)) return;
				foreach(JsonProperty p in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
					values[p.Name] = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt32() : p.Value.GetString();
			}

			public string GetString(string key, string defValue) {
				// A key that holds an int gives defValue in this stub, unlike Android, which
				// throws a ClassCastException; GetInt on a string behaves the same way.
				lock(values) return values.TryGetValue(key, out object v) && v is string s ? s : defValue;
			}

			public int GetInt(string key, int defValue) {
				lock(values) return values.TryGetValue(key, out object v) && v is int i ? i : defValue;
			}

			public ISharedPreferencesEditor Edit() {
				return new Editor(this);
			}

			class Editor : ISharedPreferencesEditor {
				readonly Prefs prefs;
				readonly Dictionary<string, object> changes = new Dictionary<string, object>();
				bool clear;

				internal Editor(Prefs prefs) {
					this.prefs = prefs;
				}

				public ISharedPreferencesEditor PutString(string key, string value) {
					changes[key] = value;
					return this;
				}

				public ISharedPreferencesEditor PutInt(string key, int value) {
					changes[key] = value;
					return this;
				}

				public ISharedPreferencesEditor Remove(string key) {
					changes[key] = null;
					return this;
				}

				public ISharedPreferencesEditor Clear() {
					clear = true;
					return this;
				}

				/// <summary>
				/// This writes the file at once on the calling thread, unlike Android, whose Apply
				/// writes to disk in the background.
				/// </summary>
				public void Apply() {
					Commit();
				}

				// Android's order: a Clear() first, then the puts and removes.
				public bool Commit() {
					lock(prefs.values) {
						if(clear) prefs.values.Clear();
						foreach(var c in changes) {
							if(c.Value == null) prefs.values.Remove(c.Key);
							else prefs.values[c.Key] = c.Value;
						}
						clear = false;
						changes.Clear();
						Directory.CreateDirectory(Path.GetDirectoryName(prefs.file));
						File.WriteAllText(prefs.file, JsonSerializer.Serialize(prefs.values));
					}
					return true;
				}
			}
		}
	}
}
