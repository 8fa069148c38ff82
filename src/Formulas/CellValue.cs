using System.Globalization;

namespace SpreadsheetEditor.Controls.Formulas
{
    /// <summary>The result of evaluating one cell — number, text, boolean, blank or an error.</summary>
    public readonly struct CellValue
    {
        private CellValue(CellValueKind kind, double number, string text, bool boolean)
        {
            Kind = kind;
            Number = number;
            Text = text;
            Boolean = boolean;
        }

        public CellValueKind Kind { get; }
        /// <summary>The numeric payload of a <see cref="CellValueKind.Number"/> value.</summary>
        public double Number { get; }
        /// <summary>The textual payload of a Text or Error value.</summary>
        public string Text { get; }
        /// <summary>The payload of a <see cref="CellValueKind.Boolean"/> value.</summary>
        public bool Boolean { get; }
        public bool IsError => Kind == CellValueKind.Error;

        /// <summary>
        /// The blank cell value. It reads as 0 through TryAsNumber and as "" through AsText.
        /// </summary>
        public static readonly CellValue Empty = new(CellValueKind.Empty, 0, string.Empty, false);

        public static CellValue FromNumber(double n) => new(CellValueKind.Number, n, string.Empty, false);
        /// <summary>
        /// Null text is stored as "", so Text is never null for a text value.
        /// </summary>
        public static CellValue FromText(string s) => new(CellValueKind.Text, 0, s ?? string.Empty, false);
        public static CellValue FromBool(bool b) => new(CellValueKind.Boolean, 0, string.Empty, b);
        /// <summary>
        /// Errors carry their code, such as "#DIV/0!", in Text. That is why AsText returns it
        /// unchanged.
        /// </summary>
        public static CellValue FromError(string e) => new(CellValueKind.Error, 0, e, false);

        /// <summary>The numeric reading of this value: booleans are 0/1, blanks are 0, numeric text parses.</summary>
        public bool TryAsNumber(out double number)
        {
            switch (Kind)
            {
                case CellValueKind.Number:
                    number = Number;
                    return true;
                case CellValueKind.Boolean:
                    number = Boolean ? 1 : 0;
                    return true;
                case CellValueKind.Empty:
                    number = 0;
                    return true;
                case CellValueKind.Text:
                    // Any plus the invariant culture accepts forms such as "1,000" → 1000 and
                    // "1e3" → 1000. An error value never converts.
                    return double.TryParse(Text, NumberStyles.Any, CultureInfo.InvariantCulture, out number);
                default:
                    number = 0;
                    return false;
            }
        }

        /// <summary>The textual reading: numbers render without a trailing ".0", booleans as TRUE/FALSE.</summary>
        public string AsText()
        {
            switch (Kind)
            {
                case CellValueKind.Text: return Text;
                case CellValueKind.Number: return FormatNumber(Number);
                case CellValueKind.Boolean: return Boolean ? "TRUE" : "FALSE";
                case CellValueKind.Error: return Text;
                default: return string.Empty;
            }
        }

        /// <summary>The cell's DISPLAY string — the same as <see cref="AsText"/>.</summary>
        public string Display() => AsText();

        private static string FormatNumber(double d)
        {
            // NaN and infinity stay Number values but display as error codes, so an infinite
            // result shows "#DIV/0!".
            if (double.IsNaN(d)) return "#NUM!";
            if (double.IsInfinity(d)) return "#DIV/0!";
            // Whole numbers below 1e15 fit in a long exactly, so 3.0 prints "3". Larger or
            // fractional values fall through to the pattern.
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
                return ((long)d).ToString(CultureInfo.InvariantCulture);
            // Keep up to 10 decimal places, trimming float noise.
            return d.ToString("0.##########", CultureInfo.InvariantCulture);
        }
    }
}
