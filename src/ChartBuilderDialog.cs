/*
 * Builds a modal chart settings window in code and returns its result as a task. Fields are seeded
 * from an optional existing result, so the same window both inserts and edits a chart. The
 * caller's flags decide which data inputs appear: one data range, or one box per series plus a
 * category box. On confirm, the visible range inputs are validated and every field is packed into
 * a ChartBuilderResult; cancelling yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using SpreadsheetEditor.Controls.Models;
using Avalonia.Interactivity;

namespace SpreadsheetEditor.Controls;

/// <summary>
/// A simple modal builder for inserting or editing a chart anchored
/// to a data range. Pick a chart type and title, then ok.
/// </summary>
public static class ChartBuilderDialog
{
    /// <summary>
    /// Completes with the filled result when the user confirms, or null when the user cancels.
    /// </summary>
    public static Task<ChartBuilderResult?> ShowAsync(
        Window owner,
        string defaultRange,
        ChartBuilderResult? initial = null,
        bool allowDataOptions = true,
        IReadOnlyList<(string Title, string Source)>? seriesSources = null,
        string? categorySource = null)
    {
        // A non-null initial only changes the window title and the confirm button text; every
        // control's starting value also comes from initial when present.
        bool editing = initial is not null;
        ComboBox typeBox = new()
        {
            ItemsSource = Enum.GetValues<ChartKind>(),
            SelectedItem = initial?.Kind ?? ChartKind.Bar,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        TextBox rangeBox = new()
        {
            Text = initial?.Range ?? defaultRange,
            PlaceholderText = "e.g. B6:G10",
        };
        TextBox titleBox = new()
        {
            Text = initial?.Title,
            PlaceholderText = "Chart title (optional)",
        };
        // With no initial result, the header and category checkboxes start checked and data labels
        // start unchecked.
        CheckBox headersChk = new()
        {
            Content = "First row is series headers",
            IsChecked = initial?.FirstRowHeaders ?? true,
        };
        CheckBox catsChk = new()
        {
            Content = "First column is category labels",
            IsChecked = initial?.FirstColCategories ?? true,
        };
        CheckBox legendChk = new()
        {
            Content = "Show legend",
            IsChecked = initial?.ShowLegend ?? true,
        };
        CheckBox labelsChk = new()
        {
            Content = "Show data labels",
            IsChecked = initial?.ShowDataLabels ?? false,
        };
        ComboBox formatBox = new()
        {
            ItemsSource = Enum.GetValues<AxisNumberFormat>(),
            SelectedItem = initial?.ValueAxisFormat ?? AxisNumberFormat.Number,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Invariant formatting matches ParseOptional, so a value such as 2.5 shows as "2.5" and
        // parses back unchanged under any UI culture.
        TextBox minBox = new() { Text = initial?.AxisMinimum?.ToString(CultureInfo.InvariantCulture), PlaceholderText = "Min (auto)" };
        TextBox maxBox = new() { Text = initial?.AxisMaximum?.ToString(CultureInfo.InvariantCulture), PlaceholderText = "Max (auto)" };
        TextBox stepBox = new() { Text = initial?.AxisMajorStep?.ToString(CultureInfo.InvariantCulture), PlaceholderText = "Step (auto)" };
        StackPanel scaleRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new StackPanel { Width = 96, Children = { minBox } },
                new StackPanel { Width = 96, Children = { maxBox } },
                new StackPanel { Width = 96, Children = { stepBox } },
            },
        };
        TextBlock error = new() { Foreground = Brushes.IndianRed, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        Button ok = new()
        {
            Content = editing ? "Save" : "Create",
            IsDefault = true,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Button cancel = new() { Content = "Cancel", IsCancel = true };
        StackPanel buttonRow = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, ok },
        };
        StackPanel panel = new()
        {
            Margin = new Thickness(16),
            Spacing = 6,
        };

        // These stay empty unless the per-series branch below runs, in which case SeriesSources is
        // returned as null and CategorySource as null.
        List<TextBox> seriesRangeBoxes = [];
        TextBox? categoryRangeBox = null;
        panel.Children.Add(Label("Chart type"));
        panel.Children.Add(typeBox);
        // Data options show one data range; without them, each series source gets its own box. If
        // neither applies, no data input is shown at all.
        if (allowDataOptions)
        {
            panel.Children.Add(Label("Data range"));
            panel.Children.Add(rangeBox);
        }
        else if (seriesSources is { Count: > 0 })
        {
            panel.Children.Add(Label("Data source"));
            foreach (var (title, source) in seriesSources)
            {
                TextBox box = new()
                {
                    Text = source,
                    PlaceholderText = "e.g. G9:G10 or C7, C10",
                };
                seriesRangeBoxes.Add(box);
                // A blank series title falls back to the caption "Values".
                panel.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(title) ? "Values" : title, Foreground = Brushes.Gray, Margin = new Thickness(0, 2, 0, 0) });
                panel.Children.Add(box);
            }
            categoryRangeBox = new TextBox { Text = categorySource ?? string.Empty, PlaceholderText = "Range (E9:E10) or names (Income, Expenses)" };
            panel.Children.Add(new TextBlock { Text = "Categories", Foreground = Brushes.Gray, Margin = new Thickness(0, 2, 0, 0) });
            panel.Children.Add(categoryRangeBox);
        }
        panel.Children.Add(Label("Title"));
        panel.Children.Add(titleBox);
        // When hidden, these checkboxes still return their seeded values in the result.
        if (allowDataOptions)
        {
            panel.Children.Add(headersChk);
            panel.Children.Add(catsChk);
        }
        panel.Children.Add(legendChk);
        panel.Children.Add(labelsChk);
        panel.Children.Add(Label("Value axis format"));
        panel.Children.Add(formatBox);
        panel.Children.Add(Label("Value axis scale"));
        panel.Children.Add(scaleRow);
        panel.Children.Add(error);
        panel.Children.Add(buttonRow);

        Window dialog = new()
        {
            Title = editing ? "Edit chart" : "Insert chart",
            Width = 340,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel,
        };

        ok.Click += (_, _) =>
        {
            // The data range is checked only when its box is shown; the category box is never
            // validated.
            if (allowDataOptions && !CellRange.TryParse(rangeBox.Text, out _))
            {
                error.Text = "Enter a valid range like B6:G10.";
                error.IsVisible = true;
                return;
            }
            foreach (TextBox box in seriesRangeBoxes)
            {
                // Blank series boxes are skipped here and returned as empty strings.
                if (string.IsNullOrWhiteSpace(box.Text)) continue;
                // A box may list several cells or ranges, e.g. "C7, C10" splits into "C7" and "
                // C10", then trimming gives two parts that each must parse; empty pieces from ",,"
                // are dropped.
                foreach (string part in box.Text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
                    if (!CellRange.TryParse(part.Trim(), out _))
                    {
                        error.Text = "Enter valid value cells/ranges like G9:G10 or C7, C10.";
                        error.IsVisible = true;
                        return;
                    }
            }
            // Range is returned even when hidden, carrying initial or defaultRange unchanged. An
            // indeterminate checkbox counts as false.
            dialog.Close(new ChartBuilderResult(
                Kind: (ChartKind)(typeBox.SelectedItem ?? ChartKind.Bar),
                Range: rangeBox.Text ?? string.Empty,
                Title: titleBox.Text,
                FirstRowHeaders: headersChk.IsChecked ?? false,
                FirstColCategories: catsChk.IsChecked ?? false,
                ShowLegend: legendChk.IsChecked ?? false,
                ShowDataLabels: labelsChk.IsChecked ?? false,
                ValueAxisFormat: (AxisNumberFormat)(formatBox.SelectedItem ?? AxisNumberFormat.Number),
                AxisMinimum: ParseOptional(minBox.Text),
                AxisMaximum: ParseOptional(maxBox.Text),
                AxisMajorStep: ParseOptional(stepBox.Text),
                SeriesSources: seriesRangeBoxes.Count > 0 ? seriesRangeBoxes.ConvertAll(static n => n.Text ?? string.Empty) : null,
                CategorySource: categoryRangeBox?.Text));
        };
        // IsCancel also binds Escape to this button, just as IsDefault binds Enter to ok.
        cancel.Click += (_, _) => dialog.Close(null);

        // Shows the window modally over owner; the task completes with the value passed to Close.
        return dialog.ShowDialog<ChartBuilderResult?>(owner);
    }

    /// <summary>
    /// Empty, null or unparsable text gives null, meaning automatic scaling, e.g. "abc" gives null.
    /// NumberStyles.Any also accepts a thousands separator, so "1,000" gives 1000.
    /// </summary>
    private static double? ParseOptional(string? text) =>
        double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : null;

    /// <summary>
    /// The top margin separates each labelled group from the control above it.
    /// </summary>
    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 4, 0, 0),
    };
}
