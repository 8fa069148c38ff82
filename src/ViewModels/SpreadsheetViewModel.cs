/*
 * Keeps one sheet's grid of row and column view models, re-evaluates formulas through a
 * FormulaEngine, and manages charts, defined names and undo history over that grid. Cells are
 * hooked when Initialize or EnsureSize creates them, so each change to a cell's Text calls
 * Recalculate unless suspendRecalc is set. RunBatch, the two load methods and undo restores set
 * that flag while writing and then recalculate once. Recalculate writes formatted results into
 * each cell's ComputedValue and raises DataChanged. Charts are built by splitting a cell range
 * into per-column series, and settings changes replace the chart object in Charts. Undo and redo
 * hold full CellData copies of the grid, taken by Checkpoint before an edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using SpreadsheetEditor.Controls.Formulas;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.ViewModels;

/// <summary>
/// The spreadsheet model: an active cell plus one sheet of rows and columns.
/// Holds the formula engine, merges, images, charts and undo/redo history —
/// the UI binds the <see cref="Rows"/> <see cref="Columns"/> collections into a grid.
/// </summary>
public partial class SpreadsheetViewModel : ObservableObject
{
    /// <summary>
    /// ColumnCount counts Columns entries, not a row's cells, so code that resizes keeps the two in
    /// step.
    /// </summary>
    public int RowCount => Rows.Count;
    public int ColumnCount => Columns.Count;

    /// <summary>Replaces the loaded merged-cell ranges.</summary>
    public void SetMerges(IReadOnlyList<MergeRange> merges) => Merges = merges;

    /// <summary>Replaces the loaded image list.</summary>
    public void SetImages(IReadOnlyList<SheetImage> images) => Images = images;

    /// <summary>Replaces the loaded data bars.</summary>
    public void SetDataBars(IReadOnlyList<SheetDataBar> dataBars) => DataBars = dataBars;

    /// <summary>Raised when cell content changes (drives the document's dirty flag).</summary>
    public event Action? DataChanged;

    /// <summary>
    /// Each row's Cells count is meant to equal Columns.Count; EnsureSize, SetColumnCount and
    /// RestoreCells add or remove a column entry together with one cell in every row.
    /// </summary>
    public AvaloniaList<ColumnViewModel> Columns { get; } = new();
    public AvaloniaList<RowViewModel> Rows { get; } = new();

    [ObservableProperty]
    private string name = "Sheet1";

    /// <summary>Width for columns without an explicit size (used for default sheets and blank inserts).</summary>
    public double DefaultColumnWidth { get; set; } = 90;

    /// <summary>The sheet's merged-cell ranges.</summary>
    public IReadOnlyList<MergeRange> Merges { get; private set; } = new List<MergeRange>();

    /// <summary>The sheet's anchored images.</summary>
    public IReadOnlyList<SheetImage> Images { get; private set; } = new List<SheetImage>();

    /// <summary>The sheet's data bars.</summary>
    public IReadOnlyList<SheetDataBar> DataBars { get; private set; } = new List<SheetDataBar>();

    /// <summary>Charts anchored to cell ranges (rendered above the grid).</summary>
    public AvaloniaList<SheetChart> Charts { get; } = new();

    // Defined names (case-insensitive): name -> the name's refers-to formula.
    private Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read-only view of the defined names; SetNames copies its input into a new case-insensitive
    /// dictionary instead of keeping the caller's instance.
    /// </summary>
    public IReadOnlyDictionary<string, string> Names => names;

    /// <summary>Replaces the loaded defined names.</summary>
    public void SetNames(IReadOnlyDictionary<string, string> names) =>
        this.names = new Dictionary<string, string>(names, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Given to the engine as its name lookup; an unknown name yields null and the engine decides
    /// what that means.
    /// </summary>
    private string? ResolveName(string name) => names.TryGetValue(name, out var f) ? f : null;

    public SpreadsheetViewModel()
    {
        // The engine reads cells through ReadRaw, so formulas see each cell's Text rather than its
        // computed value.
        engine = new FormulaEngine(ReadRaw, ResolveName);
    }

    /// <summary>
    /// Chains to the parameterless constructor so the engine exists before Initialize creates and
    /// hooks cells.
    /// </summary>
    public SpreadsheetViewModel(int rows, int columns) : this()
    {
        Initialize(rows, columns);
    }

    /// <summary>
    /// References outside the current grid read as an empty string instead of throwing.
    /// </summary>
    private string ReadRaw(CellAddress a) => IsValid(a) ? Rows[a.Row].Cells[a.Column].Text : string.Empty;

    /// <summary>
    /// Runs a batch of cell edits with a single recalculation afterwards instead of one per
    /// edit — used for multi-cell writes (Enter/paste over a range).
    /// </summary>
    public void RunBatch(Action action)
    {
        // While set, the Text-change hooks skip recalculation. The finally block clears it even
        // when the action throws; in that case the exception leaves the method and the
        // recalculation below does not run.
        suspendRecalc = true;
        try
        {
            action();
        }
        finally
        {
            suspendRecalc = false;
        }

        Recalculate();
    }

    /// <summary>Recomputes all formula results.</summary>
    public void Recalculate()
    {
        // Capacity is the full grid size; the inner loop uses each row's own cell count.
        var addresses = new List<CellAddress>(RowCount * ColumnCount);
        for (var r = 0; r < RowCount; r++)
        for (var c = 0; c < Rows[r].Cells.Count; c++)
            addresses.Add(new CellAddress(r, c));

        // The engine reports each result through this callback; a null value clears ComputedValue,
        // and a number is formatted with that cell's NumberFormat.
        engine.Recalculate(addresses, (addr, value) =>
        {
            var cell = Rows[addr.Row].Cells[addr.Column];
            cell.ComputedValue = value is null ? null : FormatComputed(value.Value, cell.NumberFormat);
        });

        // Raised after every recalculation, including those that end LoadRows, LoadCellData,
        // RunBatch and undo/redo.
        DataChanged?.Invoke();
    }

    /// <summary>The bounds of the contiguous block of non-empty cells containing or touching
    /// <paramref name="origin"/> — Excel's Ctrl+Shift+8 "current region".</summary>
    public MergeRange GetCurrentRegion(CellAddress origin)
    {
        // An address outside the grid gives a one-cell region at the first cell.
        if (!IsValid(origin))
            return new MergeRange(0, 0, 1, 1);

        // Grow outward until no edge row/column holds content.
        var top = origin.Row;
        var bottom = origin.Row;
        var left = origin.Column;
        var right = origin.Column;
        // The region starts as the origin cell even when that cell is empty. Each pass tests the
        // row or column just past every edge across the current span and keeps looping until a
        // pass adds nothing. Example: origin (2,2) with content at (1,2) and (1,3). The first pass
        // moves top to 1, then finds (1,3) in column 3 and moves right to 3. The second pass grows
        // nothing, giving row 1, column 2, 2 rows by 2 columns.
        bool grew;
        do
        {
            grew = false;
            if (top > 0 && RowHasContent(top - 1, left, right)) { top--; grew = true; }
            if (bottom < RowCount - 1 && RowHasContent(bottom + 1, left, right)) { bottom++; grew = true; }
            if (left > 0 && ColHasContent(left - 1, top, bottom)) { left--; grew = true; }
            if (right < ColumnCount - 1 && ColHasContent(right + 1, top, bottom)) { right++; grew = true; }
        } while (grew);

        return new MergeRange(top, left, bottom - top + 1, right - left + 1);
    }

    private bool RowHasContent(int r, int from, int to)
        => Enumerable.Range(from, to - from + 1).Any(c => CellHasContent(r, c));

    private bool ColHasContent(int c, int from, int to)
        => Enumerable.Range(from, to - from + 1).Any(r => CellHasContent(r, c));

    /// <summary>
    /// Tests DisplayText and treats whitespace as empty, unlike LastNonEmptyRow/Column, which test
    /// Text with IsNullOrEmpty.
    /// </summary>
    private bool CellHasContent(int r, int c) => !string.IsNullOrWhiteSpace(Rows[r].Cells[c].DisplayText);

    /// <summary>Replaces the loaded chart list (e.g. after opening a workbook).</summary>
    public void SetCharts(IReadOnlyList<SheetChart> charts)
    {
        // Clears first so the loaded list fully replaces any existing charts; DataChanged is not
        // raised here.
        Charts.Clear();
        Charts.AddRange(charts);
    }

    /// <summary>Adds a chart of <paramref name="kind"/> over the current region with
    /// heuristically picked options (Excel's Insert-chart ribbon commands).</summary>
    public void InsertChart(ChartKind kind)
    {
        // The chart source is the region around the active cell.
        var region = GetCurrentRegion(ActiveCell);
        var multiColumn = region.ColumnSpan > 1;
        // With several columns, the probe cell is the top of the second column, skipping the
        // likely category column.
        var first = GetCell(new CellAddress(region.Row, multiColumn ? region.Column + 1 : region.Column));
        var multiRow = region.RowSpan > 1;
        // A non-numeric probe, including an empty one, marks the first row as headers when the
        // region has more than one row. Example: "Month", "Sales", "Cost" in the top row of A1:C4
        // gives a probe of "Sales", so headers and categories are both on. LooksNumeric uses the
        // invariant culture with NumberStyles.Any, so text such as "1,234" counts as numeric.
        var firstRow = first is not null && !LooksNumeric(first.DisplayText);
        InsertChart(kind, new CellRange(region.Row, region.Column, region.RowSpan, region.ColumnSpan),
            firstRowHeaders: multiRow && firstRow, firstColCategories: multiColumn,
            title: null, showLegend: true, showDataLabels: false);
    }

    /// <summary>Adds a chart with explicit source/orientation/options (the Chart settings dialog).</summary>
    public void InsertChart(ChartKind kind, CellRange range, bool firstRowHeaders, bool firstColCategories,
        string? title, bool showLegend, bool showDataLabels,
        AxisNumberFormat valueAxisFormat = AxisNumberFormat.Number,
        double? axisMin = null, double? axisMax = null, double? axisStep = null)
    {
        // Series and categories come from BuildChartData, so charts from the ribbon and from the
        // dialog split ranges the same way.
        var (series, categories) = BuildChartData(range, firstRowHeaders, firstColCategories);
        // The chart anchors in the column just right of the source, clamped to the last column.
        // Example: 10 columns and a source at column 0 spanning 3 anchor at column 3; a source at
        // column 7 spanning 3 gives min(10, 9) = 9. A blank title is stored as null.
        Charts.Add(new SheetChart
        {
            Kind = kind,
            Series = series,
            Categories = categories,
            Title = string.IsNullOrWhiteSpace(title) ? null : title,
            ShowLegend = showLegend,
            ShowDataLabels = showDataLabels,
            ValueAxisFormat = valueAxisFormat,
            AxisMinimum = axisMin,
            AxisMaximum = axisMax,
            AxisMajorStep = axisStep,
            SourceRange = range,
            FirstRowHeaders = firstRowHeaders,
            FirstColCategories = firstColCategories,
            AnchorRow = range.Row,
            AnchorColumn = Math.Min(range.Column + range.ColumnSpan, Math.Max(0, ColumnCount - 1)),
            OffsetX = 8,
        });
    }

    /// <summary>
    /// Unlike MoveChart and ResizeChart, this does not raise DataChanged.
    /// </summary>
    public void RemoveChart(SheetChart chart) => Charts.Remove(chart);

    /// <summary>Moves/resizes a chart (drag/resize handles).</summary>
    public void MoveChart(SheetChart chart, int anchorRow, int anchorColumn, double width, double height)
    {
        // The chart object is changed in place here rather than replaced, then DataChanged is
        // raised.
        chart.MoveTo(anchorRow, anchorColumn, width, height);
        DataChanged?.Invoke();
    }

    /// <summary>Resizes a chart (right-edge handle).</summary>
    public void ResizeChart(SheetChart chart, double width, double height)
    {
        chart.ResizeTo(width, height);
        DataChanged?.Invoke();
    }

    /// <summary>Updates a chart's type/options in place (chart settings dialog).</summary>
    public void UpdateChartSettings(SheetChart existing, ChartKind kind, string? title, bool showLegend,
        bool showDataLabels, AxisNumberFormat valueAxisFormat = AxisNumberFormat.Number,
        double? axisMin = null, double? axisMax = null, double? axisStep = null)
    {
        // A chart not in Charts is ignored without error.
        var index = Charts.IndexOf(existing);
        if (index < 0)
        {
            return;
        }

        // A new object goes into the same slot. Series, categories, cached categories, source and
        // all placement fields are copied; only kind, title, legend, labels and axis options take
        // the new values.
        Charts[index] = new SheetChart
        {
            Kind = kind,
            Series = existing.Series,
            Categories = existing.Categories,
            CachedCategories = existing.CachedCategories,
            Title = string.IsNullOrWhiteSpace(title) ? null : title,
            ShowLegend = showLegend,
            ShowDataLabels = showDataLabels,
            ValueAxisFormat = valueAxisFormat,
            AxisMinimum = axisMin,
            AxisMaximum = axisMax,
            AxisMajorStep = axisStep,
            SourceRange = existing.SourceRange,
            FirstRowHeaders = existing.FirstRowHeaders,
            FirstColCategories = existing.FirstColCategories,
            AnchorRow = existing.AnchorRow,
            AnchorColumn = existing.AnchorColumn,
            OffsetX = existing.OffsetX,
            OffsetY = existing.OffsetY,
            ToRow = existing.ToRow,
            ToColumn = existing.ToColumn,
            ToOffsetX = existing.ToOffsetX,
            ToOffsetY = existing.ToOffsetY,
            Width = existing.Width,
            Height = existing.Height,
        };
    }

    /// <summary>Points a chart at new data ranges: one range per existing series plus an
    /// optional shared categories range (blank keeps the existing categories).</summary>
    public void UpdateChartSource(SheetChart existing, IReadOnlyList<string> seriesRanges,
        string categoryRange, ChartKind kind, string? title, bool showLegend, bool showDataLabels,
        AxisNumberFormat valueAxisFormat = AxisNumberFormat.Number,
        double? axisMin = null, double? axisMax = null, double? axisStep = null)
    {
        var index = Charts.IndexOf(existing);
        if (index < 0)
        {
            return;
        }

        var series = new List<ChartSeriesSpec>();
        // There is one output series per existing series, and extra entries in seriesRanges are
        // ignored. A missing entry, or one where ParseRanges yields no ranges, keeps the original
        // ranges and cached values. A parsed range drops the cached values (null) so the new cells
        // supply the data.
        for (var i = 0; i < existing.Series.Count; i++)
        {
            var original = existing.Series[i];
            var ranges = seriesRanges is null || i >= seriesRanges.Count
                ? new List<CellRange>()
                : ChartSeriesSpec.ParseRanges(seriesRanges[i]);
            series.Add(ranges.Count > 0
                ? new ChartSeriesSpec(original.Title, ranges, null)
                : new ChartSeriesSpec(original.Title, original.Ranges, original.CachedValues));
        }

        CellRange? categories;
        IReadOnlyList<string>? cachedCategories;
        // There are three cases for categories. Blank keeps the existing range and cached labels.
        // A parsable range replaces them and clears the cache. Otherwise the text is split on
        // commas and semicolons into literal labels: "North, South;;East" becomes North, South,
        // East when TryParse rejects it.
        if (string.IsNullOrWhiteSpace(categoryRange))
        {
            categories = existing.Categories;
            cachedCategories = existing.CachedCategories;
        }
        else if (CellRange.TryParse(categoryRange, out var parsed))
        {
            categories = parsed;
            cachedCategories = null;
        }
        else
        {
            // Not a range: treat the entered value as literal category labels.
            categories = null;
            cachedCategories = categoryRange.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        // SourceRange and the header/category flags stay unchanged even though the series may now
        // point elsewhere; placement is copied as well.
        Charts[index] = new SheetChart
        {
            Kind = kind,
            Series = series,
            Categories = categories,
            CachedCategories = cachedCategories,
            Title = string.IsNullOrWhiteSpace(title) ? null : title,
            ShowLegend = showLegend,
            ShowDataLabels = showDataLabels,
            ValueAxisFormat = valueAxisFormat,
            AxisMinimum = axisMin,
            AxisMaximum = axisMax,
            AxisMajorStep = axisStep,
            SourceRange = existing.SourceRange,
            FirstRowHeaders = existing.FirstRowHeaders,
            FirstColCategories = existing.FirstColCategories,
            AnchorRow = existing.AnchorRow,
            AnchorColumn = existing.AnchorColumn,
            OffsetX = existing.OffsetX,
            OffsetY = existing.OffsetY,
            ToRow = existing.ToRow,
            ToColumn = existing.ToColumn,
            ToOffsetX = existing.ToOffsetX,
            ToOffsetY = existing.ToOffsetY,
            Width = existing.Width,
            Height = existing.Height,
        };
    }

    /// <summary>Re-syncs a chart's data with its current source range (e.g. after switching
    /// row/column orientation), keeping its position and options.</summary>
    public void UpdateChart(SheetChart existing, ChartKind kind, CellRange range, bool firstRowHeaders,
        bool firstColCategories, string? title, bool showLegend, bool showDataLabels,
        AxisNumberFormat valueAxisFormat = AxisNumberFormat.Number,
        double? axisMin = null, double? axisMax = null, double? axisStep = null)
    {
        var index = Charts.IndexOf(existing);
        if (index < 0)
        {
            return;
        }

        // Rebuilds series and categories from the new range as InsertChart does, but keeps the
        // existing placement. CachedCategories is not carried over.
        var (series, categories) = BuildChartData(range, firstRowHeaders, firstColCategories);
        Charts[index] = new SheetChart
        {
            Kind = kind,
            Series = series,
            Categories = categories,
            Title = string.IsNullOrWhiteSpace(title) ? null : title,
            ShowLegend = showLegend,
            ShowDataLabels = showDataLabels,
            ValueAxisFormat = valueAxisFormat,
            AxisMinimum = axisMin,
            AxisMaximum = axisMax,
            AxisMajorStep = axisStep,
            SourceRange = range,
            FirstRowHeaders = firstRowHeaders,
            FirstColCategories = firstColCategories,
            AnchorRow = existing.AnchorRow,
            AnchorColumn = existing.AnchorColumn,
            OffsetX = existing.OffsetX,
            OffsetY = existing.OffsetY,
            ToRow = existing.ToRow,
            ToColumn = existing.ToColumn,
            ToOffsetX = existing.ToOffsetX,
            ToOffsetY = existing.ToOffsetY,
            Width = existing.Width,
            Height = existing.Height,
        };
    }

    /// <summary>Splits a source range into chart series (per data column, named from the
    /// first row) and an optional shared category range.</summary>
    private (List<ChartSeriesSpec> Series, CellRange? Categories) BuildChartData(
        CellRange range, bool firstRowHeaders, bool firstColCategories)
    {
        // Category and header options apply only when the range has more than one column or row,
        // respectively. Example: A1:C4 (row 0, column 0, 4 rows, 3 columns) with both options on
        // gives series in columns 1 and 2, named from row 0, each with range (1, c, 3, 1), and
        // categories (1, 0, 3, 1). Math.Max keeps at least one data row.
        var hasCats = firstColCategories && range.ColumnSpan > 1;
        var seriesStartCol = hasCats ? range.Column + 1 : range.Column;
        var hasHeaders = firstRowHeaders && range.RowSpan > 1;
        var dataStartRow = hasHeaders ? range.Row + 1 : range.Row;
        var dataRows = Math.Max(1, range.RowSpan - (hasHeaders ? 1 : 0));

        var series = new List<ChartSeriesSpec>();
        for (var c = seriesStartCol; c < range.Column + range.ColumnSpan; c++)
        {
            // Header names fall back to an empty string when the cell is missing. Without headers,
            // numbering starts at 1 from the first series column.
            var name = hasHeaders
                ? GetCell(new CellAddress(range.Row, c))?.DisplayText ?? ""
                : $"Series {c - seriesStartCol + 1}";
            series.Add(new ChartSeriesSpec(name, new CellRange(dataStartRow, c, dataRows, 1), null));
        }

        var categories = hasCats
            ? new CellRange(dataStartRow, range.Column, dataRows, 1)
            : (CellRange?)null;
        return (series, categories);
    }

    private static bool LooksNumeric(string s)
        => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Only Number results use the cell's number format; every other kind uses the value's own
    /// Display text.
    /// </summary>
    private static string FormatComputed(CellValue value, string? numberFormat)
        => value.Kind == CellValueKind.Number
            ? NumberFormatter.Format(value.Number, numberFormat)
            : value.Display();

    /// <summary>
    /// The generated ActiveCell property is the origin for InsertChart's current region; Initialize
    /// resets it to the first cell.
    /// </summary>
    [ObservableProperty]
    private CellAddress activeCell;

    private readonly FormulaEngine engine;
    /// <summary>
    /// This is a plain bool rather than a counter, so whichever code clears it ends the suspension
    /// for every caller.
    /// </summary>
    private bool suspendRecalc;
    private void HookCell(CellViewModel cell)
    {
        // Only Text changes trigger a recalculation; changes to other cell properties, such as
        // NumberFormat, do not.
        cell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CellViewModel.Text) && !suspendRecalc)
            {
                Recalculate();
            }
        };
    }

    /// <summary>
    /// Resets the grid, charts, merges, images and data bars. Defined names and the undo/redo
    /// stacks are left as they are.
    /// </summary>
    public void Initialize(int rows, int columns)
    {
        Columns.Clear();
        Rows.Clear();
        Charts.Clear();
        Merges = new List<MergeRange>();
        Images = new List<SheetImage>();
        DataBars = new List<SheetDataBar>();
        // Column and row objects are built into arrays first and then added with one AddRange call
        // each, rather than item by item.
        var cols = new ColumnViewModel[columns];
        for (var c = 0; c < columns; c++)
        {
            cols[c] = new ColumnViewModel(c, DefaultColumnWidth);
        }

        Columns.AddRange(cols);

        var rs = new RowViewModel[rows];
        for (var r = 0; r < rows; r++)
        {
            // Rows receive r + 1 as their first argument while columns receive the zero-based c.
            // Every cell is hooked before its row joins Rows.
            var row = new RowViewModel(r + 1, columns);
            foreach (var cell in row.Cells)
            {
                HookCell(cell);
            }

            rs[r] = row;
        }

        Rows.AddRange(rs);
        ActiveCell = new CellAddress(0, 0);
    }

    /// <summary>
    /// The column bound is ColumnCount, which assumes every row has that many cells.
    /// </summary>
    public bool IsValid(CellAddress address) =>
        address.Row >= 0 && address.Row < RowCount && address.Column >= 0 && address.Column < ColumnCount;

    public CellViewModel? GetCell(CellAddress address) =>
        IsValid(address) ? Rows[address.Row].Cells[address.Column] : null;

    /// <summary>
    /// Grows the grid so the address fits, then sets Text; that goes through the hook and
    /// recalculates unless a batch is running.
    /// </summary>
    public void SetCell(CellAddress address, string text)
    {
        EnsureSize(address.Row + 1, address.Column + 1);
        Rows[address.Row].Cells[address.Column].Text = text;
    }

    /// <summary>
    /// Only cell data is reset: grid size, charts and the other collections stay unchanged, and
    /// suspendRecalc is not set here.
    /// </summary>
    public void Clear()
    {
        foreach (var row in Rows)
        {
            foreach (var cell in row.Cells)
            {
                cell.ApplyData(CellData.Plain(string.Empty));
            }
        }
    }

    /// <summary>Last row with any content (Excel's used-range edge), or -1 when empty.</summary>
    public int LastNonEmptyRow()
    {
        // Scans upward from the bottom and counts whitespace-only Text as content.
        for (var r = RowCount - 1; r >= 0; r--)
        {
            if (Rows[r].Cells.Any(c => !string.IsNullOrEmpty(c.Text)))
            {
                return r;
            }
        }

        return -1;
    }

    /// <summary>Last column with any content, or -1 when empty.</summary>
    public int LastNonEmptyColumn()
    {
        for (var c = ColumnCount - 1; c >= 0; c--)
        {
            // The bounds check guards rows shorter than ColumnCount.
            if (Rows.Any(row => c < row.Cells.Count && !string.IsNullOrEmpty(row.Cells[c].Text)))
            {
                return c;
            }
        }

        return -1;
    }

    public void SetRowCount(int rows)
    {
        // Example: if row 49 is the last row with data, a request for 10 rows becomes 50; a
        // request for 0 on an empty sheet becomes 1.
        rows = Math.Max(rows, LastNonEmptyRow() + 1); // never drop rows holding data
        rows = Math.Max(rows, 1);
        if (rows > RowCount)
        {
            EnsureSize(rows, ColumnCount);
        }
        else
        {
            while (RowCount > rows)
            {
                Rows.RemoveAt(RowCount - 1);
            }
        }
    }

    public void SetColumnCount(int columns)
    {
        // Same rule as SetRowCount: the column count never drops below the last used column plus
        // one, and never below 1.
        columns = Math.Max(columns, LastNonEmptyColumn() + 1); // never lose data
        columns = Math.Max(columns, 1);
        if (columns > ColumnCount)
        {
            EnsureSize(RowCount, columns);
        }
        else
        {
            while (ColumnCount > columns)
            {
                // Removes the column entry and the last cell of every row together, keeping the
                // grid rectangular.
                Columns.RemoveAt(ColumnCount - 1);
                foreach (var row in Rows)
                {
                    row.Cells.RemoveAt(row.Cells.Count - 1);
                }
            }
        }
    }

    public void EnsureSize(int rows, int columns)
    {
        // Columns grow first, so rows added afterwards are built with the new ColumnCount. Each
        // new column's index is the count before it is added, and every new cell is hooked.
        while (ColumnCount < columns)
        {
            Columns.Add(new ColumnViewModel(ColumnCount, DefaultColumnWidth));
            foreach (var row in Rows)
            {
                var cell = new CellViewModel();
                HookCell(cell);
                row.Cells.Add(cell);
            }
        }

        while (RowCount < rows)
        {
            // New rows are numbered RowCount + 1, continuing the one-based numbering from
            // Initialize.
            var row = new RowViewModel(RowCount + 1, ColumnCount);
            foreach (var cell in row.Cells)
            {
                HookCell(cell);
            }

            Rows.Add(row);
        }
    }

    public void LoadRows(IReadOnlyList<IReadOnlyList<string>> data)
    {
        // The size comes from the data, at least 1x1; the widest row sets the width, and shorter
        // rows leave their trailing cells empty.
        var rows = Math.Max(data.Count, 1);
        var columns = Math.Max(data.Count == 0 ? 1 : data.Max(r => r.Count), 1);
        Initialize(rows, columns);
        // Set so the per-cell Text writes don't each recalculate; one recalculation follows the
        // loop.
        suspendRecalc = true;
        for (var r = 0; r < data.Count; r++)
        {
            for (var c = 0; c < data[r].Count; c++)
            {
                Rows[r].Cells[c].Text = data[r][c];
            }
        }

        suspendRecalc = false;
        Recalculate();
    }

    /// <summary>
    /// Exports raw Text, so formulas appear as entered rather than as their computed results.
    /// </summary>
    public List<List<string>> ToRows() => Rows.Select(r => r.Cells.Select(c => c.Text).ToList()).ToList();

    public void LoadCellData(IReadOnlyList<IReadOnlyList<CellData>> data)
    {
        var rows = Math.Max(data.Count, 1);
        var columns = Math.Max(data.Count == 0 ? 1 : data.Max(r => r.Count), 1);
        Initialize(rows, columns);
        suspendRecalc = true;
        for (var r = 0; r < data.Count; r++)
        {
            for (var c = 0; c < data[r].Count; c++)
            {
                Rows[r].Cells[c].ApplyData(data[r][c]);
            }
        }

        suspendRecalc = false;
        Recalculate();
    }

    /// <summary>
    /// The snapshot form used by the undo and redo stacks.
    /// </summary>
    public List<List<CellData>> ToCellData() => Rows.Select(r => r.Cells.Select(c => c.ToData()).ToList()).ToList();

    // ---------------- Undo / redo ----------------
    //
    // Snapshot-based history: Checkpoint records the state BEFORE a change; Undo/Redo swap
    // snapshots. Depth is fixed.

    private const int MaxUndoDepth = 100;

    /// <summary>
    /// The top of each stack is its last element; when the depth passes MaxUndoDepth, the oldest
    /// snapshot (index 0) is dropped.
    /// </summary>
    private readonly List<List<List<CellData>>> undoStack = new();
    private readonly List<List<List<CellData>>> redoStack = new();

    public bool CanUndo => undoStack.Count > 0;
    public bool CanRedo => redoStack.Count > 0;

    /// <summary>Raised when the undo/redo availability changes (menu/toolbar refresh).</summary>
    public event Action? UndoStateChanged;

    /// <summary>Records the current state as an undoable step (call before mutating).</summary>
    public void Checkpoint()
    {
        var snapshot = ToCellData();
        // Skips a checkpoint whose cells equal the last snapshot, so repeated calls without edits
        // add no empty steps.
        if (undoStack.Count > 0 && SameCells(undoStack[^1], snapshot))
        {
            return; // nothing changed since the last step
        }

        undoStack.Add(snapshot);
        // Example: the 101st snapshot pushes the count to 101 and evicts the oldest, leaving 100.
        if (undoStack.Count > MaxUndoDepth)
        {
            undoStack.RemoveAt(0);
        }

        // Any new step clears the redo history.
        redoStack.Clear();
        UndoStateChanged?.Invoke();
    }

    public void Undo()
    {
        if (undoStack.Count == 0)
        {
            return;
        }

        // The current state goes onto the redo stack first so Redo can return to it.
        redoStack.Add(ToCellData());
        var snapshot = undoStack[^1];
        undoStack.RemoveAt(undoStack.Count - 1);
        RestoreCells(snapshot);
        UndoStateChanged?.Invoke();
    }

    public void Redo()
    {
        if (redoStack.Count == 0)
        {
            return;
        }

        // Mirrors Undo: the current state goes back onto the undo stack before the redo snapshot
        // is restored.
        undoStack.Add(ToCellData());
        var snapshot = redoStack[^1];
        redoStack.RemoveAt(redoStack.Count - 1);
        RestoreCells(snapshot);
        UndoStateChanged?.Invoke();
    }

    private void RestoreCells(List<List<CellData>> snapshot)
    {
        // Brings the grid to the snapshot's shape (widest row, at least 1x1) by growing with
        // EnsureSize and then trimming. Existing row and column objects are reused rather than
        // rebuilt with Initialize, so charts, merges and images survive.
        var rows = Math.Max(snapshot.Count, 1);
        var columns = Math.Max(snapshot.Count == 0 ? 1 : snapshot.Max(r => r.Count), 1);
        EnsureSize(rows, columns);
        while (RowCount > rows)
        {
            Rows.RemoveAt(RowCount - 1);
        }

        while (ColumnCount > columns)
        {
            Columns.RemoveAt(ColumnCount - 1);
            foreach (var row in Rows)
            {
                row.Cells.RemoveAt(row.Cells.Count - 1);
            }
        }

        suspendRecalc = true;
        for (var r = 0; r < snapshot.Count; r++)
        {
            // The bound check on the row's cell count covers snapshot rows longer than the current
            // cells.
            for (var c = 0; c < snapshot[r].Count && c < Rows[r].Cells.Count; c++)
            {
                Rows[r].Cells[c].ApplyData(snapshot[r][c]);
            }
        }

        suspendRecalc = false;
        Recalculate();
    }

    /// <summary>
    /// Equal only when row counts, every row length and each CellData, compared with its own
    /// equality, all match.
    /// </summary>
    private static bool SameCells(List<List<CellData>> a, List<List<CellData>> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var r = 0; r < a.Count; r++)
        {
            if (a[r].Count != b[r].Count || !a[r].SequenceEqual(b[r]))
            {
                return false;
            }
        }

        return true;
    }

}
