// Stand-in for Mono.Android's Android.App: Application, Activity (its lifecycle run by Host),
// Service, Dialog/AlertDialog and the attributes that register them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App {
	[AttributeUsage(AttributeTargets.Class)]
	public class ApplicationAttribute : Attribute {
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ServiceAttribute : Attribute {
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class IntentFilterAttribute : Attribute {
		public IntentFilterAttribute(string[] actions) {
			Actions = actions;
		}

		public string[] Actions { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ActivityAttribute : Attribute {
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	public class Application : Context {
		readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

		/// <summary>
		/// Both arguments are ignored and no Java object is bound, unlike Xamarin, where this
		/// constructor wraps the given Java handle.
		/// </summary>
		public Application(IntPtr javaReference, JniHandleOwnership transfer) {
		}

		public static Android.Content.Context Context { get; internal set; }

		public virtual void OnCreate() {
		}

		public virtual void OnTerminate() {
		}

		public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) {
			lock(callbacks) callbacks.Add(callback);
		}

		public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) {
			lock(callbacks) callbacks.Remove(callback);
		}

		internal void Dispatch(Action<IActivityLifecycleCallbacks> call) {
			IActivityLifecycleCallbacks[] all;
			lock(callbacks) all = callbacks.ToArray();
			foreach(var c in all) call(c);
		}

		public interface IActivityLifecycleCallbacks {
			void OnActivityCreated(Activity activity, Bundle savedInstanceState);
			void OnActivityStarted(Activity activity);
			void OnActivityResumed(Activity activity);
			void OnActivityPaused(Activity activity);
			void OnActivityStopped(Activity activity);
			void OnActivitySaveInstanceState(Activity activity, Bundle outState);
			void OnActivityDestroyed(Activity activity);
		}
	}

	public abstract class Service : Context {
		public virtual void OnCreate() {
		}
	}

	public class Activity : Context {
		public Activity() {
			Decor = new FrameLayout(this);
			Window = new Window(Decor);
		}

		// The window's root: the content view first, then the views added on top of it.
		internal FrameLayout Decor { get; }
		// 0 none/destroyed, 1 created (or stopped), 2 started (or paused), 3 resumed.
		internal int State { get; set; }
		internal View Snackbar { get; set; }
		public Intent Intent { get; internal set; }
		public Window Window { get; }
		public LayoutInflater LayoutInflater => LayoutInflater.From(this);
		public Application Application => Android.App.Application.Context as Android.App.Application;
		public bool IsFinishing { get; internal set; }

		public void SetContentView(int layoutResID) {
			lock(Host.Tree) {
				foreach(View v in Decor.Children.ToList()) Decor.RemoveView(v);
			}
			LayoutInflater.Inflate(layoutResID, Decor, true);
		}

		public void AddContentView(View view, ViewGroup.LayoutParams @params) {
			view.LayoutParameters = @params;
			Decor.AddView(view);
		}

		public View FindViewById(int id) {
			return Decor.FindViewById(id);
		}

		public T FindViewById<T>(int id) where T : View {
			return (T)FindViewById(id);
		}

		public void RunOnUiThread(Action action) {
			if(Host.OnUiThread) action();
			else Host.Post(action);
		}

		public void Finish() {
			IsFinishing = true;
			Host.Post(() => Host.Finish(this));
		}

		/// <summary>
		/// Only prints the request; no prompt appears and no result comes back, unlike Android,
		/// which asks the user and calls OnRequestPermissionsResult.
		/// </summary>
		public void RequestPermissions(string[] permissions, int requestCode) {
			Host.Print("[permission] requested " + string.Join(", ", permissions));
		}

		public virtual void OnBackPressed() {
			Finish();
		}

		public virtual bool OnCreateOptionsMenu(IMenu menu) {
			return true;
		}

		public virtual bool OnOptionsItemSelected(IMenuItem item) {
			return false;
		}

		// Android's own onCreate etc. tell the Application's lifecycle callbacks.
		protected virtual void OnCreate(Bundle savedInstanceState) {
			Application?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
		}

		protected virtual void OnStart() {
			Application?.Dispatch(c => c.OnActivityStarted(this));
		}

		protected virtual void OnResume() {
			Application?.Dispatch(c => c.OnActivityResumed(this));
		}

		protected virtual void OnPause() {
			Application?.Dispatch(c => c.OnActivityPaused(this));
		}

		protected virtual void OnStop() {
			Application?.Dispatch(c => c.OnActivityStopped(this));
		}

		protected virtual void OnDestroy() {
			Application?.Dispatch(c => c.OnActivityDestroyed(this));
		}

		internal void Step(int to) {
			switch(to) {
			case 1: if(State == 0) OnCreate(null); else OnStop(); break;
			case 2: if(State == 1) OnStart(); else OnPause(); break;
			case 3: OnResume(); break;
			case 0: OnDestroy(); break;
			}
		}
	}

	public class Dialog : Java.Lang.Object, IDialogInterface {
		internal View View;

		public View FindViewById(int id) {
			return View?.FindViewById(id);
		}

		// Nothing in the app shows a dialog, so no show ever calls the listener.
		public void SetOnShowListener(IDialogInterfaceOnShowListener listener) {
		}
	}

	public class AlertDialog : Dialog {
		readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();

		public Button GetButton(int whichButton) {
			return buttons.TryGetValue(whichButton, out Button b) ? b : null;
		}

		public class Builder {
			readonly Context context;
			readonly List<(int which, int text, EventHandler<DialogClickEventArgs> handler)> buttons = new List<(int, int, EventHandler<DialogClickEventArgs>)>();
			View view;

			public Builder(Context context) {
				this.context = context;
			}

			public Builder SetView(View view) {
				this.view = view;
				return this;
			}

			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) {
				buttons.Add(((int)DialogButtonType.Positive, textId, handler));
				return this;
			}

			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) {
				buttons.Add(((int)DialogButtonType.Negative, textId, handler));
				return this;
			}

			/// <summary>
			/// The flag is ignored, unlike Android, where false keeps back presses and outside taps
			/// from closing the dialog.
			/// </summary>
			public Builder SetCancelable(bool cancelable) {
				return this;
			}

			public AlertDialog Create() {
				var dialog = new AlertDialog { View = view };
				foreach(var b in buttons) {
					var button = new Button(context) { Text = context.Resources.GetString(b.text) };
					// The handler runs but the dialog stays, unlike Android, where a tap on an
					// alert button also dismisses it.
					button.Click += (s, e) => b.handler?.Invoke(dialog, new DialogClickEventArgs(b.which));
					dialog.buttons[b.which] = button;
				}
				return dialog;
			}
		}
	}
}
