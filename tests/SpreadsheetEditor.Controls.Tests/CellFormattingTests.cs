using Avalonia.Media;
using SpreadsheetEditor.Controls.Formulas;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.ViewModels;

namespace SpreadsheetEditor.Controls.Tests;

public class CellFormattingTests
{
    [Fact]
    public void NumberFormatShowsCellsAndFormulaResults()
    {
        var sheet = new SpreadsheetViewModel(1, 2);
        sheet.LoadCellData(
        [
            [
                CellData.Plain("1234.5") with { NumberFormat = "$#,##0.00" },
                CellData.Plain("=A1/-10000") with { NumberFormat = "0.0%;(0.0%)" },
            ],
        ]);

        Assert.Equal("$1,234.50", sheet.GetCell(new(0, 0))!.DisplayText);
        // A1 is 1234.5, so the formula gives 1234.5 / -10000 = -0.12345. The value is negative, so
        // the second section "(0.0%)" applies and shows 12.3% in parentheses. The formula reads
        // A1's number, not its formatted "$1,234.50".
        Assert.Equal("(12.3%)", sheet.GetCell(new(0, 1))!.DisplayText);
    }

    /// <summary>
    /// With two sections, zero takes the first one, so "0.00" shows. 0.125 is exact in a double, so
    /// rounding halves away from zero gives 0.13 under "0.0#". The optional # digits drop trailing
    /// zeros, so 1.5 under "0.##" shows as 1.5.
    /// </summary>
    [Theory]
    [InlineData(-5, "0;(0)", "(5)")]
    [InlineData(-5, "0", "-5")]
    [InlineData(0, "0.0;-0.0;\"zero\"", "0")]
    [InlineData(0, "0.00;(0.00)", "0.00")]
    [InlineData(0.125, "0.0#", "0.13")]
    [InlineData(1.5, "0.##", "1.5")]
    [InlineData(2.5, "General", "2.5")]
    public void NumberFormatSections(double value, string code, string expected)
        => Assert.Equal(expected, NumberFormatter.Format(value, code));

    [Fact]
    public void RichRunsAndWholeCellFormatting()
    {
        var cell = new CellViewModel();
        // The two runs join into the cell text "Hello". Only the first run is bold, so the cell is
        // not all bold.
        cell.SetRichRuns([new("Hel", true, false, false, null, null, false), new("lo", false, false, false, Colors.Red, null, false)]);
        Assert.Equal("Hello", cell.Text);
        Assert.False(cell.IsAllBold);

        // Bold is on only in part, so toggling turns it on for every run. The runs are not merged,
        // which keeps two runs, and each one takes the new colour.
        cell.ToggleWholeBold();
        cell.SetWholeForeground(Colors.Blue);
        Assert.True(cell.IsAllBold);
        Assert.Equal(2, cell.EffectiveRuns.Count);
        Assert.All(cell.EffectiveRuns, r => Assert.Equal(Colors.Blue, r.Foreground));
        Assert.Equal(FontWeight.Bold, cell.FontWeight);

        cell.SetWholeUnderline(true);
        cell.SetWholeStrikethrough(true);
        // Underline and strikethrough each add one decoration.
        Assert.Equal(2, cell.TextDecorations!.Count);
        cell.ToggleWholeItalic();
        Assert.Equal(FontStyle.Italic, cell.FontStyle);
        Assert.Equal(Colors.Blue, ((ISolidColorBrush)cell.Foreground!).Color);
        Assert.Null(cell.Background);

        // Uniform content collapses the cell to a single run. Italic is cleared, and decorations
        // become null rather than an empty collection.
        cell.SetUniformContent("plain", false, false, false, false, null);
        Assert.Single(cell.EditRuns);
        Assert.False(cell.EffectiveRuns[0].Italic);
        Assert.Null(cell.TextDecorations);
    }

    [Fact]
    public void FormulaAndFormattedCellsKeepOneRunAndTheirText()
    {
        var sheet = new SpreadsheetViewModel(1, 2);
        sheet.SetCell(new(0, 0), "=1+1");
        var cell = sheet.GetCell(new(0, 0))!;

        cell.SetWholeBold(true);

        // A formula cell keeps its formula as Text and stores no runs. Its one effective run
        // carries the computed value "2" with the whole-cell bold.
        Assert.Equal("=1+1", cell.Text);
        Assert.Null(cell.Runs);
        Assert.Equal("2", Assert.Single(cell.EffectiveRuns).Text);
        Assert.True(cell.EffectiveRuns[0].Bold);

        sheet.SetCell(new(0, 1), "1234.5");
        var formatted = sheet.GetCell(new(0, 1))!;
        formatted.NumberFormat = "$#,##0.00";
        formatted.ToggleWholeBold();
        Assert.Equal("1234.5", formatted.Text);
        // A number-formatted cell keeps its raw text, while its single effective run shows the
        // formatted value.
        Assert.Equal("$1,234.50", Assert.Single(formatted.EffectiveRuns).Text);
        Assert.True(formatted.IsAllBold);
    }
}
