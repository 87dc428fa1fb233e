// Stand-in for the Android support libraries: AppCompat (AppCompatActivity, ActionBar, Toolbar),
// support-v4 (Fragment, DialogFragment, FragmentStatePagerAdapter, ViewPager) and design (TabLayout,
// Snackbar).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;

namespace Android.Support.V7.Widget {
	public class Toolbar : ViewGroup {
		public Toolbar(Context context) : base(context) {
		}

		internal string Title { get; set; }

		public override string Describe() {
			return base.Describe() + " \"" + Title + "\"";
		}
	}
}

namespace Android.Support.V7.App {
	public class ActionBar : Java.Lang.Object {
		/// <summary>
		/// Both methods do nothing in this stub, unlike Android, where they show and enable an up
		/// button.
		/// </summary>
		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) {
		}

		public void SetHomeButtonEnabled(bool enabled) {
		}
	}

	public class AppCompatActivity : FragmentActivity {
		public ActionBar SupportActionBar { get; private set; }

		// The toolbar shows the activity's label as its title.
		public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar) {
			toolbar.Title = Host.Label(this);
			SupportActionBar = new ActionBar();
		}
	}
}

namespace Android.Support.V4.App {
	public class FragmentManager : Java.Lang.Object {
	}

	public class FragmentActivity : Activity {
		public FragmentManager SupportFragmentManager { get; } = new FragmentManager();
	}

	public class Fragment : Java.Lang.Object {
		public Bundle Arguments { get; set; }
		public FragmentActivity Activity { get; internal set; }
		public Context Context => Activity;

		public virtual void OnCreate(Bundle savedInstanceState) {
		}

		public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
			return null;
		}

		public void StartActivity(Intent intent) {
			Activity.StartActivity(intent);
		}
	}

	public class DialogFragment : Fragment {
		public virtual Dialog OnCreateDialog(Bundle savedInstanceState) {
			return new Dialog();
		}
	}

	// Holds one fragment per page: InstantiateItem creates it (GetItem, OnCreate, OnCreateView into
	// the pager) the first time and gives the same fragment afterwards.
	public abstract class FragmentStatePagerAdapter : PagerAdapter {
		readonly Dictionary<int, Fragment> fragments = new Dictionary<int, Fragment>();

		protected FragmentStatePagerAdapter(FragmentManager fm) {
		}

		public abstract Fragment GetItem(int position);

		/// <summary>
		/// The fragment is created at once, and only OnCreate (with null) and OnCreateView run,
		/// unlike Android, which goes through a fragment transaction and the later lifecycle
		/// callbacks.
		/// </summary>
		public override Java.Lang.Object InstantiateItem(ViewGroup container, int position) {
			if(fragments.TryGetValue(position, out Fragment held)) return held;
			Fragment fragment = GetItem(position);
			if(fragment == null) return null;
			fragments[position] = fragment;
			fragment.Activity = container.Context as FragmentActivity;
			fragment.OnCreate(null);
			Android.Views.View view = fragment.OnCreateView(LayoutInflater.From(container.Context), container, null);
			if(view != null && container is ViewPager pager) pager.SetPage(position, view);
			return fragment;
		}
	}
}

namespace Android.Support.V4.View {
	public abstract class PagerAdapter : Java.Lang.Object {
		public const int PositionUnchanged = -1, PositionNone = -2;

		public abstract int Count { get; }

		public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) {
			return null;
		}

		public virtual int GetItemPosition(Java.Lang.Object @object) {
			return PositionUnchanged;
		}

		public abstract Java.Lang.Object InstantiateItem(ViewGroup container, int position);
	}

	// Shows the current page's view; setting the adapter instantiates every page.
	public class ViewPager : ViewGroup {
		readonly Dictionary<int, Android.Views.View> pages = new Dictionary<int, Android.Views.View>();
		PagerAdapter adapter;

		public ViewPager(Context context) : base(context) {
		}

		public PagerAdapter Adapter {
			get => adapter;
			set {
				adapter = value;
				// Every page is created as soon as the adapter is set, unlike Android, which
				// creates only the current page and those within OffscreenPageLimit.
				for(int i = 0; i < (value?.Count ?? 0); i++) value.InstantiateItem(this, i);
			}
		}

		public int OffscreenPageLimit { get; set; }
		/// <summary>
		/// Setting this raises no PageSelected in this stub, unlike Android's setCurrentItem; only
		/// Select raises it.
		/// </summary>
		public int CurrentItem { get; set; }
		public event EventHandler<PageSelectedEventArgs> PageSelected;

		internal void SetPage(int position, Android.Views.View view) {
			lock(Host.Tree) pages[position] = view;
			AddView(view);
		}

		internal override IEnumerable<Android.Views.View> ShownChildren => pages.TryGetValue(CurrentItem, out var page) ? new[] { page } : new Android.Views.View[0];

		internal void Select(int position) {
			CurrentItem = position;
			PageSelected?.Invoke(this, new PageSelectedEventArgs(position));
		}

		public class PageSelectedEventArgs : EventArgs {
			public PageSelectedEventArgs(int position) {
				Position = position;
			}

			public int Position { get; }
		}
	}
}

namespace Android.Support.Design.Widget {
	public class TabLayout : ViewGroup {
		ViewPager pager;
		string[] titles = new string[0];

		public TabLayout(Context context) : base(context) {
		}

		public void SetupWithViewPager(ViewPager viewPager) {
			pager = viewPager;
			titles = Enumerable.Range(0, pager.Adapter.Count).Select(i => pager.Adapter.GetPageTitleFormatted(i)?.ToString()).ToArray();
		}

		public override string Describe() {
			return base.Describe() + " " + string.Join(" ", titles.Select((t, i) => i == pager?.CurrentItem ? "[*" + i + " " + t + "]" : "[" + i + " " + t + "]"));
		}
	}

	// Shown at the bottom of the activity until its action is tapped.
	public class Snackbar : Java.Lang.Object {
		public const int LengthIndefinite = -2;
		public const int LengthShort = -1;
		public const int LengthLong = 0;
		Activity activity;
		readonly TextView text;
		readonly Button action;

		Snackbar(Android.Views.View parent) {
			Context context = parent.Context;
			activity = context as Activity;
			var layout = new LinearLayout(context);
			text = new TextView(context) { Id = Host.IdOf("Id", "snackbar_text") };
			action = new Button(context) { Id = Host.IdOf("Id", "snackbar_action"), Visibility = ViewStates.Gone };
			layout.AddView(text);
			layout.AddView(action);
			View = layout;
		}

		public Android.Views.View View { get; }

		/// <summary>
		/// The duration is ignored, so the bar stays until its action is tapped, unlike Android,
		/// which hides it after the short or long time.
		/// </summary>
		public static Snackbar Make(Android.Views.View view, string text, int duration) {
			var bar = new Snackbar(view);
			bar.text.Text = text;
			return bar;
		}

		public Snackbar SetAction(string text, Action<Android.Views.View> clickHandler) {
			action.Text = text;
			action.Visibility = ViewStates.Visible;
			action.Click += (s, e) => {
				clickHandler(action);
				if(activity?.Snackbar == View) activity.Snackbar = null;
			};
			return this;
		}

		public void Show() {
			activity ??= Host.Current;
			if(activity != null) activity.Snackbar = View;
			Host.Print("[snackbar] " + text.Text);
		}
	}
}
