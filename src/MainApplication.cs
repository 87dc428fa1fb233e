/*
 * Android application class that registers itself for activity lifecycle callbacks, runs the
 * shared app initialization and subscribes to push notifications. On each notification it takes
 * the first data value, decrypts the user token kept in default shared preferences, saves the
 * notification through the web API with that token, then shows the value in a snackbar. The
 * create, start and resume callbacks record the activity as the current one for the
 * CrossCurrentActivity plugin. Public fields hold transfer state shared between activities.
 */
using System;

using Android.Runtime;
using Android.OS;
using Android.Content;
using Android.App;
using Plugin.PushNotification;
using Android.Support.Design.Widget;
using System.Net.Http;
using System.Net.Http.Headers;
using RallaBex.Droid.Helpers;
using Firebase.Iid;
using RallaBex.Helpers;
using Android.Preferences;

namespace RallaBex.Droid
{
    [Application]
    public class MainApplication : Android.App.Application , Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// These string fields start empty rather than null.
        /// </summary>
        public string temp_amount = "";
        public string temp_to_wallet = "";
        public string recipient_txt = "";
        public string recipient_wally = "";
        public string transfer_type = "";

        public double transfer_amount;
        public Activity cur_transfer_act;
        public Activity cur_validate_act;
        /// <summary>
        /// Passes the JNI handle and ownership to the base class; the Android runtime builds the
        /// application object through this constructor.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership transer):base(handle,transer)
        {
        }


        public override void OnCreate()
        {
            base.OnCreate();
            // Registering here makes the lifecycle callbacks below run for every activity in the
            // process.
            RegisterActivityLifecycleCallbacks(this);
            App.Initialize();

            var SDK_INT = Build.VERSION.SdkInt;
            var options = new Firebase.FirebaseOptions.Builder()
             .SetApplicationId("YOUR_FIREBASE_APP_ID")
             .SetApiKey("YOUR_FIREBASE_API_KEY")   // Required for Auth.
             .SetDatabaseUrl("YOUR_FIREBASE_DATABASE_URL")   // Required for RTDB.
             .SetStorageBucket("YOUR_FIREBASE_STORAGE_BUCKET")    // Required for Storage.
             .SetGcmSenderId("YOUR_GCM_SENDER_ID")
             .Build();
            
            PushNotificationManager.Initialize(this, false);
            CrossPushNotification.Current.OnNotificationReceived += async (s, p) =>{
              
                var items = p.Data.Values.GetEnumerator();
                // MoveNext must come before Current is read, so only the first value in the
                // notification data is used.
                items.MoveNext();
                ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
                // An empty string is the default when no token has been stored.
                String token_number = prefs.GetString("user_token", "");
                BouncyCastleHashing bch = new BouncyCastleHashing();
                // The token is kept encrypted in preferences and is decrypted before the web call.
                token_number = bch.Decrypt(token_number, BouncyCastleHashing.salt_and_pepper);
                await WebApi.SaveNotification(token_number, items.Current.ToString(),"1");
                ToastMaker.MakeSnack(items.Current.ToString()).Show();
            };
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            // Undoes the registration made in OnCreate.
            UnregisterActivityLifecycleCallbacks(this);
          
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            // Setting the current activity on create, start and resume keeps the plugin pointing
            // at the activity in front.
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityDestroyed(Activity activity)
        {

        }

        public void OnActivityPaused(Activity activity)
        {

        }

        public void OnActivityResumed(Activity activity)
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {

        }

        public void OnActivityStarted(Activity activity)
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Activity activity)
        {

        }
    }
}
