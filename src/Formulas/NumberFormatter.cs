using System.Globalization;

namespace SpreadsheetEditor.Controls.Formulas;

/// <summary>
/// Renders a cell's display text from its value and a number-format code.
///
/// A format code may hold up to three ';'-separated sections (positive,
/// negative, zero). The chosen section is reduced to its grouping, decimal
/// places, percent, dollar and parenthesis markers, and the value is then
/// written with the invariant culture.
/// </summary>
public static class NumberFormatter
{
    /// <summary>
    /// Formats a value using an Excel-style number format code such as
    /// "#,##0.00" or "0.##". Returns the value's General representation
    /// when the code is empty, unrecognized, or fails to apply.
    /// </summary>
    public static string Format(double value, string? code)
    {
        // NaN and infinities ignore the format code.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return General(value);
        }
        if (string.IsNullOrWhiteSpace(code) || code.Equals("General", StringComparison.OrdinalIgnoreCase))
        {
            return General(value);
        }
        List<string> sections = SplitSections(code);
        string section;
        // Negative values take the second section and zero the third, but only when that section
        // exists; with two sections, zero uses the first.
        if (value < 0 && sections.Count > 1) section = sections[1];
        else if (value == 0 && sections.Count > 2) section = sections[2];
        else section = sections[0];
        try
        {
            return FormatSection(value, section);
        }
        catch
        {
            return General(value);
        }
    }

    private static string FormatSection(double value, string section)
    {
        bool percent = section.Contains('%');
        bool dollar = section.Contains('$');
        bool parens = section.Contains('(');
        bool grouping = section.Contains(',');
        int decimals = DecimalPlaces(section);
        // The sign is added back below, so only the magnitude is formatted. Percent scales by 100,
        // so 0.125 with "0.0%" gives "12.5%".
        double magnitude = Math.Abs(value) * (percent ? 100 : 1);
        string pattern = (grouping ? "#,##0" : "0") + (decimals > 0 ? "." + section.Substring(section.IndexOf('.') + 1, decimals) : string.Empty);
        string num = magnitude.ToString(pattern, CultureInfo.InvariantCulture);
        string body = (dollar ? "$" : string.Empty) + num + (percent ? "%" : string.Empty);
        if (value < 0)
        {
            return parens ? "(" + body + ")" : "-" + body;
        }
        return body;
    }

    private static int DecimalPlaces(string section)
    {
        int dot = section.IndexOf('.');
        if (dot < 0) return 0;
        int n = 0;
        // Counts the run of 0 and # right after the first dot, so "0.0#" gives 2.
        for (int i = dot + 1; i < section.Length && (section[i] == '0' || section[i] == '#'); i++) n++;
        return n;
    }

    private static List<string> SplitSections(string code)
    {
        var sections = new List<string>();
        int start = 0;
        bool inString = false;
        bool inBracket = false;
        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            // Semicolons inside quotes or brackets do not split sections.
            if (c == '"') inString = !inString;
            else if (c == '[' && !inString) inBracket = true;
            else if (c == ']' && !inString) inBracket = false;
            else if (c == ';' && !inString && !inBracket)
            {
                sections.Add(code[start..i]);
                start = i + 1;
            }
        }
        sections.Add(code[start..]);
        return sections;
    }

    private static string General(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return value.ToString(CultureInfo.InvariantCulture);
        // Whole values under 1e15 print through long, which avoids exponent form and stays within
        // long's range.
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15) return ((long)value).ToString(CultureInfo.InvariantCulture);
        // Shows at most ten decimals and drops trailing zeros.
        return value.ToString("0.##########", CultureInfo.InvariantCulture);
    }
}
