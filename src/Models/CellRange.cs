using System.Globalization;

namespace SpreadsheetEditor.Controls.Models
{
    /// <summary>
    /// An A1-style cell range — <see cref="Row"/>/<see cref="Column"/> are the zero-based
    /// top-left corner and <see cref="RowSpan"/>/<see cref="ColumnSpan"/> the size (1 = a
    /// single cell).
    /// </summary>
    public readonly record struct CellRange(int Row, int Column, int RowSpan, int ColumnSpan)
    {
        /// <summary>Parses <c>$B$2:$B$10</c> or <c>B2:B10</c> (absolute markers ignored) into a
        /// 0-based range. False on anything unparseable.</summary>
        public static bool TryParse(string text, out CellRange range)
        {
            // A null, empty or blank input fails here, before Split can yield an empty first part.
            range = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Dropping every "$" and trimming lets "$B$2:$B$10" and " B2:B10 " parse the same way.
            var body = text.Replace("$", string.Empty).Trim();
            var parts = body.Split(':');
            if (!TryCell(parts[0], out int r0, out int c0)) return false;
            var r1 = r0; var c1 = c0;
            // With one part the end corner equals the start, so the range is 1×1.
            if (parts.Length > 1 && !TryCell(parts[1], out r1, out c1)) return false;
            // Min and Abs normalise reversed corners: "B10:B2" becomes the same range as "B2:B10",
            // with RowSpan 9.
            range = new CellRange(Math.Min(r0, r1), Math.Min(c0, c1),
                Math.Abs(r1 - r0) + 1, Math.Abs(c1 - c0) + 1);
            return true;
        }

        /// <summary>A single-cell A1 reference, 0-based.</summary>
        private static bool TryCell(string s, out int row, out int col)
        {
            row = col = 0;
            s = s.Trim();
            int i = 0;
            while (i < s.Length && char.IsLetter(s[i])) i++;
            // The reference needs at least one letter followed by at least one more character; "B"
            // and "12" both fail.
            if (i == 0 || i == s.Length) return false;
            // NumberStyles.None rejects signs and inner spaces ("B-2", "B 2"), and row 0 is
            // refused because A1 rows start at 1.
            if (!int.TryParse(s[i..], NumberStyles.None, CultureInfo.InvariantCulture, out var r) || r < 1) return false;
            // A letter part that CellAddress can't convert throws, and that throw becomes a false
            // result.
            try { col = CellAddress.LettersToColumn(s[..i]); }
            catch { return false; }
            row = r - 1;
            return true;
        }

        public string ToA1()
        {
            var from = CellAddress.ColumnToLetters(Column) + (Row + 1);
            // A span of 0 or 1 prints as a single cell, so the zero-span PrimaryRange still prints
            // as one address.
            if (RowSpan <= 1 && ColumnSpan <= 1) return from;
            // The end corner is the start plus span minus 1. Row 1 with RowSpan 9 prints as row
            // 10, so the range reads B2:B10.
            var to = CellAddress.ColumnToLetters(Column + ColumnSpan - 1) + (Row + RowSpan);
            return $"{from}:{to}";
        }
    }
}
