// Stand-in for the LiveCharts.Wpf chart package, which the registry here does not serve. It stands
// in for a chart renderer: it holds the series, values and axes that it is given and draws nothing.
// Only the members that FetchGraphs and FactorySettings use are here.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    /// <summary>
    /// The series that a chart shows.
    /// </summary>
    public class SeriesCollection : List<Wpf.LineSeries>
    {
    }

    /// <summary>
    /// The values of one series.
    /// </summary>
    public class ChartValues<T> : List<T>
    {
    }
}

namespace LiveCharts.Wpf
{
    /// <summary>
    /// One line of a chart.
    /// </summary>
    public class LineSeries
    {
        public string Title { get; set; }
        public ChartValues<double> Values { get; set; }
        public Geometry PointGeometry { get; set; }
        public Brush Fill { get; set; }
    }

    /// <summary>
    /// The labels of an axis.
    /// </summary>
    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty LabelsProperty =
            DependencyProperty.Register(nameof(Labels), typeof(IList<string>), typeof(Axis));

        public IList<string> Labels
        {
            get { return (IList<string>)GetValue(LabelsProperty); }
            set { SetValue(LabelsProperty, value); }
        }
    }

    /// <summary>
    /// A chart with its series and its X axes.
    /// </summary>
    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(CartesianChart));

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        public List<Axis> AxisX { get; } = new List<Axis>();
    }
}
