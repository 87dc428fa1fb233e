// Stand-in for Xamarin.Firebase.Common's Firebase.FirebaseOptions: the app builds its options and
// reads nothing back, and nothing here connects to Firebase.
namespace Firebase {
	public class FirebaseOptions {
		public class Builder {
			public Builder SetApplicationId(string applicationId) => this;
			public Builder SetApiKey(string apiKey) => this;
			public Builder SetDatabaseUrl(string databaseUrl) => this;
			public Builder SetStorageBucket(string storageBucket) => this;
			public Builder SetGcmSenderId(string gcmSenderId) => this;
			public FirebaseOptions Build() => new FirebaseOptions();
		}
	}
}
