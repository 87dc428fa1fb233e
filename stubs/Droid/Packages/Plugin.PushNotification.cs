// Stand-in for the Plugin.PushNotification package: a notification that the device's `push` command
// sends arrives on the UI loop with its text as the "body" data.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Plugin.PushNotification {
	public delegate void PushNotificationDataEventHandler(object source, PushNotificationDataEventArgs e);

	public class PushNotificationDataEventArgs : EventArgs {
		public PushNotificationDataEventArgs(IDictionary<string, object> data) {
			Data = data;
		}

		public IDictionary<string, object> Data { get; }
	}

	public class PushNotificationManager {
		public event PushNotificationDataEventHandler OnNotificationReceived;

		public static void Initialize(Context context, bool resetToken) {
		}

		public static void Receive(string text) {
			var data = new Dictionary<string, object> { { "body", text } };
			Host.Post(() => CrossPushNotification.Current.OnNotificationReceived?.Invoke(CrossPushNotification.Current, new PushNotificationDataEventArgs(data)));
		}
	}

	public static class CrossPushNotification {
		public static PushNotificationManager Current { get; } = new PushNotificationManager();
	}
}
