using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Media;
using SkiaSharp;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.ViewModels;

namespace SpreadsheetEditor.Controls.Printing;

/// <summary>
/// Renders a worksheet grid to a multi-page PDF. The grid runs through the last non-empty cell. Its
/// columns are scaled to fit one page width and its rows are split across pages. Output includes cell
/// fills, data bars, runs (bold/italic/underline/strikethrough, per-run colors and fills), borders,
/// merged ranges, alignment, spill onto adjacent empty cells, and charts. Pages are US Letter portrait.
/// </summary>
public static class SpreadsheetPdfExporter
{
    // US Letter in points.
    private const float PageWidth = 612f;   // 8.5in
    private const float PageHeight = 792f;  // 11in
    private const float Margin = 36f;       // 0.5in

    // No title header: every page gets the full grid height.
    private const float TitleHeight = 0f;
    private const double PxToPt = 0.75; // the grid measures at 96 px/in; the PDF is 72 pt/in

    private static readonly SKColor GridLineColor = new(200, 200, 200);
    private static readonly SKColor TextColor = SKColors.Black;

    // Total horizontal text padding of a cell: 3px on each side.
    private const double CellTextPadding = 6;

    /// <summary>
    /// Exports <paramref name="sheet"/> as a PDF to <paramref name="stream"/>. <paramref name="charts"/>
    /// (optional) are per-chart sheet-coordinate rectangles plus PNG bytes rasterizing each chart, drawn
    /// over their pages.
    /// </summary>
    public static void Export(SpreadsheetViewModel sheet, Stream stream, IReadOnlyList<ChartImage>? charts = null)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(stream);

        var layout = ComputeLayout(sheet);
        var typefaces = new Dictionary<TypefaceKey, SKTypeface>();
        try
        {
            var metadata = new SKDocumentPdfMetadata { Title = sheet.Name };
            using var document = SKDocument.CreatePdf(stream, metadata);
            for (int p = 0; p < layout.Pages.Count; p++)
            {
                var canvas = document.BeginPage(PageWidth, PageHeight);
                try
                {
                    DrawPage(canvas, sheet, charts, layout, p, typefaces);
                }
                finally
                {
                    // EndPage sits in finally so every BeginPage is matched even when drawing
                    // throws.
                    document.EndPage();
                }
            }
            document.Close();
        }
        finally
        {
            // The typeface cache lives for the whole export and is shared by all pages; typefaces
            // are disposed only after the document has been disposed.
            foreach (var typeface in typefaces.Values)
            {
                typeface.Dispose();
            }
        }
    }

    /// <summary>
    /// Renders the sheet's printed pages, with the same layout the PDF export draws, to bitmaps at
    /// <paramref name="dpi"/> on a white ground.
    /// </summary>
    internal static List<SKBitmap> RenderPages(SpreadsheetViewModel sheet, IReadOnlyList<ChartImage>? charts, float dpi)
    {
        var layout = ComputeLayout(sheet);
        float dpiScale = dpi / 72f;
        // For example, 144 dpi gives dpiScale 2 and a 1224×1584 bitmap. The floor of 1 keeps a
        // tiny or zero dpi from asking for an empty bitmap.
        int width = Math.Max(1, (int)Math.Ceiling(PageWidth * dpiScale));
        int height = Math.Max(1, (int)Math.Ceiling(PageHeight * dpiScale));

        var bitmaps = new List<SKBitmap>();
        var typefaces = new Dictionary<TypefaceKey, SKTypeface>();
        try
        {
            for (int p = 0; p < layout.Pages.Count; p++)
            {
                var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
                using (var canvas = new SKCanvas(bitmap))
                {
                    canvas.Clear(SKColors.White);
                    canvas.Scale(dpiScale);
                    DrawPage(canvas, sheet, charts, layout, p, typefaces);
                }
                // The caller owns the returned bitmaps and has to dispose them.
                bitmaps.Add(bitmap);
            }
        }
        finally
        {
            foreach (var typeface in typefaces.Values)
            {
                typeface.Dispose();
            }
        }
        return bitmaps;
    }

    /// <summary>
    /// The complete page breakdown, computed once up front and shared by every page.
    /// </summary>
    private sealed class PageLayout
    {
        public int LastRow { get; init; }
        public int LastColumn { get; init; }
        public Dictionary<(int Row, int Column), MergeRange> Anchors { get; init; } = [];
        public HashSet<(int Row, int Column)> Covered { get; init; } = [];
        public Dictionary<(int Row, int Column), (int Left, int Right)> Spills { get; init; } = [];
        public HashSet<(int Row, int Column)> NoLeftBorder { get; init; } = [];
        public HashSet<(int Row, int Column)> NoRightBorder { get; init; } = [];
        public double Scale { get; init; }
        public float[] ColumnLeft { get; init; } = [];
        public float[] RowHeightPt { get; init; } = [];
        public double[] RowTopPx { get; init; } = [];
        public float GridTop { get; init; }
        public float ContentBottom { get; init; }
        public List<(int Start, int End)> Pages { get; init; } = [];
    }

    /// <summary>Merge anchors and covered cells, the grid's merge resolution: the anchor paints a span
    /// box; every other cell in the span is covered (no text, no border).</summary>
    private static (Dictionary<(int Row, int Column), MergeRange> Anchors, HashSet<(int Row, int Column)> Covered)
        BuildMergeMaps(SpreadsheetViewModel sheet)
    {
        var anchors = new Dictionary<(int Row, int Column), MergeRange>();
        var covered = new HashSet<(int Row, int Column)>();
        foreach (var merge in sheet.Merges)
        {
            // If two merges share an anchor, the later one wins in Anchors, but the cells of both
            // stay covered.
            anchors[(merge.Row, merge.Column)] = merge;
            for (int r = merge.Row; r < merge.Row + merge.RowSpan; r++)
            {
                for (int c = merge.Column; c < merge.Column + merge.ColumnSpan; c++)
                {
                    if (r != merge.Row || c != merge.Column)
                        covered.Add((r, c));
                }
            }
        }
        return (anchors, covered);
    }

    /// <summary>
    /// Computes the page breakdown and the printed-data grid metrics, measured from the document model
    /// (<see cref="SpreadsheetViewModel.LastNonEmptyRow"/>). When the columns are wider than the page
    /// content width they are scaled down to fit it. Rows are packed onto pages in order, each page
    /// taking as many whole rows as fit (at least one).
    /// </summary>
    private static PageLayout ComputeLayout(SpreadsheetViewModel sheet)
    {
        // A negative result is clamped to row 0, so an empty sheet still yields one row and one
        // page.
        int lastRow = Math.Max(sheet.LastNonEmptyRow(), 0);
        // Column 0 is always printed, even when every cell is empty.
        int lastColumn = LastNonEmptyColumn(sheet, lastRow);

        var (anchors, covered) = BuildMergeMaps(sheet);

        // Shrink the columns to fit one page width.
        const float contentWidth = PageWidth - 2 * Margin;
        double colPt = 0;
        for (int c = 0; c <= lastColumn; c++)
        {
            colPt += ColumnWidthPx(sheet, c) * PxToPt;
        }
        // Columns are only ever shrunk, never enlarged. For example, ten 100px columns are 750pt
        // against a 540pt content width, so scale is 0.72 and one sheet px prints as 0.54pt.
        double scale = colPt > contentWidth && colPt > 0 ? contentWidth / colPt : 1;
        double ptPerPx = PxToPt * scale;

        // Column left-positions (scaled); right == left + width, so adjacent cells share an exact edge.
        var colLeft = new float[lastColumn + 2];
        colLeft[0] = Margin;
        for (int c = 0; c <= lastColumn; c++)
        {
            colLeft[c + 1] = colLeft[c] + (float)(ColumnWidthPx(sheet, c) * ptPerPx);
        }

        var rowHeightPt = new float[lastRow + 1];
        // Kept in unscaled sheet px, not points, because chart positions arrive in sheet px and
        // are compared against these tops.
        var rowTopPx = new double[lastRow + 2]; // top edge of each row, in page px from the first printed row
        for (int r = 0; r <= lastRow; r++)
        {
            double heightPx = RowHeightPx(sheet, r);
            rowHeightPt[r] = (float)(heightPx * ptPerPx);
            rowTopPx[r + 1] = rowTopPx[r] + heightPx;
        }

        // The grid always starts at the first printed row (no title header).
        float gridTop = Margin + TitleHeight;
        float contentBottom = PageHeight - Margin;

        var pages = new List<(int Start, int End)>();
        for (int start = 0; start <= lastRow;)
        {
            float y = gridTop;
            int end = start;
            // The end == start test puts at least one row on every page, so the loop always
            // advances; a row taller than the content area gets a page to itself and is clipped at
            // the bottom margin.
            while (end <= lastRow && (end == start || y + rowHeightPt[end] <= contentBottom))
            {
                y += rowHeightPt[end];
                end++;
            }
            pages.Add((start, end));
            start = end;
        }

        // Spill across empty neighbours (stops at merges, data bars and data).
        var (spills, noLeftBorder, noRightBorder) = ComputeSpills(sheet, lastRow, lastColumn, covered);

        return new PageLayout
        {
            LastRow = lastRow, LastColumn = lastColumn, Anchors = anchors, Covered = covered,
            Spills = spills, NoLeftBorder = noLeftBorder, NoRightBorder = noRightBorder, Scale = ptPerPx,
            ColumnLeft = colLeft, RowHeightPt = rowHeightPt, RowTopPx = rowTopPx, GridTop = gridTop,
            ContentBottom = contentBottom, Pages = pages,
        };
    }

    private static void DrawPage(
        SKCanvas canvas, SpreadsheetViewModel sheet, IReadOnlyList<ChartImage>? charts,
        PageLayout layout, int pageIndex, Dictionary<TypefaceKey, SKTypeface> typefaces)
    {
        var (start, end) = layout.Pages[pageIndex];
        bool lastPage = pageIndex == layout.Pages.Count - 1;
        double pageTopPx = layout.RowTopPx[start];
        double pageBottomPx = layout.RowTopPx[end];

        // Clip to the content area.
        canvas.Save();
        canvas.ClipRect(
            new SKRect(Margin, layout.GridTop, PageWidth - Margin, layout.ContentBottom),
            SKClipOperation.Intersect, antialias: false);

        float rowTop = layout.GridTop;
        for (int r = start; r < end; r++)
        {
            // Spilling cells are drawn in a second pass, so the fills of the cells they spill onto lie under their text.
            for (int pass = 0; pass < 2; pass++)
            for (int c = 0; c <= layout.LastColumn; c++)
            {
                if (layout.Covered.Contains((r, c)))
                    continue; // paints nothing (no border) — the anchor's span box draws it
                // Each cell is drawn in exactly one pass: pass 0 takes the cells without a spill,
                // pass 1 those with one. Dropping this test would draw every cell twice.
                if (layout.Spills.ContainsKey((r, c)) != (pass == 1))
                    continue;

                var cell = sheet.GetCell(new CellAddress(r, c));
                int colSpan = 1;
                int rowSpan = 1;
                if (layout.Anchors.TryGetValue((r, c), out var merge))
                {
                    colSpan = merge.ColumnSpan;
                    rowSpan = merge.RowSpan;
                }

                float left = layout.ColumnLeft[c];
                // Clamped so that a merge reaching past the last printed column ends at the grid's
                // right edge instead of indexing past ColumnLeft.
                float right = layout.ColumnLeft[Math.Min(c + colSpan, layout.LastColumn + 1)];
                float bottom = rowTop;
                // A merge that runs onto the next page still gets its full height here; the page
                // clip cuts off the part below ContentBottom.
                for (int rr = r; rr < r + rowSpan && rr <= layout.LastRow; rr++)
                {
                    bottom += layout.RowHeightPt[rr];
                }

                var rect = new SKRect(left, rowTop, right, bottom);
                var textRect = rect;
                if (layout.Spills.TryGetValue((r, c), out var spill))
                {
                    // Cannot go below index 0, because EmptyRun never counts past column 0.
                    float spillLeft = layout.ColumnLeft[c - spill.Left];
                    float spillRight = layout.ColumnLeft[Math.Min(c + spill.Right + 1, layout.LastColumn + 1)];
                    textRect = new SKRect(spillLeft, rect.Top, spillRight, rect.Bottom);
                }

                DrawCell(canvas, cell, rect, textRect, (float)layout.Scale, typefaces, FindDataBar(sheet, r, c),
                    layout.NoLeftBorder.Contains((r, c)), layout.NoRightBorder.Contains((r, c)));
            }
            rowTop += layout.RowHeightPt[r];
        }

        // Charts whose top falls on this page, drawn over the grid; the last page also takes the charts
        // anchored below its last row.
        if (charts is not null)
        {
            foreach (var chart in charts)
            {
                // Charts with no image data or a zero size are skipped. A chart that starts above
                // the first printed row is never drawn, and one that crosses a page break is drawn
                // only on the page where its top lies, clipped at the bottom.
                if (chart.Png is { Length: > 0 } && chart.Width > 0 && chart.Height > 0
                    && chart.Top >= pageTopPx
                    && (lastPage || chart.Top < pageBottomPx))
                {
                    DrawChart(canvas, chart, layout.GridTop, pageTopPx, layout.Scale);
                }
            }
        }

        canvas.Restore();
    }

    private static void DrawChart(SKCanvas canvas, ChartImage chart, float gridTop, double pageTopPx, double scale)
    {
        using var image = SKImage.FromEncodedData(chart.Png);
        // Data that cannot be decoded gives no image, and the chart is silently left out.
        if (image is null)
        {
            return;
        }
        // Full chart prints: page-local top/left from its fixed sheet-px top, width/height scaled to pt.
        float x = Margin + (float)(chart.Left * scale);
        // Sheet px map to page points through the same ptPerPx as the grid. With Top 900px, a page
        // that starts at 800px and a scale of 0.54, the chart's top is 54pt below GridTop.
        float y = gridTop + (float)((chart.Top - pageTopPx) * scale);
        float right = x + (float)(chart.Width * scale);
        float bottom = y + (float)(chart.Height * scale);
        var dest = new SKRect(x, y, right, bottom);
        canvas.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear), null);
    }

    private static void DrawCell(
        SKCanvas canvas, CellViewModel? cell, SKRect rect, SKRect textRect, float scale,
        Dictionary<TypefaceKey, SKTypeface> typefaces, SheetDataBar? dataBar, bool omitLeftBorder, bool omitRightBorder)
    {
        // Fill first, then the data bar, then borders, then the text (skipped when the bar hides the value).
        if (cell?.BackgroundColor is Color fill)
        {
            using var fillPaint = new SKPaint { Color = ToSkColor(fill), Style = SKPaintStyle.Fill };
            canvas.DrawRect(rect, fillPaint);
        }

        if (dataBar is not null)
        {
            // Bar length proportional to the value within the bar's range, clamped; non-numeric counts as the minimum.
            double value = ParseNumber(cell?.DisplayText) ?? dataBar.Min;
            // A range with Max <= Min gives fraction 0, and the check below then draws no bar.
            double fraction = dataBar.Max > dataBar.Min
                ? Math.Clamp((value - dataBar.Min) / (dataBar.Max - dataBar.Min), 0, 1)
                : 0;
            // The inset is one sheet px in points, so the bar sits just inside the cell edges at
            // any scale.
            float inset = scale;
            float barRight = rect.Left + inset + (float)((rect.Width - 2f * inset) * fraction);
            if (barRight > rect.Left + inset)
            {
                using var barPaint = new SKPaint { Color = ToSkColor(dataBar.Color), Style = SKPaintStyle.Fill, IsAntialias = true };
                canvas.DrawRect(new SKRect(rect.Left + inset, rect.Top + inset, barRight, rect.Bottom - inset), barPaint);
            }
        }

        // Cell borders: a thin grid line on every side; the left/right sides are omitted inside a spill span.
        using var borderPaint = new SKPaint { Color = GridLineColor, Style = SKPaintStyle.Stroke, StrokeWidth = 0.5f, IsAntialias = true };
        canvas.DrawLine(rect.Left, rect.Top, rect.Right, rect.Top, borderPaint);
        canvas.DrawLine(rect.Left, rect.Bottom, rect.Right, rect.Bottom, borderPaint);
        if (!omitLeftBorder)
        {
            canvas.DrawLine(rect.Left, rect.Top, rect.Left, rect.Bottom, borderPaint);
        }
        if (!omitRightBorder)
        {
            canvas.DrawLine(rect.Right, rect.Top, rect.Right, rect.Bottom, borderPaint);
        }

        // Empty cells and cells whose bar hides the value still get their fill, bar and grid
        // lines; only the text is skipped.
        if (cell is null || (dataBar is not null && !dataBar.ShowValue))
        {
            return;
        }

        var runs = cell.EffectiveRuns;
        if (runs.Count == 0 || runs.All(static r => string.IsNullOrEmpty(r.Text)))
        {
            return;
        }

        // cell.FontSize is treated as sheet px and scaled like the grid, with a floor of 1 so a
        // heavy shrink still gives a usable font.
        float fontPx = (float)(cell.FontSize * scale);
        if (fontPx < 1)
        {
            fontPx = 1;
        }
        // One-sided text inset: the inked left border line already separates the value from the
        // previous column, so the inset uses the grid's 3px text padding rather than the cell padding.
        float padding = 3f * scale;
        // When textRect is no wider than twice the padding, no text is drawn at all.
        if (textRect.Width - 2 * padding <= 0)
        {
            return;
        }

        // One font per run, measured once. Vertical placement centers on the first run's metrics.
        var measured = new List<(CellRun Run, SKFont Font, float Width)>(runs.Count);
        float runsWidth = 0;
        foreach (var run in runs)
        {
            if (string.IsNullOrEmpty(run.Text))
            {
                continue;
            }
            var typeface = GetTypeface(typefaces, cell.FontFamily, run.Bold, run.Italic);
            var font = new SKFont(typeface, fontPx);
            float width = font.MeasureText(run.Text);
            measured.Add((run, font, width));
            runsWidth += width;
        }
        if (measured.Count == 0)
        {
            return;
        }

        try
        {
            // Centered text ignores the padding and may start left of it when the runs are wider
            // than textRect.
            float x = cell.TextAlignment switch
            {
                TextAlignment.Center => textRect.Left + (textRect.Width - runsWidth) / 2f,
                TextAlignment.Right => textRect.Right - padding - runsWidth,
                _ => textRect.Left + padding,
            };

            var metrics = measured[0].Font.Metrics;
            // Skia reports Ascent as negative, so this centers the ascent-to-descent box on MidY.
            // With Ascent -10 and Descent 3, the baseline sits 3.5pt below MidY.
            float baseline = textRect.MidY - (metrics.Ascent + metrics.Descent) / 2f;

            canvas.Save();
            // The clip is pulled in 0.5pt at the left and right so glyphs and run fills stop short
            // of the border lines.
            canvas.ClipRect(
                new SKRect(textRect.Left + 0.5f, textRect.Top, textRect.Right - 0.5f, textRect.Bottom),
                SKClipOperation.Intersect, antialias: false);
            using var paint = new SKPaint { IsAntialias = true };
            foreach (var (run, font, width) in measured)
            {
                if (run.Background is Color runFill)
                {
                    using var runBgPaint = new SKPaint { Color = ToSkColor(runFill), Style = SKPaintStyle.Fill };
                    // A run background covers the cell's full height, not just the glyph box, and
                    // is clipped to the text area.
                    canvas.DrawRect(new SKRect(x, rect.Top, x + width, rect.Bottom), runBgPaint);
                }
                paint.Color = run.Foreground is { } color ? ToSkColor(color) : TextColor;
                canvas.DrawText(run.Text, x, baseline, font, paint);

                // Fallbacks when the font has no metrics: underline 12% of the font size below the
                // baseline, strikethrough 30% above it.
                if (run.Underline)
                {
                    float underlineY = baseline + (metrics.UnderlinePosition ?? fontPx * 0.12f);
                    canvas.DrawLine(x, underlineY, x + width, underlineY, paint);
                }
                if (run.Strikethrough)
                {
                    float strikeY = baseline + (metrics.StrikeoutPosition ?? -(fontPx * 0.30f));
                    canvas.DrawLine(x, strikeY, x + width, strikeY, paint);
                }

                x += width;
            }
            canvas.Restore();
        }
        finally
        {
            // Fonts are per cell and disposed here. The typefaces behind them belong to the shared
            // cache and stay alive.
            foreach (var (_, font, _) in measured)
            {
                font.Dispose();
            }
        }
    }

    private readonly record struct TypefaceKey(string Family, bool Bold, bool Italic);

    private static SKTypeface GetTypeface(Dictionary<TypefaceKey, SKTypeface> cache, string? family, bool bold, bool italic)
    {
        // A null family is keyed as an empty string, and the name used for lookup falls back to
        // Calibri when it is blank.
        var key = new TypefaceKey(family ?? string.Empty, bold, italic);
        if (cache.TryGetValue(key, out var typeface))
        {
            return typeface;
        }
        typeface = SKTypeface.FromFamilyName(
            string.IsNullOrWhiteSpace(family) ? "Calibri" : family,
            bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
        cache[key] = typeface;
        return typeface;
    }

    private static SKColor ToSkColor(Color color) => new(color.R, color.G, color.B, color.A);

    private static SheetDataBar? FindDataBar(SpreadsheetViewModel sheet, int row, int column)
    {
        foreach (var b in sheet.DataBars)
        {
            if (row < b.Range.Row || row >= b.Range.Row + b.Range.RowSpan)
                continue;
            if (column < b.Range.Column || column >= b.Range.Column + b.Range.ColumnSpan)
                continue;
            return b;
        }
        return null;
    }

    /// <summary>Excel number-literal parse for the bar fraction: currency/%/thousands decoration, parens
    /// negative. Null = not numeric.</summary>
    private static double? ParseNumber(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        string t = s.Trim();
        // Parentheses are stripped before the percent sign, so "(12%)" parses as -0.12 and
        // "$1,234.50" as 1234.5.
        bool negative = t.StartsWith('(') && t.EndsWith(')');
        if (negative)
            t = t[1..^1];
        bool isPercent = t.EndsWith('%');
        if (isPercent)
            t = t[..^1];
        t = t.Replace("$", string.Empty).Replace(",", string.Empty)
             .Replace("€", string.Empty).Replace("£", string.Empty).Replace(" ", string.Empty).Trim();
        if (!double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            return null;
        if (isPercent)
            value /= 100;
        return negative ? -value : value;
    }

    /// <summary>The grid geometry, mirrored: a column past the data width falls back to the sheet default.</summary>
    private static double ColumnWidthPx(SpreadsheetViewModel sheet, int column)
        => column < sheet.ColumnCount ? sheet.Columns[column].Width : sheet.DefaultColumnWidth;

    /// <summary>The grid geometry, mirrored: an explicit height wins, else the tallest font plus 8px, at least 22px.</summary>
    private static double RowHeightPx(SpreadsheetViewModel sheet, int row)
    {
        // Rows past the model use the 22px minimum height.
        if (row >= sheet.RowCount) return 22;
        if (sheet.Rows[row].Height is { } explicitHeight) return explicitHeight;
        // For example, an 11px font gives max(22, 19) = 22px, and an 18px font gives 26px.
        double fontSize = sheet.Rows[row].Cells.Count == 0 ? CellViewModel.DefaultFontSize : sheet.Rows[row].Cells.Max(c => c.FontSize);
        return Math.Max(22, fontSize + 8);
    }

    private static int LastNonEmptyColumn(SpreadsheetViewModel sheet, int lastRow)
    {
        int last = 0;
        for (int r = 0; r <= lastRow && r < sheet.RowCount; r++)
        {
            var row = sheet.Rows[r];
            // Scans only the columns to the right of the widest one found so far, so each row
            // stops early once it can't widen the result.
            for (int c = row.Cells.Count - 1; c > last; c--)
            {
                if (!string.IsNullOrEmpty(row.Cells[c].DisplayText))
                {
                    last = c;
                    break;
                }
            }
        }
        return last;
    }

    private static (Dictionary<(int Row, int Column), (int Left, int Right)> Spills,
                    HashSet<(int Row, int Column)> NoLeftBorder,
                    HashSet<(int Row, int Column)> NoRightBorder) ComputeSpills(
        SpreadsheetViewModel sheet, int lastRow, int lastColumn, HashSet<(int Row, int Column)> covered)
    {
        var spills = new Dictionary<(int Row, int Column), (int Left, int Right)>();
        var noLeftBorder = new HashSet<(int Row, int Column)>();
        var noRightBorder = new HashSet<(int Row, int Column)>();
        for (int r = 0; r <= lastRow && r < sheet.RowCount; r++)
        {
            var row = sheet.Rows[r];
            for (int c = 0; c <= lastColumn && c < row.Cells.Count; c++)
            {
                if (covered.Contains((r, c)))
                {
                    continue;
                }

                var (left, right) = ComputeSpill(sheet, r, c, row.Cells[c], lastColumn, covered);
                if (left + right == 0)
                {
                    continue;
                }
                spills[(r, c)] = (left, right);
                // The borders between the cells of the spill span are omitted so the text runs across
                // them; the span's outer edges keep theirs.
                for (int cc = c - left; cc < c + right; cc++)
                {
                    noRightBorder.Add((r, cc));
                }
                for (int cc = c - left + 1; cc <= c + right; cc++)
                {
                    noLeftBorder.Add((r, cc));
                }
            }
        }
        return (spills, noLeftBorder, noRightBorder);
    }

    /// <summary>Per-side column span a non-numeric text cell spills across (left-aligned spills right,
    /// right-aligned left, centered both), stopping at the first non-empty, merged or data-bar cell.</summary>
    private static (int Left, int Right) ComputeSpill(
        SpreadsheetViewModel sheet, int row, int column, CellViewModel cell, int lastColumn,
        HashSet<(int Row, int Column)> covered)
    {
        // Cells with a number format never spill, whatever their text.
        if (cell.NumberFormat is not null)
        {
            return (0, 0);
        }

        string value = cell.DisplayText;
        if (string.IsNullOrWhiteSpace(value)
            || double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
            || IsErrorValue(value)
            || FindDataBar(sheet, row, column) is not null)
        {
            return (0, 0);
        }

        var alignment = cell.TextAlignment;
        // Left-aligned text never looks left, and right-aligned text never looks right.
        int leftRun = alignment != TextAlignment.Left ? EmptyRun(sheet, row, column, -1, lastColumn, covered) : 0;
        int rightRun = alignment != TextAlignment.Right ? EmptyRun(sheet, row, column, +1, lastColumn, covered) : 0;
        if (leftRun == 0 && rightRun == 0)
        {
            return (0, 0);
        }

        // Measured in sheet px at the unscaled font size, the same units as the column widths. For
        // example, 150px of text in a 64px column overflows by 150 - 58 = 92px.
        double overflow = MeasureTextWidth(cell) - (ColumnWidthPx(sheet, column) - CellTextPadding);
        if (overflow <= 0)
        {
            return (0, 0); // fits its own column
        }

        return alignment switch
        {
            TextAlignment.Right => (ColumnsToCover(sheet, column, -1, overflow, leftRun, lastColumn), 0),
            TextAlignment.Center => (ColumnsToCover(sheet, column, -1, overflow / 2, leftRun, lastColumn),
                                     ColumnsToCover(sheet, column, +1, overflow / 2, rightRun, lastColumn)),
            _ => (0, ColumnsToCover(sheet, column, +1, overflow, rightRun, lastColumn)),
        };
    }

    private static double MeasureTextWidth(CellViewModel cell)
    {
        // Per-run widths (each run in its own bold/italic style) summed at the cell's font size.
        double width = 0;
        foreach (var run in cell.EffectiveRuns)
        {
            if (string.IsNullOrEmpty(run.Text))
            {
                continue;
            }

            var typeface = SKTypeface.FromFamilyName(
                string.IsNullOrWhiteSpace(cell.FontFamily) ? "Calibri" : cell.FontFamily,
                run.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal,
                run.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
            using (var font = new SKFont(typeface, (float)cell.FontSize))
            {
                width += font.MeasureText(run.Text);
            }
            // The shared default typeface is not disposed here; only typefaces created for this
            // run are.
            if (!ReferenceEquals(typeface, SKTypeface.Default))
            {
                typeface.Dispose();
            }
        }

        return width;
    }

    /// <summary>
    /// Takes neighbouring columns until their summed width reaches the overflow, never more than
    /// maxRun. If all of maxRun is not enough, the text is clipped at the span edge. For example,
    /// an overflow of 92px with 64px neighbours takes 2 columns.
    /// </summary>
    private static int ColumnsToCover(SpreadsheetViewModel sheet, int column, int direction, double overflow, int maxRun, int lastColumn)
    {
        int covered = 0;
        double acquired = 0;
        for (int step = 1; step <= maxRun; step++)
        {
            int c = column + direction * step;
            if (c < 0 || c > lastColumn)
                break;
            covered = step;
            acquired += ColumnWidthPx(sheet, c);
            if (acquired >= overflow)
                break;
        }
        return covered;
    }

    private static int EmptyRun(
        SpreadsheetViewModel sheet, int row, int column, int direction,
        int lastColumn, HashSet<(int Row, int Column)> covered)
    {
        int run = 0;
        var viewRow = sheet.Rows[row];
        // The scan stops at column 0, at lastColumn, at the end of the row's cells, and at the
        // first covered, data-bar or non-blank cell.
        for (int c = column + direction; c >= 0; c += direction)
        {
            if (c > lastColumn || c >= viewRow.Cells.Count || covered.Contains((row, c))
                || FindDataBar(sheet, row, c) is not null
                || !string.IsNullOrWhiteSpace(viewRow.Cells[c].DisplayText))
            {
                break;
            }
            run++;
        }
        return run;
    }

    /// <summary>
    /// Matches values that start with '#' and end with '!' or '?', such as "#DIV/0!" and "#NAME?",
    /// plus the literal "#N/A".
    /// </summary>
    private static bool IsErrorValue(string display)
        => display.Length > 1 && display[0] == '#'
            && (display[^1] is '!' or '?' || display == "#N/A");
}
