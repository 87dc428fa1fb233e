// Stand-in for the Xamarin.Firebase.Iid package: the device issues the instance token (its `token`
// command sets Token, then calls OnTokenRefresh on the app's service).
using Android.App;

namespace Firebase.Iid {
	public class FirebaseInstanceId {
		public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();
		public string Token { get; set; }
	}

	public class FirebaseInstanceIdService : Service {
		public virtual void OnTokenRefresh() {
		}
	}
}
