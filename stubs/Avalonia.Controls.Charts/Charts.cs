// A plain stand-in for the paid Avalonia.Controls.Charts package, which no registry here serves.
// It holds only the types and members that SpreadsheetEditor.Controls.ChartFactory sets, keeps
// what is set on them and draws nothing.
using System.Collections;
using System.Collections.Generic;
using Avalonia.Media;

namespace Avalonia.Controls.Charts
{
    public enum LegendPosition { None, Left, Right, Top, Bottom }

    public enum LabelFitMode { RotateThenHide }

    public abstract class ChartBase : Control
    {
        public string? Title { get; set; }
        public bool ShowLegend { get; set; }
        public LegendPosition LegendPosition { get; set; }
        public Thickness Padding { get; set; }
    }

    public sealed class CartesianChart : ChartBase
    {
        public ChartAxis? HorizontalAxis { get; set; }
        public ChartAxis? VerticalAxis { get; set; }
        public List<CartesianSeries> Series { get; } = new();
    }

    public sealed class PieChart : ChartBase
    {
        public double InnerRadiusFactor { get; set; }
        public List<PieSeries> Series { get; } = new();
    }

    public sealed class RadarChart : ChartBase
    {
        public List<RadarSeries> Series { get; } = new();
    }

    public abstract class ChartAxis
    {
        public bool ShowLabels { get; set; }
        public bool ShowGridLines { get; set; }
    }

    public sealed class CategoryAxis : ChartAxis
    {
        public LabelFitMode LabelFitMode { get; set; }
    }

    public sealed class NumericalAxis : ChartAxis
    {
        public string? LabelFormat { get; set; }
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public double? MajorStep { get; set; }
    }

    public abstract class CartesianSeries
    {
        public IEnumerable? ItemsSource { get; set; }
        public string? CategoryPath { get; set; }
        public string? ValuePath { get; set; }
        public string? Title { get; set; }
        public IBrush? Fill { get; set; }
        public IBrush? Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public bool ShowMarkers { get; set; }
        public IBrush? MarkerFill { get; set; }
        public double MarkerSize { get; set; }
        public bool ShowLabels { get; set; }
        public string? LabelFormat { get; set; }
        public double LabelFontSize { get; set; }
        public IBrush? LabelForeground { get; set; }
        public IBrush? LabelBackground { get; set; }
        public CornerRadius LabelCornerRadius { get; set; }
        public Thickness LabelPadding { get; set; }
    }

    public sealed class LineSeries : CartesianSeries { }

    public sealed class SplineSeries : CartesianSeries { }

    public sealed class StepLineSeries : CartesianSeries { }

    public sealed class AreaSeries : CartesianSeries { }

    public sealed class StackedAreaSeries : CartesianSeries { }

    public sealed class BarSeries : CartesianSeries { }

    public sealed class StackedBarSeries : CartesianSeries { }

    public sealed class ScatterSeries : CartesianSeries { }

    public sealed class PieSeries
    {
        public IEnumerable? ItemsSource { get; set; }
        public string? ValuePath { get; set; }
        public string? LabelPath { get; set; }
        public string? PointBrushPath { get; set; }
    }

    public sealed class RadarSeries
    {
        public IEnumerable? ItemsSource { get; set; }
        public string? ValuePath { get; set; }
        public string? Title { get; set; }
        public IBrush? Stroke { get; set; }
        public IBrush? Fill { get; set; }
    }
}
