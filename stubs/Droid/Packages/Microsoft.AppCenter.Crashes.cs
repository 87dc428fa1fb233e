// Stand-in for the Microsoft.AppCenter.Crashes package: a tracked error prints one line.
using System;
using Android.App;

namespace Microsoft.AppCenter.Crashes {
	public static class Crashes {
		public static void TrackError(Exception exception) {
			Host.Print("[appcenter] " + exception.GetType().Name + ": " + exception.Message);
		}
	}
}
