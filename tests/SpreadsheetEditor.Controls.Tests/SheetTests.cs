/*
 * Checks SpreadsheetViewModel storage and editing: loading and saving text and formatting, the
 * merge, image, data bar and chart lists, and sizing as cells are written or counts are set. It
 * also covers undo and redo around checkpoints, one recalculation per batch, current-region
 * detection, and the A1 text forms of CellRange and ChartSeriesSpec. Each test builds its own
 * sheet and reads results back through GetCell, ToRows, ToCellData and the count properties.
 */
using Avalonia.Media;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.ViewModels;

namespace SpreadsheetEditor.Controls.Tests;

public class SheetTests
{
    [Fact]
    public void LoadsAndSavesContent()
    {
        var sheet = new SpreadsheetViewModel();
        // The short second row is padded with "" on save. Formulas are saved as their text, while
        // DisplayText shows the result.
        sheet.LoadRows([["a", "=1+1"], ["c"]]);
        Assert.Equal([["a", "=1+1"], ["c", ""]], sheet.ToRows());
        Assert.Equal("2", sheet.GetCell(new(0, 1))!.DisplayText);

        var bold = CellData.Plain("b") with { Bold = true, Foreground = Colors.Red, FontSize = 20 };
        sheet.LoadCellData([[bold]]);
        // The formatted cell must come back equal to what was loaded, including colour and font
        // size.
        Assert.Equal(bold, sheet.ToCellData()[0][0]);

        sheet.SetMerges([new MergeRange(0, 0, 1, 2)]);
        sheet.SetImages([new SheetImage { Row = 0, Column = 0, Width = 1, Height = 1, Data = [1] }]);
        sheet.SetDataBars([new SheetDataBar { Range = new CellRange(0, 0, 1, 1), Min = 0, Max = 1, Color = Colors.Green }]);
        sheet.SetCharts([new SheetChart { Kind = ChartKind.Pie, Series = [], AnchorRow = 0, AnchorColumn = 0 }]);
        Assert.Single(sheet.Merges);
        Assert.Single(sheet.Images);
        Assert.Single(sheet.DataBars);
        Assert.Single(sheet.Charts);

        sheet.Clear();
        // Clear resets font size to CellViewModel.DefaultFontSize, so a cleared cell equals a
        // plain empty cell with that size.
        Assert.Equal(CellData.Plain("") with { FontSize = CellViewModel.DefaultFontSize }, sheet.ToCellData()[0][0]);
    }

    [Fact]
    public void SizingNeverDropsData()
    {
        var sheet = new SpreadsheetViewModel(2, 2);
        // Writing at row 4, column 27 grows the sheet to 5 rows and 28 columns, and every row is
        // widened to 28 cells.
        sheet.SetCell(new(4, 27), "far");
        Assert.Equal((5, 28), (sheet.RowCount, sheet.ColumnCount));
        // Headers go from Z to AA, so letters count like base 26 with no zero digit.
        Assert.Equal(["A", "Z", "AA", "AB"], new[] { 0, 25, 26, 27 }.Select(c => sheet.Columns[c].Header));
        Assert.All(sheet.Rows, r => Assert.Equal(28, r.Cells.Count));

        sheet.SetRowCount(1);
        sheet.SetColumnCount(3);
        // Shrinking below the last used cell is refused, and the counts stay (5, 28).
        Assert.Equal((5, 28), (sheet.RowCount, sheet.ColumnCount));

        sheet.SetCell(new(4, 27), "");
        sheet.SetCell(new(1, 2), "x");
        sheet.SetRowCount(1);
        sheet.SetColumnCount(1);
        // Once the far cell is cleared, the furthest content is C2, so shrinking stops at 2 rows
        // and 3 columns.
        Assert.Equal((2, 3), (sheet.RowCount, sheet.ColumnCount));
        Assert.All(sheet.Rows, r => Assert.Equal(3, r.Cells.Count));

        sheet.EnsureSize(4, 2);
        sheet.SetCell(new(3, 0), "=C2");
        // The formula in a newly grown row can read C2.
        Assert.Equal("x", sheet.GetCell(new(3, 0))!.DisplayText);

        // Initialize resets both the size and the contents.
        sheet.Initialize(1, 1);
        Assert.Equal((1, 1), (sheet.RowCount, sheet.ColumnCount));
        Assert.Equal("", sheet.GetCell(new(0, 0))!.Text);
    }

    [Fact]
    public void UndoAndRedoRestoreCells()
    {
        var sheet = new SpreadsheetViewModel(1, 1);
        var changes = 0;
        sheet.UndoStateChanged += () => changes++;

        sheet.Checkpoint();
        // A repeated checkpoint with no edit between adds no step: the undos below reach CanUndo
        // false after only two steps.
        sheet.Checkpoint();
        sheet.SetCell(new(0, 0), "1");
        sheet.Checkpoint();
        sheet.SetCell(new(2, 1), "=A1+1");

        sheet.Undo();
        // Undo also shrinks the sheet back from 3 by 2, the size that writing at (2, 1) grew it
        // to.
        Assert.Equal((1, 1), (sheet.RowCount, sheet.ColumnCount));
        Assert.Equal("1", sheet.GetCell(new(0, 0))!.Text);
        sheet.Undo();
        Assert.Equal("", sheet.GetCell(new(0, 0))!.Text);
        Assert.False(sheet.CanUndo);
        // An undo with no history left must do nothing.
        sheet.Undo();

        sheet.Redo();
        sheet.Redo();
        Assert.False(sheet.CanRedo);
        Assert.Equal((3, 2), (sheet.RowCount, sheet.ColumnCount));
        // Redo restores the grown size and recalculates B3 as 1 + 1 = 2.
        Assert.Equal("2", sheet.GetCell(new(2, 1))!.DisplayText);

        sheet.Undo();
        sheet.Checkpoint();
        // A checkpoint taken after an undo discards the redo history.
        Assert.False(sheet.CanRedo);
        Assert.Equal(8, changes);
    }

    [Fact]
    public void BatchRecalculatesOnceAndRegionGrowsAroundContent()
    {
        var sheet = new SpreadsheetViewModel(6, 6);
        var recalculations = 0;
        // Five edits inside RunBatch must raise DataChanged only once.
        sheet.DataChanged += () => recalculations++;
        sheet.RunBatch(() =>
        {
            sheet.SetCell(new(2, 2), "a");
            sheet.SetCell(new(2, 3), "b");
            sheet.SetCell(new(1, 3), "c");
            sheet.SetCell(new(3, 3), "=\"d\"");
            sheet.SetCell(new(5, 5), "far");
        });

        Assert.Equal(1, recalculations);
        // C3 joins the touching cells D3, D2 and D4, giving rows 1–3 and columns 2–3. F6 is not
        // adjacent, so it stays outside the region.
        Assert.Equal(new MergeRange(1, 2, 3, 2), sheet.GetCurrentRegion(new(2, 2)));
        Assert.Equal(new MergeRange(0, 0, 1, 1), sheet.GetCurrentRegion(new(0, 0)));
        // An empty cell, and also an address past the sheet, gives a single-cell region at A1.
        Assert.Equal(new MergeRange(0, 0, 1, 1), sheet.GetCurrentRegion(new(9, 9)));
    }

    [Fact]
    public void RangeText()
    {
        Assert.True(CellRange.TryParse(" $B$10:a2 ", out var range));
        // Parsing trims spaces, accepts $ and any case, and orders the corners. CellRange is (row,
        // column, rows, columns), so $B$10:a2 covers rows 1–9 and columns 0–1.
        Assert.Equal(new CellRange(1, 0, 9, 2), range);
        Assert.Equal("A2:B10", range.ToA1());
        Assert.Equal("AA1", new CellRange(0, 26, 1, 1).ToA1());
        // The rejected inputs are empty text, a missing row, a missing column, row 0, a negative
        // row, a non-ASCII letter and a bad second end.
        foreach (var bad in new[] { "", "B", "12", "B0", "B-2", "é1", "B2:x" })
            Assert.False(CellRange.TryParse(bad, out _), bad);

        // Splits on ; and , and drops the piece "x", which does not parse.
        var ranges = ChartSeriesSpec.ParseRanges("B2:B10; x, D5:D9");
        var series = new ChartSeriesSpec("s", [.. ranges, new CellRange(0, 0, 0, 0)]);
        // The zero-size range is left out of RangesA1.
        Assert.Equal("B2:B10, D5:D9", series.RangesA1);
        Assert.Equal(ranges[0], series.PrimaryRange);
        Assert.Empty(ChartSeriesSpec.ParseRanges("  "));
        // With no ranges, PrimaryRange falls back to A1.
        Assert.Equal("A1", new ChartSeriesSpec("s", []).PrimaryRange.ToA1());
    }
}
