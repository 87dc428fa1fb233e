using Android.OS;
using Android.Support.V7.App;
using Plugin.CurrentActivity;
using RallaBex.Droid.Helpers;

namespace RallaBex.Droid.Activities
{
    /// <summary>
    /// Base of every screen: sets the content view from LayoutResource, makes the toolbar the
    /// action bar, and asks for the PIN again when the app comes back from the background.
    /// </summary>
    public abstract class BaseActivity : AppCompatActivity
    {
        // Raised before a scan, whose screen pauses the activity without leaving the session.
        public static int sessions_paused = 0;
        // True until the session is left once; PinService checks the user's status only then.
        public static bool is_initial = true;
        static bool session_left = false;
        bool pause_in_session;

        public Android.Support.V7.Widget.Toolbar Toolbar { get; set; }

        protected abstract int LayoutResource { get; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(LayoutResource);
            Toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            if (Toolbar != null)
            {
                SetSupportActionBar(Toolbar);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            pause_in_session = sessions_paused > 0;
            if (pause_in_session)
            {
                sessions_paused--;
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            // Stopped while still the current screen: the whole app went to the background.
            if (!pause_in_session && !IsFinishing && CrossCurrentActivity.Current.Activity == this)
            {
                session_left = true;
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (session_left)
            {
                session_left = false;
                is_initial = false;
                PinService.LaunchPinPad(this);
            }
        }
    }
}
