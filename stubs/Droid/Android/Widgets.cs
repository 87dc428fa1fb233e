// Stand-in for Mono.Android's Android.Widget: text views and buttons, compound buttons, layouts,
// lists with their adapters, images (saved as PNG into the data folder) and Toast.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget {
	/// <summary>
	/// Harness.cs sends script lines to Device.dll and returns its output, while Backend starts
	/// node stubs/backend/server.js and offers JSON-RPC and HTTP helpers.
	/// </summary>
	public class TextView : View {
		string text = "";

		public TextView(Context context) : base(context) {
		}

		public string Text {
			get => text;
			set {
				value ??= "";
				if(value == text) return;
				text = value;
				TextChanged?.Invoke(this, new TextChangedEventArgs(value));
			}
		}

		public string Hint { get; set; }
		public float TextSize { get; set; }
		public event EventHandler<TextChangedEventArgs> TextChanged;

		/// <summary>
		/// The color is ignored in this stub, unlike Android, which redraws the text in it.
		/// </summary>
		public void SetTextColor(Color color) {
		}

		/// <summary>
		/// The unit is ignored in this stub, which stores the number as given; Android converts it
		/// by the unit, for example from sp or dp to pixels.
		/// </summary>
		public void SetTextSize(ComplexUnitType unit, float size) {
			TextSize = size;
		}

		/// <summary>
		/// Ignored in this stub, unlike Android, which limits the text to that many lines.
		/// </summary>
		public void SetMaxLines(int maxLines) {
		}

		public override string Describe() {
			string hint = text == "" && !string.IsNullOrEmpty(Hint) ? " hint \"" + Hint + "\"" : "";
			return GetType().Name + " \"" + text.Replace("\n", "\\n") + "\"" + hint + (Enabled ? "" : " (disabled)");
		}
	}

	public class EditText : TextView {
		public EditText(Context context) : base(context) {
		}
	}

	public class Button : TextView {
		public Button(Context context) : base(context) {
		}
	}

	public abstract class CompoundButton : Button {
		bool isChecked;

		protected CompoundButton(Context context) : base(context) {
		}

		public virtual bool Checked {
			get => isChecked;
			set => isChecked = value;
		}

		internal virtual void Toggle() {
			Checked = !Checked;
		}

		internal override void PerformClick() {
			Toggle();
			base.PerformClick();
		}

		public override string Describe() {
			return base.Describe() + (Checked ? " [x]" : " [ ]");
		}
	}

	public class Switch : CompoundButton {
		public Switch(Context context) : base(context) {
		}
	}

	public class CheckBox : CompoundButton {
		public CheckBox(Context context) : base(context) {
		}
	}

	public class RadioButton : CompoundButton {
		public RadioButton(Context context) : base(context) {
		}

		// Checking one button of a RadioGroup unchecks the others.
		public override bool Checked {
			get => base.Checked;
			set {
				base.Checked = value;
				if(value && Parent is RadioGroup g)
					foreach(RadioButton other in g.Children.OfType<RadioButton>().Where(b => b != this).ToList()) other.Checked = false;
			}
		}

		internal override void Toggle() {
			Checked = true;
		}
	}

	public class LinearLayout : ViewGroup {
		public LinearLayout(Context context) : base(context) {
		}

		public new class LayoutParams : MarginLayoutParams {
			public LayoutParams(int width, int height) : base(width, height) {
			}

			public LayoutParams(ViewGroup.LayoutParams source) : base(source) {
			}

			public GravityFlags Gravity { get; set; }
		}
	}

	public class RadioGroup : LinearLayout {
		public RadioGroup(Context context) : base(context) {
		}
	}

	public class FrameLayout : ViewGroup {
		public FrameLayout(Context context) : base(context) {
		}

		public new class LayoutParams : MarginLayoutParams {
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) {
			}
		}
	}

	public class ScrollView : FrameLayout {
		public ScrollView(Context context) : base(context) {
		}

		/// <summary>
		/// Does nothing in this stub, unlike Android, which scrolls the content.
		/// </summary>
		public void ScrollTo(int x, int y) {
		}
	}

	public class ProgressBar : View {
		public ProgressBar(Context context) : base(context) {
		}
	}

	public class ImageView : View {
		static int saved;
		string path;

		public ImageView(Context context) : base(context) {
		}

		public void SetImageBitmap(Bitmap bm) {
			string dir = Path.Combine(Host.DataDir, "images");
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "image" + Interlocked.Increment(ref saved) + ".png");
			File.WriteAllBytes(file, bm.Png);
			path = file;
		}

		public override string Describe() {
			return base.Describe() + (path == null ? "" : " " + path);
		}
	}

	public abstract class BaseAdapter : Java.Lang.Object {
		public abstract int Count { get; }
		public abstract View GetView(int position, View convertView, ViewGroup parent);
	}

	public class ArrayAdapter<T> : BaseAdapter {
		readonly Context context;
		readonly int resource;
		readonly IList<T> objects;

		public ArrayAdapter(Context context, int resource, IList<T> objects) {
			this.context = context;
			this.resource = resource;
			this.objects = objects;
		}

		public override int Count => objects.Count;

		public T GetItem(int position) {
			return objects[position];
		}

		public override View GetView(int position, View convertView, ViewGroup parent) {
			View view = convertView ?? LayoutInflater.From(context).Inflate(resource, parent, false);
			TextView text = view as TextView ?? view.FindViewById<TextView>(Android.Resource.Id.Text1);
			text.Text = GetItem(position)?.ToString();
			return view;
		}
	}

	public abstract class AdapterView : ViewGroup {
		protected AdapterView(Context context) : base(context) {
		}

		public class ItemClickEventArgs : EventArgs {
			public ItemClickEventArgs(int position) {
				Position = position;
			}

			public int Position { get; }
		}
	}

	// The list asks its adapter for every row's view when the adapter is set.
	public class ListView : AdapterView {
		BaseAdapter adapter;
		List<View> rows = new List<View>();

		public ListView(Context context) : base(context) {
		}

		public BaseAdapter Adapter {
			get => adapter;
			// This stub builds every row as soon as the adapter is set; Android asks the adapter
			// only for rows as they come on screen.
			set {
				adapter = value;
				var built = new List<View>();
				for(int i = 0; i < (value?.Count ?? 0); i++) built.Add(value.GetView(i, null, this));
				lock(Host.Tree) rows = built;
			}
		}

		internal int RowCount {
			get { lock(Host.Tree) return rows.Count; }
		}

		public event EventHandler<ItemClickEventArgs> ItemClick;

		internal void ClickItem(int position) {
			ItemClick?.Invoke(this, new ItemClickEventArgs(position));
		}

		public override string Describe() {
			lock(Host.Tree) {
				var lines = rows.Select((r, i) => "\n    " + i + ": " + string.Join(" | ", Host.Shown(r).OfType<TextView>().Select(t => t.Text)));
				return base.Describe() + ", " + rows.Count + " rows" + string.Concat(lines);
			}
		}
	}

	public enum ToastLength { Short = 0, Long = 1 }

	public class Toast : Java.Lang.Object {
		string text;

		/// <summary>
		/// The context and duration are ignored in this stub, unlike Android, which shows the toast
		/// for a short or long time.
		/// </summary>
		public static Toast MakeText(Context context, string text, ToastLength duration) {
			return new Toast { text = text };
		}

		public View View { get; set; }

		/// <summary>
		/// Ignored in this stub, unlike Android, which places the toast by gravity and offsets.
		/// </summary>
		public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) {
		}

		public void Show() {
			string shown = View == null ? text : string.Join(" ", Host.Shown(View).OfType<TextView>().Select(t => t.Text).Where(t => t != ""));
			Host.Print("[toast] " + shown);
		}
	}
}
