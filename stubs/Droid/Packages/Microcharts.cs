// Stand-in for the Microcharts package: the chart model (entries and scale) and
// Microcharts.Droid.ChartView, which shows its chart's entries on the device's screen.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Content;
using Android.Util;
using Android.Views;
using SkiaSharp;

namespace Microcharts {
	public class Entry {
		public Entry(float value) {
			Value = value;
		}

		public float Value { get; }
		public string Label { get; set; }
		public string ValueLabel { get; set; }
		public SKColor Color { get; set; }
		public SKColor TextColor { get; set; }
	}

	public abstract class Chart {
		public IEnumerable<Entry> Entries { get; set; }
		public float LabelTextSize { get; set; }
		public float MaxValue { get; set; }
		public float MinValue { get; set; }
	}

	/// <summary>
	/// This RadarChart draws nothing, unlike Microcharts, whose RadarChart renders the entries.
	/// </summary>
	public class RadarChart : Chart {
	}
}

namespace Microcharts.Droid {
	public class ChartView : View {
		public ChartView(Context context, IAttributeSet attrs) : base(context, attrs) {
		}

		public Chart Chart { get; set; }

		public override string Describe() {
			if(Chart?.Entries == null) return base.Describe();
			return base.Describe() + " " + string.Join("; ", Chart.Entries.Select(e => e.Label + "=" + (e.ValueLabel ?? e.Value.ToString(CultureInfo.InvariantCulture))));
		}
	}
}
