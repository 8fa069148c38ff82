/*
 * The tests build sheets, insert charts and check the series, categories and options that
 * InsertChart and the Update methods derive from cell ranges. They then check that ChartFactory
 * maps each chart kind and its options onto the chart controls.
 */
using Avalonia.Controls.Charts;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.ViewModels;

namespace SpreadsheetEditor.Controls.Tests;

public class ChartTests
{
    private static SpreadsheetViewModel Sales()
    {
        var sheet = new SpreadsheetViewModel(8, 8);
        // The sheet has a blank corner, Sales and Cost headers, and quarter rows Q1 to Q3. C4 is
        // the formula =C3+1, which gives 6.
        sheet.LoadRows([["", "Sales", "Cost"], ["Q1", "10", "4"], ["Q2", "12", "5"], ["Q3", "9", "=C3+1"]]);
        return sheet;
    }

    [Fact]
    public void InsertChartOverTheActiveRegion()
    {
        var sheet = Sales();
        // B3 lies inside the A1:C4 block. The header row supplies the series names Sales and Cost,
        // and the first column supplies the categories A2:A4.
        sheet.ActiveCell = new(2, 1);

        sheet.InsertChart(ChartKind.Line);

        var chart = Assert.Single(sheet.Charts);
        Assert.Equal(["Sales: B2:B4", "Cost: C2:C4"], chart.Series.Select(s => $"{s.Title}: {s.RangesA1}"));
        Assert.Equal("A2:A4", chart.Categories!.Value.ToA1());
        Assert.Equal((0, 2), (chart.AnchorRow, chart.AnchorColumn));
        Assert.True(chart.ShowLegend);
    }

    [Fact]
    public void InsertChartHeuristicsAndExplicitOptions()
    {
        // The tests check three things: cells showing their number format, the format sections on
        // their own, and how run-level formatting combines with whole-cell formatting on a cell's
        // text.
        var sheet = new SpreadsheetViewModel(3, 1);
        // A column holding only numbers has no header, so the series is named "Series 1" over
        // A1:A2 and there are no categories.
        sheet.LoadRows([["1"], ["2"]]);
        sheet.InsertChart(ChartKind.Pie);
        var numbersOnly = sheet.Charts[0];
        Assert.Equal("Series 1: A1:A2", $"{numbersOnly.Series[0].Title}: {numbersOnly.Series[0].RangesA1}");
        Assert.Null(numbersOnly.Categories);
        Assert.Equal(0, numbersOnly.AnchorColumn);

        sheet = Sales();
        // CellRange(1, 1, 3, 2) is B2:C4. With headers off, the series get default names, and the
        // whitespace title " " becomes null.
        sheet.InsertChart(ChartKind.Bar, new CellRange(1, 1, 3, 2), firstRowHeaders: false, firstColCategories: false,
            title: " ", showLegend: false, showDataLabels: true, AxisNumberFormat.Percent, 0, 20, 5);
        var chart = sheet.Charts[0];
        Assert.Equal(["Series 1: B2:B4", "Series 2: C2:C4"], chart.Series.Select(s => $"{s.Title}: {s.RangesA1}"));
        Assert.Null(chart.Title);
        Assert.Equal((false, true, AxisNumberFormat.Percent), (chart.ShowLegend, chart.ShowDataLabels, chart.ValueAxisFormat));
        Assert.Equal((0d, 20d, 5d), (chart.AxisMinimum, chart.AxisMaximum, chart.AxisMajorStep));
    }

    [Fact]
    public void EditChart()
    {
        var sheet = Sales();
        sheet.InsertChart(ChartKind.Bar);

        // Changing settings swaps the kind and title but keeps both series.
        sheet.UpdateChartSettings(sheet.Charts[0], ChartKind.Pie, "Costs", false, true);
        Assert.Equal((ChartKind.Pie, "Costs"), (sheet.Charts[0].Kind, sheet.Charts[0].Title));
        Assert.Equal(2, sheet.Charts[0].Series.Count);

        // "B2, B4" is accepted as a list of cells. The invalid "x" leaves the second series on
        // C2:C4.
        sheet.UpdateChartSource(sheet.Charts[0], ["B2, B4", "x"], "A2:A3", ChartKind.Line, null, true, false);
        var chart = sheet.Charts[0];
        Assert.Equal(["Sales: B2, B4", "Cost: C2:C4"], chart.Series.Select(s => $"{s.Title}: {s.RangesA1}"));
        Assert.Equal("A2:A3", chart.Categories!.Value.ToA1());

        // Category text that isn't a range is split on ';' and ','. The pieces are trimmed and
        // empty ones dropped, giving Q1, Q2, Q3, which are cached with no category range. An empty
        // series list keeps the existing series.
        sheet.UpdateChartSource(chart, [], "Q1; Q2,, Q3", ChartKind.Line, null, true, false);
        Assert.Null(sheet.Charts[0].Categories);
        Assert.Equal(["Q1", "Q2", "Q3"], sheet.Charts[0].CachedCategories);
        // A blank category source keeps the cached categories.
        sheet.UpdateChartSource(sheet.Charts[0], [], " ", ChartKind.Line, null, true, false);
        Assert.Equal(["Q1", "Q2", "Q3"], sheet.Charts[0].CachedCategories);
        Assert.Equal("B2, B4", sheet.Charts[0].Series[0].RangesA1);

        // The new range A1:B4 uses its first column for categories, which leaves only Sales as a
        // series and clears the cached text categories.
        sheet.UpdateChart(sheet.Charts[0], ChartKind.Area, new CellRange(0, 0, 4, 2), true, true, "T", true, false);
        chart = sheet.Charts[0];
        Assert.Equal(["Sales: B2:B4"], chart.Series.Select(s => $"{s.Title}: {s.RangesA1}"));
        Assert.Null(chart.CachedCategories);

        var changes = 0;
        sheet.DataChanged += () => changes++;
        sheet.ResizeChart(chart, 200, 100);
        // The row of -1 ends up as 0. Resize and move each raise DataChanged once, which makes
        // two.
        sheet.MoveChart(chart, -1, 2, 300, 150);
        Assert.Equal((0, 2, 300d, 150d, 2), (chart.AnchorRow, chart.AnchorColumn, chart.Width, chart.Height, changes));
        sheet.UpdateChartSettings(chart, ChartKind.Bar, null, true, false);
        Assert.Equal((0, 2, 300d), (sheet.Charts[0].AnchorRow, sheet.Charts[0].AnchorColumn, sheet.Charts[0].Width));

        // Once a chart is removed, updating it does not add it back.
        sheet.RemoveChart(sheet.Charts[0]);
        Assert.Empty(sheet.Charts);
        sheet.UpdateChartSettings(chart, ChartKind.Pie, null, true, false);
        Assert.Empty(sheet.Charts);
    }

    [Fact]
    public void FactoryBuildsAControlForEveryKind()
    {
        string[] categories = ["Q1", "Q2"];
        // Cost has one value for two categories, so its second point is NaN.
        ChartSeriesData[] series = [new("Sales", [10, 12]), new("Cost", [4])];
        var types = Enum.GetValues<ChartKind>().ToDictionary(k => k,
            k => ChartFactory.Build(k, categories, series, 600, 300, showDataLabels: true, title: "T")?.GetType());
        Assert.All(types.Values, Assert.NotNull);
        Assert.Equal(typeof(PieChart), types[ChartKind.Donut]);
        Assert.Equal(typeof(RadarChart), types[ChartKind.Radar]);
        Assert.Equal(typeof(CartesianChart), types[ChartKind.Scatter]);

        var bar = (CartesianChart)ChartFactory.Build(ChartKind.StackedBar, categories, series, 600, 300, true, "T",
            valueFormat: AxisNumberFormat.Currency, axisMax: 50, legendPosition: ChartLegendPosition.Left)!;
        Assert.Equal(("T", true, LegendPosition.Left), (bar.Title, bar.ShowLegend, bar.LegendPosition));
        Assert.IsType<StackedBarSeries>(bar.Series[1]);
        Assert.Equal(("Cost", "{0:C0}"), (bar.Series[1].Title, bar.Series[1].LabelFormat));
        var points = bar.Series[1].ItemsSource!.Cast<ChartFactory.ChartPoint>().ToList();
        Assert.Equal(["Q1", "Q2"], points.Select(p => p.Category));
        Assert.True(double.IsNaN(points[1].Value));
        Assert.Equal(50, ((NumericalAxis)bar.VerticalAxis!).Maximum);

        // At 30 by 40 the legend and data labels are off, even though labels were requested.
        var narrow = (CartesianChart)ChartFactory.Build(ChartKind.Line, categories, [series[0]], 30, 40, true)!;
        Assert.False(narrow.ShowLegend);
        Assert.False(narrow.Series[0].ShowLabels);

        var donut = (PieChart)ChartFactory.Build(ChartKind.Donut, categories, series, 300, 300)!;
        Assert.Equal(0.5, donut.InnerRadiusFactor);
        Assert.Single(donut.Series);

        // Build returns null when there are no series.
        Assert.Null(ChartFactory.Build(ChartKind.Bar, categories, [], 600, 300));
    }
}
