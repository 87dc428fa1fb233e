/*
 * When Firebase issues a new instance-ID token, this reads the stored user token from default
 * shared preferences, decrypts it when one exists, and sends the refreshed Firebase token together
 * with that user token to the web API.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Util;
using Firebase.Iid;
using RallaBex.Helpers;
using Plugin.PushNotification;

namespace RallaBex.Droid
{
	[Service]
	[IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
	public class MyFirebaseIIDService : FirebaseInstanceIdService
	{
		const string TAG = "MyFirebaseIIDService";
		public async override void OnTokenRefresh()
		{
			Android.Content.ISharedPreferences prefsMain = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
			var user_tok = prefsMain.GetString("user_token", "");
			// An empty preference means no user token is stored, so it is sent as an empty string
			// instead of being decrypted.
			if (user_tok != "")
			{
				BouncyCastleHashing pc = new BouncyCastleHashing();
				user_tok = pc.Decrypt(user_tok, BouncyCastleHashing.salt_and_pepper);
			}

			String refreshedToken = FirebaseInstanceId.Instance.Token;
			Log.Debug(TAG, "Refreshed token: " + refreshedToken);

			await WebApi.SaveAPNToken(refreshedToken, user_tok);


		}

	}
}
