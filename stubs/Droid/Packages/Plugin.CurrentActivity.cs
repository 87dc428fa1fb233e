// Stand-in for the Plugin.CurrentActivity package: the activity that the app last marked as current.
using Android.App;

namespace Plugin.CurrentActivity {
	public class CrossCurrentActivity {
		public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();
		public Activity Activity { get; set; }
	}
}
