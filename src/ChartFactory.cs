using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Charts;
using Avalonia.Media;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls;

/// <summary>
/// Maps the OOXML chart kinds onto Avalonia's <c>Avalonia.Controls.Charts</c> controls.
///
/// The charting library is wrapped behind this one class so it can be swapped for something else
/// without touching anything that consumes it. Data labels are hidden at small sizes rather than
/// collapsing onto bars.
///
/// A chart that cannot be drawn from what is currently loaded returns null, and the caller falls
/// back to its "no preview yet" state. A blank box would look like a rendering bug.
/// </summary>
public static class ChartFactory
{
    /// <summary>
    /// The OOXML theme accent colours, in series order.
    /// </summary>
    private static readonly Color[] Palette =
    [
        Color.FromArgb(255, 0x44, 0x72, 0xC4),
        Color.FromArgb(255, 0xED, 0x7D, 0x31),
        Color.FromArgb(255, 0xA5, 0xA5, 0xA5),
        Color.FromArgb(255, 0xFF, 0xC0, 0x00),
        Color.FromArgb(255, 0x5B, 0x9B, 0xD5),
        Color.FromArgb(255, 0x70, 0xAD, 0x47),
        Color.FromArgb(255, 0x26, 0x44, 0x78),
        Color.FromArgb(255, 0x9E, 0x48, 0x0E),
        Color.FromArgb(255, 0x63, 0x63, 0x63),
        Color.FromArgb(255, 0x99, 0x73, 0x00),
    ];

    /// <summary>
    /// The modulo wraps the index, so series 10 reuses the first accent colour. The index must be
    /// non-negative.
    /// </summary>
    private static IBrush PaletteBrush(int index) => new SolidColorBrush(Palette[index % Palette.Length]);

    // -----------------------------------------------------------------------------------------
    // Value-axis number format. The axis format follows the caller's value format. Category axes
    // are never number-formatted: their ticks are category labels, not values.
    // -----------------------------------------------------------------------------------------

    private static string AxisFormat(AxisNumberFormat f) => f switch
    {
        AxisNumberFormat.Currency => "C0",
        AxisNumberFormat.Percent => "P0",
        _ => "N0",
    };

    /// <summary>
    /// Builds a chart control.
    ///
    /// axisMin/Max/Step override the value axis; a null value leaves the axis default.
    /// </summary>
    public static Control? Build(
        ChartKind kind,
        IReadOnlyList<string> categories,
        IReadOnlyList<ChartSeriesData> series,
        double width,
        double height,
        bool showDataLabels = false,
        string? title = null,
        bool? showLegend = null,
        AxisNumberFormat valueFormat = AxisNumberFormat.Number,
        double? axisMin = null,
        double? axisMax = null,
        double? axisStep = null,
        ChartLegendPosition legendPosition = ChartLegendPosition.Bottom)
    {
        // An empty series list has nothing to draw, so it returns null for the placeholder rather
        // than an empty chart.
        if (series.Count == 0) return null;

        // With no explicit choice, the legend shows only when there is more than one series to
        // tell apart.
        var legend = showLegend ?? series.Count > 1;

        try
        {
            // Pie and donut plot only the first series. Any further series are ignored for these
            // kinds.
            Control? control = kind switch
            {
                ChartKind.Pie or ChartKind.Donut =>
                    BuildPie(categories, series[0], width, height, donut: kind == ChartKind.Donut, legend),
                ChartKind.Radar => BuildRadar(categories, series, width, height, legend),
                _ => BuildCartesian(kind, categories, series, width, height, showDataLabels, legend, valueFormat,
                    axisMin, axisMax, axisStep),
            };

            // Title and legend position apply only to controls derived from ChartBase. Other
            // controls come back without them.
            if (control is ChartBase chart)
            {
                if (!string.IsNullOrWhiteSpace(title)) chart.Title = title;
                // The legend position is applied only when the legend is shown. Unmapped values
                // fall back to the bottom.
                if (legend) chart.LegendPosition = legendPosition switch
                {
                    ChartLegendPosition.Left => LegendPosition.Left,
                    ChartLegendPosition.Right => LegendPosition.Right,
                    ChartLegendPosition.Top => LegendPosition.Top,
                    ChartLegendPosition.None => LegendPosition.None,
                    _ => LegendPosition.Bottom,
                };
            }
            return control;
        }
        catch
        {
            // A bad parse should never take the editor down with it:
            // the panel falls back to its placeholder instead.
            return null;
        }
    }

    private static Control BuildCartesian(ChartKind kind, IReadOnlyList<string> categories,
        IReadOnlyList<ChartSeriesData> series, double width, double height, bool showDataLabels, bool showLegend,
        AxisNumberFormat valueFormat, double? axisMin, double? axisMax, double? axisStep)
    {
        var valueAxisFormat = AxisFormat(valueFormat);
        // When a bound or step is null, the library's automatic range and spacing apply to that
        // part only.
        var valueAxis = new NumericalAxis
        {
            ShowLabels = true,
            ShowGridLines = true,
            LabelFormat = valueAxisFormat,
            Minimum = axisMin,
            Maximum = axisMax,
            MajorStep = axisStep,
        };

        // Data labels are the point of several of these charts, so give them room instead of
        // letting the cartesian default squeeze them in.
        var pointCount = Math.Max(1, categories.Count * Math.Max(1, series.Count));
        // Worked example: width 600 with 5 categories and 2 series gives 600 / 10 = 60 per point.
        // Labels then stay on, at 60 * 0.30 = 18, clamped to 12.
        var widthPerPoint = width / pointCount;
        // Below 18 units per point, data labels are dropped even when requested, and the padding
        // stays at the narrow setting.
        var drawLabels = showDataLabels && widthPerPoint >= 18d;
        // The label font scales with the space per point but stays between 6 and 12.
        var labelSize = Math.Clamp(widthPerPoint * 0.30, 6d, 12d);

        var chart = new CartesianChart
        {
            Width = width,
            Height = height,
            ShowLegend = showLegend,
            Padding = drawLabels
                ? new Thickness(14, 8, 14, 0)
                : new Thickness(2, 4, 2, 0),
            HorizontalAxis = new CategoryAxis
            {
                ShowLabels = true,
                ShowGridLines = false,
                LabelFitMode = LabelFitMode.RotateThenHide,
            },
            VerticalAxis = valueAxis,
        };

        for (var i = 0; i < series.Count; i++)
        {
            var brush = PaletteBrush(i);
            CartesianSeries s = MakeCartesianSeries(kind, brush);

            // Each series gets its own point list, so categories line up by index across series.
            s.ItemsSource = Points(categories, series[i].Values);
            s.CategoryPath = nameof(ChartPoint.Category);
            s.ValuePath = nameof(ChartPoint.Value);
            s.Title = series[i].Title;

            if (drawLabels)
            {
                s.ShowLabels = true;
                // Labels reuse the value-axis format, so a label reads the same way as the tick
                // beside it.
                s.LabelFormat = "{0:" + valueAxisFormat + "}";
                s.LabelFontSize = labelSize;
                s.LabelForeground = new SolidColorBrush(Color.FromRgb(32, 32, 32));
                // A mostly opaque white backing keeps labels readable where they sit over bars or
                // lines.
                s.LabelBackground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255));
                s.LabelCornerRadius = new CornerRadius(2);
                s.LabelPadding = new Thickness(2, 0, 2, 0);
            }

            chart.Series.Add(s);
        }

        return chart;
    }

    /// <summary>
    /// Any kind not listed here, including plain line, falls back to a line series.
    /// </summary>
    private static CartesianSeries MakeCartesianSeries(ChartKind kind, IBrush brush) => kind switch
    {
        ChartKind.Bar => new BarSeries { Fill = brush },
        ChartKind.StackedBar => new StackedBarSeries { Fill = brush },
        ChartKind.Area => new AreaSeries { Fill = Translucent(brush), Stroke = brush, StrokeThickness = 2 },
        ChartKind.StackedArea => new StackedAreaSeries { Fill = Translucent(brush), Stroke = brush, StrokeThickness = 2 },
        ChartKind.Spline => new SplineSeries { Stroke = brush, StrokeThickness = 2, ShowMarkers = false },
        ChartKind.StepLine => new StepLineSeries { Stroke = brush, StrokeThickness = 2, ShowMarkers = false },
        ChartKind.Scatter => new ScatterSeries { MarkerFill = brush, MarkerSize = 6, ShowMarkers = true },
        _ => new LineSeries { Stroke = brush, StrokeThickness = 2, ShowMarkers = false },
    };

    private static Control BuildPie(IReadOnlyList<string> categories, ChartSeriesData series,
        double width, double height, bool donut, bool showLegend)
    {
        var pie = new PieChart
        {
            Width = width,
            Height = height,
            ShowLegend = showLegend,
            InnerRadiusFactor = donut ? 0.5d : 0d,
        };

        var points = Points(categories, series.Values);
        // Each pie slice gets its own palette colour by slice position, since a single series
        // cannot be told apart by series colour.
        for (var i = 0; i < points.Count; i++) points[i].Brush = PaletteBrush(i);

        pie.Series.Add(new PieSeries
        {
            ItemsSource = points,
            ValuePath = nameof(ChartPoint.Value),
            LabelPath = nameof(ChartPoint.Category),
            PointBrushPath = nameof(ChartPoint.Brush),
        });

        return pie;
    }

    private static Control BuildRadar(IReadOnlyList<string> categories,
        IReadOnlyList<ChartSeriesData> series, double width, double height, bool showLegend)
    {
        var radar = new RadarChart { Width = width, Height = height, ShowLegend = showLegend };

        for (var i = 0; i < series.Count; i++)
        {
            var brush = PaletteBrush(i);
            radar.Series.Add(new RadarSeries
            {
                ItemsSource = Points(categories, series[i].Values),
                ValuePath = nameof(ChartPoint.Value),
                Stroke = brush,
                Fill = Translucent(brush),
                Title = series[i].Title,
            });
        }
        return radar;
    }

    /// <summary>
    /// Fill areas keep the series hue at alpha 85 of 255, so overlapping series and grid lines show
    /// through. Brushes that are not solid colours come back unchanged.
    /// </summary>
    private static IBrush Translucent(IBrush brush) => brush is ISolidColorBrush solid
        ? new SolidColorBrush(Color.FromArgb(85, solid.Color.R, solid.Color.G, solid.Color.B))
        : brush;

    /// <summary>
    /// The categories decide how many points there are. Extra values past the last category are
    /// dropped, and a category with no value gets NaN.
    /// </summary>
    private static List<ChartPoint> Points(IReadOnlyList<string> categories, IReadOnlyList<double> values) =>
        categories.Select((c, i) => new ChartPoint
        {
            Category = c,
            // A missing value is a gap, not a zero: zero still draws a point and drags a line
            // to the axis.
            Value = i < values.Count ? values[i] : double.NaN,
        }).ToList();

    /// <summary>
    /// One plotted point. A flat shape rather than a value tuple because the Avalonia.Controls.Charts
    /// bindings look up CLR properties by name string.
    /// </summary>
    public sealed class ChartPoint
    {
        /// <summary>
        /// CategoryPath, ValuePath, LabelPath and PointBrushPath bind to these property names
        /// through nameof, so renaming one means changing it in both places.
        /// </summary>
        public string Category { get; set; } = string.Empty;
        public double Value { get; set; }
        public IBrush? Brush { get; set; }
    }
}
