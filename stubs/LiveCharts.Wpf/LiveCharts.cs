// Stand-in for the LiveCharts.Wpf package, which is not served here: only what Window2 uses.
// It holds the chart's data and draws nothing.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public enum LegendLocation
    {
        None
    }

    public class SeriesCollection : Collection<object>
    {
    }

    public class ChartValues<T> : List<T>
    {
    }
}

namespace LiveCharts.Wpf
{
    public class CartesianChart : System.Windows.Controls.Control
    {
        public SeriesCollection Series { get; set; } = new SeriesCollection();
        public LegendLocation LegendLocation { get; set; }
        public Collection<Axis> AxisX { get; } = new Collection<Axis>();
        public Collection<Axis> AxisY { get; } = new Collection<Axis>();
    }

    public class ColumnSeries
    {
        public string Title { get; set; }
        public IList<double> Values { get; set; }
    }

    public class Axis
    {
        public IList<string> Labels { get; set; }
        public string Title { get; set; }
    }
}
