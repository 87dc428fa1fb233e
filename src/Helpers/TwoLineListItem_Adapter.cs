using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.View;
using Android.Widget;

using Android.Preferences;

namespace RallaBex.Droid.Helpers {
	/// <summary>
	/// Shows each tuple in the platform two-line layout, with Item1 on the top line and Item2
	/// below.
	/// </summary>
	public class TwoLineListItem_Adapter : ArrayAdapter<Tuple<string, string>> {
		Activity context;

		public TwoLineListItem_Adapter(Activity context, IList<Tuple<string, string>> objects)
			: base(context, Android.Resource.Id.Text1, objects) {
			this.context = context;
		}

		/// <summary>
		/// Inflates a new view for every position without using convertView.
		/// </summary>
		public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent) {
			// Get the current item as a Tuple of string, string.
			Tuple<string, string> item = GetItem(position);

			// Inflate the android.R.layout.TwoLineListItem XML to create the list item view.
			var listItemView = context.LayoutInflater.Inflate(Android.Resource.Layout.TwoLineListItem, null);

			// Find the text view within the list item layout that we can use to show the primary string in
			// the Tuple.
			listItemView.FindViewById<TextView>(Android.Resource.Id.Text1).Text = item.Item1;

			// Find the text view within the list item layout that we can use to show the secondary string in
			// the Tuple.
			listItemView.FindViewById<TextView>(Android.Resource.Id.Text2).Text = item.Item2;

			// The first line gets no bottom padding and the second no top padding, so the two
			// lines sit together.
			listItemView.FindViewById<TextView>(Android.Resource.Id.Text1).SetPadding(10, 10, 10, 0);
			listItemView.FindViewById<TextView>(Android.Resource.Id.Text2).SetPadding(10, 0, 10, 10);
			return listItemView;
		}
	}
}
