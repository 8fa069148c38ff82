/*
 * Checks the PDF exporter in two ways. The bytes written by Export are searched for a PDF header
 * and page objects, and RenderPages returns one SkiaSharp bitmap per page. Count and Cell map cell
 * positions to rectangles of points using the default layout constants; at 72 dpi these points are
 * also bitmap pixels, so a test can count the pixels of one colour inside a cell. Png makes
 * solid-colour images for ChartImage, so a test can find a chart by its colour.
 */
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Media;
using SkiaSharp;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.Printing;
using SpreadsheetEditor.Controls.ViewModels;

namespace SpreadsheetEditor.Controls.Tests;

public class PdfExportTests
{
    // At 72 dpi a pixel is a point: the grid starts at 36, a default column is 67.5 wide and a
    // default row 16.5 high, and 43 rows fit on a page.
    private const float Margin = 36, ColumnWidth = 67.5f, RowHeight = 16.5f;

    /// <summary>
    /// Makes an 8 by 8 PNG in one colour, so a chart drawn from it shows up as pixels exactly equal
    /// to that colour.
    /// </summary>
    private static byte[] Png(SKColor color)
    {
        using var bitmap = new SKBitmap(8, 8);
        bitmap.Erase(color);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>Counts the pixels inside a rectangle of points (inset by 2) that pass the test.</summary>
    private static int Count(SKBitmap page, float left, float top, float right, float bottom, Func<SKColor, bool> test)
    {
        var n = 0;
        // The 2-point inset keeps grid lines and the edges of neighbouring cells out of the count.
        for (var x = (int)left + 2; x < right - 2; x++)
            for (var y = (int)top + 2; y < bottom - 2; y++)
                if (test(page.GetPixel(x, y)))
                    n++;
        return n;
    }

    /// <summary>Counts within default-sized cells, from a column's left edge up to the right edge of toColumn.</summary>
    private static int Cell(SKBitmap page, int row, int column, Func<SKColor, bool> test, int? toColumn = null)
        => Count(page, Margin + column * ColumnWidth, Margin + row * RowHeight,
            Margin + ((toColumn ?? column) + 1) * ColumnWidth, Margin + (row + 1) * RowHeight, test);

    /// <summary>
    /// Treats a pixel as ink when all three channels are below 128, which excludes white paper and
    /// light fills.
    /// </summary>
    private static bool Dark(SKColor c) => c.Red < 128 && c.Green < 128 && c.Blue < 128;

    [Fact]
    public void ExportWritesThePdfPages()
    {
        // With data in row 59 and 43 rows per page, the sheet needs exactly two pages.
        var sheet = new SpreadsheetViewModel(60, 2);
        sheet.SetCell(new(59, 1), "last");
        var pdf = new MemoryStream();

        SpreadsheetPdfExporter.Export(sheet, pdf, [new ChartImage(0, 0, 100, 50, Png(SKColors.Blue))]);

        // Latin1 maps each byte to one char, so binary streams in the PDF cannot break the text
        // search.
        var text = Encoding.Latin1.GetString(pdf.ToArray());
        Assert.StartsWith("%PDF", text);
        // The \b stops /Type /Pages, the page tree, from being counted as a page.
        Assert.Equal(2, Regex.Matches(text, @"/Type\s*/Page\b").Count);
    }

    [Fact]
    public void PagesDrawFillsRunsBarsAlignmentAndCharts()
    {
        var sheet = new SpreadsheetViewModel(60, 3);
        sheet.SetCell(new(0, 0), "fill");
        sheet.GetCell(new(0, 0))!.BackgroundColor = Colors.Yellow;
        sheet.GetCell(new(1, 0))!.SetRichRuns([new("plain ", false, false, false, null, null, false), new("RED", true, false, true, Colors.Red, null, false)]);
        sheet.SetCell(new(2, 0), "5");
        // The bar covers only A3 and spans 0 to 10. A value of 5 should fill about half of the
        // roughly 64 × 13 = 832 inner pixels, or about 416, which lies within 300–500.
        sheet.SetDataBars([new SheetDataBar { Range = new CellRange(2, 0, 1, 1), Min = 0, Max = 10, Color = Colors.Green }]);
        sheet.SetCell(new(3, 2), "right");
        sheet.GetCell(new(3, 2))!.TextAlignment = TextAlignment.Right;
        sheet.SetCell(new(59, 0), "end");
        // A top of 50 rows of 22 px falls on the second page, in its eighth row.
        var chart = new ChartImage(0, 50 * 22, 90, 22, Png(SKColors.Blue));

        var pages = SpreadsheetPdfExporter.RenderPages(sheet, [chart], 72);

        Assert.Equal(2, pages.Count);
        // More than 500 yellow pixels means the fill covers the whole cell, not just the area
        // behind the text.
        Assert.True(Cell(pages[0], 0, 0, c => c == SKColors.Yellow) > 500);
        Assert.True(Cell(pages[0], 1, 0, c => c.Red > 200 && c.Green < 80) > 5);
        Assert.InRange(Cell(pages[0], 2, 0, c => c.Green > 100 && c.Red < 50), 300, 500);
        Assert.Equal(0, Cell(pages[0], 2, 0, Dark));
        // Counts ink only in the right half of C4, from 2.5 to 3 column widths. Equality with the
        // whole-cell count shows that the right-aligned text lies entirely in that half.
        var rightHalf = Count(pages[0], Margin + 2.5f * ColumnWidth, Margin + 3 * RowHeight, Margin + 3 * ColumnWidth, Margin + 4 * RowHeight, Dark);
        Assert.Equal(Cell(pages[0], 3, 2, Dark), rightHalf);
        Assert.True(rightHalf > 0);
        // The chart's top is at 1100 px, so none of its blue may reach page one, which spans 612
        // by 792 points.
        Assert.Equal(0, Count(pages[0], 0, 0, 612, 792, c => c == SKColors.Blue));
        Assert.True(Cell(pages[1], 7, 0, c => c == SKColors.Blue) > 500);
        // Page two starts at row 43, so row 59 is its row 16.
        Assert.True(Cell(pages[1], 16, 0, Dark) > 0);
    }

    [Fact]
    public void MergesAndSpillJoinCells()
    {
        var sheet = new SpreadsheetViewModel(3, 3);
        sheet.SetCell(new(0, 0), "merged");
        sheet.SetCell(new(0, 1), "hidden");
        // The merge (0, 0, 1, 2) joins A1:B1. B1's "hidden" text must not be drawn, and no line
        // may separate the two cells.
        sheet.SetMerges([new MergeRange(0, 0, 1, 2)]);
        sheet.SetCell(new(1, 0), "a long text that runs on");
        // B2 has only a fill and no text, so the long text in A2 should still spill across it.
        sheet.GetCell(new(1, 1))!.BackgroundColor = Colors.Yellow;
        sheet.SetCell(new(2, 0), "a long text that runs on");
        // The "." in B3 stops the spill, so only that dot is inked in B3, which is why the check
        // below expects fewer than 10 dark pixels.
        sheet.SetCell(new(2, 1), ".");
        sheet.SetCell(new(2, 2), "wide");

        var page = SpreadsheetPdfExporter.RenderPages(sheet, null, 72)[0];

        Assert.Equal(0, Cell(page, 0, 1, Dark));
        Assert.Equal(0, Count(page, Margin + ColumnWidth - 3, Margin, Margin + ColumnWidth + 3, Margin + RowHeight, c => c.Red < 240));
        Assert.True(Cell(page, 1, 1, Dark) > 20);
        Assert.True(Cell(page, 2, 1, Dark) < 10);
    }

    [Fact]
    public void WideColumnsAreScaledToThePage()
    {
        var sheet = new SpreadsheetViewModel(1, 12);
        sheet.SetCell(new(0, 11), "L");
        // Only L is filled, so a yellow band at the right margin shows where the scaled last
        // column is drawn.
        sheet.GetCell(new(0, 11))!.BackgroundColor = Colors.Yellow;

        var page = SpreadsheetPdfExporter.RenderPages(sheet, null, 72)[0];

        // Twelve 67.5 pt columns shrink to 45 pt each to fit the 540 pt between the margins.
        Assert.True(Count(page, 576 - 45, Margin, 576, Margin + RowHeight * 2 / 3, c => c == SKColors.Yellow) > 200);
    }
}
