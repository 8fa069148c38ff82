// The library's example host: loads a CSV into a sheet, shows the chart builder dialog over its
// window, inserts the chart, builds its control and exports the sheet as a PDF.
// Run: dotnet run --project example/SpreadsheetEditor.Example -- example/sales.csv sales.pdf
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using SpreadsheetEditor.Controls;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.Printing;
using SpreadsheetEditor.Controls.ViewModels;

// The classic desktop lifetime passes the command line through as Args, which the app reads once
// the framework is initialised.
AppBuilder.Configure<ExampleApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

internal sealed class ExampleApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        // Both arguments are required, the CSV path and then the PDF path. With fewer than two,
        // indexing throws before any window exists.
        var (csvPath, pdfPath) = (desktop.Args![0], desktop.Args[1]);

        // A row a line, cells split on commas, no quoting.
        var sheet = new SpreadsheetViewModel();
        sheet.LoadRows(File.ReadAllLines(csvPath).Select(line => (IReadOnlyList<string>)line.Split(',')).ToList());
        foreach (var row in sheet.Rows)
            Console.WriteLine(string.Join('\t', row.Cells.Select(c => c.DisplayText)));

        var window = new Window { Title = "Spreadsheet example", Width = 480, Height = 320 };
        // All the work runs once the window has opened, with the window as the dialog's owner. The
        // PDF is written and the app shuts down whether the dialog returns a choice or is
        // cancelled.
        window.Opened += async (_, _) =>
        {
            var region = sheet.GetCurrentRegion(new CellAddress(0, 0));
            // The region is turned into A1 text, such as "A1:C4", to prefill the dialog's range.
            var result = await ChartBuilderDialog.ShowAsync(window,
                new CellRange(region.Row, region.Column, region.RowSpan, region.ColumnSpan).ToA1());
            if (result is null)
                Console.WriteLine("cancelled");
            else
                InsertAndBuild(sheet, result);

            // The using block closes the file before "wrote" is printed and the process shuts
            // down.
            using (var pdf = File.Create(pdfPath))
                SpreadsheetPdfExporter.Export(sheet, pdf);
            Console.WriteLine($"wrote {pdfPath}");
            desktop.Shutdown(0);
        };
        desktop.MainWindow = window;
        base.OnFrameworkInitializationCompleted();
    }

    private static void InsertAndBuild(SpreadsheetViewModel sheet, ChartBuilderResult result)
    {
        CellRange.TryParse(result.Range, out var range);
        sheet.InsertChart(result.Kind, range, result.FirstRowHeaders, result.FirstColCategories, result.Title,
            result.ShowLegend, result.ShowDataLabels, result.ValueAxisFormat,
            result.AxisMinimum, result.AxisMaximum, result.AxisMajorStep);
        // Takes the last entry of Charts as the chart just inserted.
        var chart = sheet.Charts[^1];
        Console.WriteLine($"chart: {chart.Kind}");
        foreach (var series in chart.Series)
            Console.WriteLine($"{series.Title}: {series.RangesA1}");
        Console.WriteLine($"categories: {chart.Categories?.ToA1() ?? "none"}");

        // Each series' ranges are flattened, row by row, into cell text. Text that doesn't parse
        // as an invariant number becomes NaN: "12" gives 12, while "Q1" or an empty cell gives
        // NaN.
        var data = chart.Series.Select(s => new ChartSeriesData(s.Title,
            s.Ranges.SelectMany(Cells).Select(text =>
                double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToList())).ToList();
        // Without a category range the chart gets an empty category list.
        var categories = chart.Categories is { } c ? Cells(c).ToList() : [];
        var control = ChartFactory.Build(chart.Kind, categories, data, chart.Width, chart.Height, chart.ShowDataLabels,
            chart.Title, chart.ShowLegend, chart.ValueAxisFormat, chart.AxisMinimum, chart.AxisMaximum,
            chart.AxisMajorStep, chart.LegendPosition);
        // Build can return null, for instance when there are no series, which prints "no chart".
        Console.WriteLine(control?.GetType().Name ?? "no chart");

        // The display text of a range's cells, row by row.
        IEnumerable<string> Cells(CellRange r) =>
            from row in Enumerable.Range(r.Row, r.RowSpan)
            from column in Enumerable.Range(r.Column, r.ColumnSpan)
            select sheet.GetCell(new CellAddress(row, column))?.DisplayText ?? string.Empty;
    }
}
