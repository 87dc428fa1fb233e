// Stand-in for Mono.Android's small namespaces: Android.Runtime, Android.OS (Bundle, Build),
// Android.Manifest, Android.Resource (framework ids), Android.Util, Android.Graphics, Android.Text,
// Android.Telephony and Android.Content.PM.
using System;
using System.IO;
using Android.App;

namespace Android.Runtime {
	public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

	[AttributeUsage(AttributeTargets.Assembly)]
	public class ResourceDesignerAttribute : Attribute {
		public ResourceDesignerAttribute(string fullName) {
			FullName = fullName;
		}

		public string FullName { get; }
		public bool IsApplication { get; set; }
	}
}

namespace Android {
	public static class Manifest {
		public static class Permission {
			public const string Camera = "android.permission.CAMERA";
			public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
		}
	}

	public static class Resource {
		public static class Id {
			public const int Text1 = 0x01020014;
			public const int Text2 = 0x01020015;
		}

		public static class Layout {
			public const int SimpleListItem1 = 0x01090003;
			public const int TwoLineListItem = 0x01090009;
		}
	}
}

namespace Android.Content.PM {
	public enum Permission { Granted = 0, Denied = -1 }
	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

	[Flags]
	public enum ConfigChanges { KeyboardHidden = 0x20, Orientation = 0x80, ScreenSize = 0x400 }
}

namespace Android.OS {
	public class Bundle : Java.Lang.Object {
	}

	public enum BuildVersionCodes { M = 23, N = 24, O = 26, P = 28 }

	public static class Build {
		public static string Display => Android.App.Host.BuildValue("Display");
		public static string Hardware => Android.App.Host.BuildValue("Hardware");
		public static string Host => Android.App.Host.BuildValue("Host");
		public static string Manufacturer => Android.App.Host.BuildValue("Manufacturer");
		public static string Model => Android.App.Host.BuildValue("Model");
		public static string Radio => Android.App.Host.BuildValue("Radio");
		public static string Serial => Android.App.Host.BuildValue("Serial");

		public static class VERSION {
			public static BuildVersionCodes SdkInt => (BuildVersionCodes)int.Parse(Android.App.Host.BuildValue("SdkInt"));
		}
	}
}

namespace Android.Util {
	public interface IAttributeSet {
	}

	public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2 }

	public class DisplayMetrics : Java.Lang.Object {
		/// <summary>
		/// The screen is fixed at 1080 by 1920 pixels with a density of 3 in this stub, whatever
		/// the device, unlike Android, which reports the display's real metrics.
		/// </summary>
		public int WidthPixels = 1080;
		public int HeightPixels = 1920;
		public float Density = 3;
		public float ScaledDensity = 3;
	}

	public static class TypedValue {
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) {
			switch(unit) {
			case ComplexUnitType.Dip: return value * metrics.Density;
			case ComplexUnitType.Sp: return value * metrics.ScaledDensity;
			default: return value;
			}
		}
	}

	public static class Log {
		/// <summary>
		/// Writes "D/tag: msg" to standard error instead of logcat and returns 0, unlike Android,
		/// which returns the number of bytes written.
		/// </summary>
		public static int Debug(string tag, string msg) {
			Console.Error.WriteLine("D/" + tag + ": " + msg);
			return 0;
		}
	}
}

namespace Android.Graphics {
	public struct Color {
		public Color(uint argb) {
			Argb = argb;
		}

		public uint Argb { get; }
		public static Color Red => new Color(0xFFFF0000);
		public static Color DarkGreen => new Color(0xFF006400);
		public static Color DarkRed => new Color(0xFF8B0000);
		public static Color SlateGray => new Color(0xFF708090);
	}

	public class Bitmap : Java.Lang.Object {
		public Bitmap(byte[] png, int width, int height) {
			Png = png;
			Width = width;
			Height = height;
		}

		public byte[] Png { get; }
		public int Width { get; }
		public int Height { get; }
	}
}

namespace Android.Text {
	public class TextChangedEventArgs : EventArgs {
		public TextChangedEventArgs(string text) {
			Text = text;
		}

		public string Text { get; }
	}
}

namespace Android.Telephony {
	public class TelephonyManager : Java.Lang.Object {
		/// <summary>
		/// This stub has no READ_PHONE_STATE check, unlike Android, which throws a
		/// SecurityException without it. Without a set value it makes a random IMEI once and keeps
		/// it in the data folder.
		/// </summary>
		public string DeviceId {
			get {
				string id = Host.BuildValue("DeviceId");
				if(id != null) return id;
				string file = Path.Combine(Host.DataDir, "device_id");
				lock(typeof(TelephonyManager)) {
					if(!File.Exists(file)) File.WriteAllText(file, NewImei());
					return File.ReadAllText(file).Trim();
				}
			}
		}

		public string NetworkOperator => Host.BuildValue("NetworkOperator");
		public string NetworkOperatorName => Host.BuildValue("NetworkOperatorName");

		// An IMEI: 8-digit type allocation code, 6-digit serial, Luhn check digit.
		static string NewImei() {
			var rnd = new Random();
			string id = "35" + rnd.Next(100000, 999999) + rnd.Next(0, 999999).ToString("D6");
			int sum = 0;
			for(int i = 0; i < 14; i++) {
				int d = id[i] - '0';
				if(i % 2 == 1) d = d * 2 > 9 ? d * 2 - 9 : d * 2;
				sum += d;
			}
			return id + (10 - sum % 10) % 10;
		}
	}
}
