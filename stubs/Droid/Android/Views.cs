// Stand-in for Mono.Android's Android.Views: View, ViewGroup and their layout parameters, Window,
// and LayoutInflater, which builds views from the app's Resources/layout/NAME.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace Android.Views {
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	[Flags]
	public enum GravityFlags { Center = 0x11 }

	public interface IMenu {
	}

	public interface IMenuItem {
	}

	public class View : Java.Lang.Object {
		float y;

		public View(Context context) {
			Context = context;
		}

		public View(Context context, IAttributeSet attrs) : this(context) {
		}

		public Context Context { get; }
		public int Id { get; set; }
		public ViewStates Visibility { get; set; }
		public bool Enabled { get; set; } = true;
		public ViewGroup Parent { get; internal set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
		public int Top { get; set; }
		// Nothing is measured here: a view is as high as its layout parameters say, else 0.
		public int Height => Math.Max(LayoutParameters?.Height ?? 0, 0);
		public event EventHandler Click;

		public virtual View FindViewById(int id) {
			return Id == id ? this : null;
		}

		public T FindViewById<T>(int id) where T : View {
			return (T)FindViewById(id);
		}

		public bool CallOnClick() {
			if(Click == null) return false;
			Click(this, EventArgs.Empty);
			return true;
		}

		// A user's tap.
		internal virtual void PerformClick() {
			CallOnClick();
		}

		/// <summary>
		/// Background color and padding are ignored in this stub, unlike Android, which draws them.
		/// </summary>
		public void SetBackgroundColor(Color color) {
		}

		public void SetPadding(int left, int top, int right, int bottom) {
		}

		public void SetY(float y) {
			this.y = y;
		}

		public float GetY() {
			return y;
		}

		/// <summary>
		/// This always returns true, unlike Android, which returns false when the view cannot take
		/// focus.
		/// </summary>
		public bool RequestFocus() {
			return true;
		}

		public void BringToFront() {
			Parent?.BringChildToFront(this);
		}

		// What the device's screen shows for this view after its id.
		public virtual string Describe() {
			return GetType().Name + (Enabled ? "" : " (disabled)");
		}
	}

	public class ViewGroup : View {
		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context) {
		}

		internal IReadOnlyList<View> Children => children;
		internal virtual IEnumerable<View> ShownChildren => children;

		public void AddView(View child) {
			lock(Host.Tree) {
				// A child that already has a parent is moved here, unlike Android, which throws an
				// IllegalStateException.
				child.Parent?.RemoveView(child);
				children.Add(child);
				child.Parent = this;
			}
		}

		public void RemoveView(View view) {
			lock(Host.Tree) {
				if(children.Remove(view)) view.Parent = null;
			}
		}

		internal void BringChildToFront(View child) {
			lock(Host.Tree) {
				if(children.Remove(child)) children.Add(child);
			}
		}

		public override View FindViewById(int id) {
			if(Id == id) return this;
			View[] all;
			lock(Host.Tree) all = children.ToArray();
			return all.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
		}

		public class LayoutParams : Java.Lang.Object {
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height) {
				Width = width;
				Height = height;
			}

			public LayoutParams(LayoutParams source) : this(source.Width, source.Height) {
			}

			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams {
			public MarginLayoutParams(int width, int height) : base(width, height) {
			}

			public MarginLayoutParams(LayoutParams source) : base(source) {
				if(source is MarginLayoutParams m) SetMargins(m.LeftMargin, m.TopMargin, m.RightMargin, m.BottomMargin);
			}

			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }

			public void SetMargins(int left, int top, int right, int bottom) {
				LeftMargin = left;
				TopMargin = top;
				RightMargin = right;
				BottomMargin = bottom;
			}
		}
	}

	public class Window : Java.Lang.Object {
		readonly View decor;

		internal Window(View decor) {
			this.decor = decor;
		}

		public View PeekDecorView() {
			return decor;
		}
	}

	public class LayoutInflater : Java.Lang.Object {
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
		static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
		readonly Context context;

		LayoutInflater(Context context) {
			this.context = context;
		}

		public static LayoutInflater From(Context context) {
			return new LayoutInflater(context);
		}

		public View Inflate(int resource, ViewGroup root) {
			return Inflate(resource, root, root != null);
		}

		public View Inflate(int resource, ViewGroup root, bool attachToRoot) {
			View view;
			if(resource == Android.Resource.Layout.SimpleListItem1) {
				view = new TextView(context) { Id = Android.Resource.Id.Text1 };
			} else if(resource == Android.Resource.Layout.TwoLineListItem) {
				var two = new LinearLayout(context);
				two.AddView(new TextView(context) { Id = Android.Resource.Id.Text1 });
				two.AddView(new TextView(context) { Id = Android.Resource.Id.Text2 });
				view = two;
			} else {
				string name = Host.NameOf("Layout", resource) ?? throw new Resources.NotFoundException("Resource ID #0x" + resource.ToString("x"));
				view = Build(XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "layout", name + ".xml")).Root);
			}
			// With a root but attachToRoot false, the root's layout parameters are not applied to
			// the view, unlike Android.
			if(root == null || !attachToRoot) return view;
			root.AddView(view);
			return root;
		}

		View Build(XElement e) {
			Type type = TypeOf(e.Name.LocalName);
			ConstructorInfo withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
			View view = (View)(withAttrs != null ? withAttrs.Invoke(new object[] { context, null }) : Activator.CreateInstance(type, context));
			Resources res = context.Resources;
			foreach(XAttribute a in e.Attributes().Where(a => a.Name.Namespace == android)) {
				// Only these six attributes are read. Layout sizes, margins and the rest are
				// ignored, so each view keeps its default parameters and its Height is 0.
				switch(a.Name.LocalName) {
				case "id": view.Id = Host.IdOf("Id", a.Value.Substring(a.Value.IndexOf('/') + 1)); break;
				case "text": ((TextView)view).Text = res.Value(a.Value); break;
				case "hint": ((TextView)view).Hint = res.Value(a.Value); break;
				case "checked": ((CompoundButton)view).Checked = a.Value == "true"; break;
				case "enabled": view.Enabled = a.Value != "false"; break;
				case "visibility": view.Visibility = a.Value == "gone" ? ViewStates.Gone : a.Value == "invisible" ? ViewStates.Invisible : ViewStates.Visible; break;
				}
			}
			foreach(XElement child in e.Elements()) ((ViewGroup)view).AddView(Build(child));
			return view;
		}

		// A plain tag is an Android.Widget or Android.Views class; a dotted one names its class.
		static Type TypeOf(string tag) {
			lock(types) {
				if(types.TryGetValue(tag, out Type known)) return known;
				Assembly own = typeof(View).Assembly;
				Type type = tag.Contains('.')
					? AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf).FirstOrDefault(t => string.Equals(t.FullName, tag, StringComparison.OrdinalIgnoreCase))
					: own.GetType("Android.Widget." + tag) ?? own.GetType("Android.Views." + tag);
				return types[tag] = type ?? throw new InvalidOperationException("Binary XML file: Error inflating class " + tag);
			}
		}

		static IEnumerable<Type> TypesOf(Assembly a) {
			try { return a.GetTypes(); } catch(ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
		}
	}
}
