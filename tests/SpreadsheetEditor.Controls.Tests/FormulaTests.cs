/*
 * Checks formula parsing, evaluation and recalculation by writing raw text into sheet cells with
 * SetCell and reading back the computed DisplayText. Eval builds a fresh three-row, two-column
 * sheet for each formula, with 1, 2 and 3 in column B, so theory rows can refer to B1:B3 and to
 * the empty cells A2:A3. One test drives FormulaEngine directly, giving it a lookup delegate and a
 * callback instead of a sheet. The name and cycle tests enter several cells inside RunBatch before
 * they read any result.
 */
using SpreadsheetEditor.Controls.Formulas;
using SpreadsheetEditor.Controls.Models;
using SpreadsheetEditor.Controls.ViewModels;

namespace SpreadsheetEditor.Controls.Tests;

public class FormulaTests
{
    /// <summary>
    /// Turns a single-cell A1 reference into a CellAddress from the parsed range's top-left corner.
    /// CellAddress is (row, column), so "B3" gives row 2, column 1.
    /// </summary>
    private static CellAddress A(string a1)
    {
        CellRange.TryParse(a1, out var r);
        return new CellAddress(r.Row, r.Column);
    }

    /// <summary>
    /// DisplayText is the computed result, not the entered text.
    /// </summary>
    private static string Show(SpreadsheetViewModel sheet, string a1) => sheet.GetCell(A(a1))!.DisplayText;

    /// <summary>Puts each formula in A1 of a sheet whose B column holds 1, 2, 3.</summary>
    private static string Eval(string formula)
    {
        // Rows come first, so column A holds the formula under test and column B holds its inputs.
        var sheet = new SpreadsheetViewModel(3, 2);
        sheet.SetCell(A("B1"), "1");
        sheet.SetCell(A("B2"), "2");
        sheet.SetCell(A("B3"), "3");
        sheet.SetCell(A("A1"), formula);
        return Show(sheet, "A1");
    }

    [Fact]
    public void SheetFormulasRecalculateOnEachEdit()
    {
        var sheet = new SpreadsheetViewModel(2, 2);
        // The formula below writes the name in lower case as "rate", so name lookup does not
        // depend on case.
        sheet.SetNames(new Dictionary<string, string> { ["Rate"] = "$B$1" });
        sheet.SetCell(A("A1"), "4");
        sheet.SetCell(A("B1"), "0.5");
        sheet.SetCell(A("A2"), "=SUM(A1:B1) * rate + 1");
        // 4 + 0.5 = 4.5, times 0.5 is 2.25, plus 1 gives 3.25.
        Assert.Equal("3.25", Show(sheet, "A2"));

        sheet.SetCell(A("A1"), "10");
        // Editing an input recalculates A2 with no further call: (10 + 0.5) * 0.5 + 1 = 6.25.
        Assert.Equal("6.25", Show(sheet, "A2"));
    }

    [Fact]
    public void EngineWorksOnItsOwn()
    {
        // The keys are A1 = 2, B1 = A1*3 and C1 = plain text.
        var raw = new Dictionary<CellAddress, string> { [new(0, 0)] = "2", [new(0, 1)] = "=A1*3", [new(0, 2)] = "text" };
        // The engine sees raw text only through this delegate, which returns null for any address
        // missing from the dictionary.
        var engine = new FormulaEngine(a => raw.GetValueOrDefault(a));
        var applied = new Dictionary<CellAddress, CellValue?>();

        // The callback records each reported result; the assertions show that a formula cell gets
        // its value and a constant cell gets null.
        engine.Recalculate(raw.Keys, (a, v) => applied[a] = v);

        Assert.Equal(6, applied[new(0, 1)]!.Value.Number);
        Assert.Null(applied[new(0, 0)]);
        Assert.Equal("text", engine.Evaluate(new(0, 2)).Text);
    }

    /// <summary>
    /// The rows fix precedence: 2^3^2 = 64, so ^ groups from the left, and -2^2 = 4, so unary minus
    /// binds tighter than ^. &amp; comes after arithmetic, giving "3x", and comparison comes last,
    /// so 1+2=3 is TRUE. References and TRUE accept any case, and spaces around the body are
    /// ignored.
    /// </summary>
    [Theory]
    [InlineData("=1+2*3", "7")]
    [InlineData("=(1+2)*3", "9")]
    [InlineData("=10-4-3", "3")]
    [InlineData("=2^3^2", "64")]
    [InlineData("=-2^2", "4")]
    [InlineData("=-50%", "-0.5")]
    [InlineData("=.5+1e3", "1000.5")]
    [InlineData("=1+2&\"x\"", "3x")]
    [InlineData("=\"a\"\"b\"", "a\"b")]
    [InlineData("=1+2=3", "TRUE")]
    [InlineData("=b1<>B2", "TRUE")]
    [InlineData("=\"abc\"<=\"ABD\"", "TRUE")]
    [InlineData("=true", "TRUE")]
    [InlineData("= $B$2 * 2 ", "4")]
    public void ParsesTheLanguage(string formula, string expected) => Assert.Equal(expected, Eval(formula));

    /// <summary>
    /// The rows are an unclosed bracket, an unclosed string, two operands with no operator, an
    /// empty body, a missing argument, a range with no end and a $ with no reference after it. Each
    /// one must show #ERROR!.
    /// </summary>
    [Theory]
    [InlineData("=(1+2")]
    [InlineData("=\"open")]
    [InlineData("=1 2")]
    [InlineData("= ")]
    [InlineData("=SUM(1,)")]
    [InlineData("=B1:")]
    [InlineData("=$x")]
    public void MalformedFormulasGiveError(string formula) => Assert.Equal("#ERROR!", Eval(formula));

    /// <summary>
    /// A reversed range still sums to 6. Over the empty A2:A3, AVERAGE gives #DIV/0! while MIN
    /// gives 0. COUNT counts "5" but skips "x", so it gives 3 + 1 = 4. The 1/0 in the IF branch
    /// that is not taken does not surface, and an IF with no else gives FALSE. ROUND moves halves
    /// away from zero and accepts negative digits.
    /// </summary>
    [Theory]
    [InlineData("=SUM(B1:B3, 4)", "10")]
    [InlineData("=sum(B3:B1)", "6")]
    [InlineData("=AVERAGE(B1:B3)", "2")]
    [InlineData("=AVERAGE(A2:A3)", "#DIV/0!")]
    [InlineData("=MIN(A2:A3)", "0")]
    [InlineData("=MAX(B1:B3)", "3")]
    [InlineData("=COUNT(B1:B3, \"x\", \"5\")", "4")]
    [InlineData("=IF(B1>2, 1/0, \"small\")", "small")]
    [InlineData("=IF(B1>5, \"big\")", "FALSE")]
    [InlineData("=AND(B1, B2>1)", "TRUE")]
    [InlineData("=OR(B1>1, FALSE)", "FALSE")]
    [InlineData("=NOT(0)", "TRUE")]
    [InlineData("=ROUND(2.5)", "3")]
    [InlineData("=ROUND(-1.25, 1)", "-1.3")]
    [InlineData("=ROUND(1250, -2)", "1300")]
    [InlineData("=ABS(-B2)", "2")]
    [InlineData("=CONCATENATE(\"n=\", B3, TRUE)", "n=3TRUE")]
    [InlineData("=NOT(1, 2)", "#N/A")]
    [InlineData("=LOG10(100)", "#NAME?")]
    [InlineData("=missing+1", "#NAME?")]
    [InlineData("=1/0", "#DIV/0!")]
    [InlineData("=\"a\"+1", "#VALUE!")]
    [InlineData("=B1:B3", "#VALUE!")]
    public void FunctionsAndErrors(string formula, string expected) => Assert.Equal(expected, Eval(formula));

    [Fact]
    public void NamesStandForFormulasAndRanges()
    {
        var sheet = new SpreadsheetViewModel(3, 2);
        // The names cover a range, a formula that uses another name, a name that refers to itself,
        // and text that does not parse.
        sheet.SetNames(new Dictionary<string, string>
        {
            ["jobs"] = "B1:B3", ["double_jobs"] = "SUM(jobs)*2", ["loop"] = "SUM(loop)", ["broken"] = "(",
        });
        sheet.RunBatch(() =>
        {
            sheet.SetCell(A("B1"), "1");
            sheet.SetCell(A("B2"), "2");
            sheet.SetCell(A("A1"), "=SUM(jobs)");
            sheet.SetCell(A("A2"), "=double_jobs");
            sheet.SetCell(A("A3"), "=loop");
        });

        // B3 is empty, so jobs sums 1 + 2 = 3 and double_jobs doubles that to 6.
        Assert.Equal("3", Show(sheet, "A1"));
        Assert.Equal("6", Show(sheet, "A2"));
        Assert.Equal("#CIRC!", Show(sheet, "A3"));
        sheet.SetCell(A("A3"), "=broken");
        // A name whose text does not parse shows #NAME?, not #ERROR!.
        Assert.Equal("#NAME?", Show(sheet, "A3"));
    }

    [Fact]
    public void CircularReferencesAndErrorsSpread()
    {
        var sheet = new SpreadsheetViewModel(2, 3);
        sheet.RunBatch(() =>
        {
            // A1 and B1 refer to each other. C1 only reads A1, yet it still shows #CIRC! despite
            // the multiplication by 0.
            sheet.SetCell(A("A1"), "=B1+1");
            sheet.SetCell(A("B1"), "=A1");
            sheet.SetCell(A("C1"), "=A1*0");
            sheet.SetCell(A("A2"), "=C2");
            sheet.SetCell(A("C2"), "=1/0");
            // Z99 lies outside the two-row, three-column sheet, so it reads as empty and Z99+1
            // gives 1.
            sheet.SetCell(A("B2"), "=Z99+1");
        });

        Assert.Equal("#CIRC!", Show(sheet, "A1"));
        Assert.Equal("#CIRC!", Show(sheet, "B1"));
        Assert.Equal("#CIRC!", Show(sheet, "C1"));
        Assert.Equal("#DIV/0!", Show(sheet, "A2"));
        Assert.Equal("1", Show(sheet, "B2"));
    }
}
