namespace SpreadsheetEditor.Controls.Models
{
    /// <summary>
    /// ONE data series of a <see cref="SheetChart"/>. A series owns an ORDERED LIST of ranges.
    /// The optional <see cref="CachedValues"/> hold values captured alongside the ranges.
    /// </summary>
    public sealed record ChartSeriesSpec
    {
        /// <summary>
        /// Ranges keep the caller's order. The list isn't checked, so it may be empty.
        /// </summary>
        public ChartSeriesSpec(string title, IReadOnlyList<CellRange> ranges, IReadOnlyList<double>? cachedValues = null)
        {
            Title = title;
            Ranges = ranges;
            CachedValues = cachedValues;
        }

        /// <summary>A one-range series — the common case.</summary>
        public ChartSeriesSpec(string title, CellRange range, IReadOnlyList<double>? cachedValues = null)
            : this(title, new[] { range }, cachedValues) { }

        public string Title { get; }
        public IReadOnlyList<CellRange> Ranges { get; }
        public IReadOnlyList<double>? CachedValues { get; }

        /// <summary>The first range — kept for callers that still address a series by one
        /// rectangle. Empty when the series has no ranges.</summary>
        public CellRange PrimaryRange => Ranges.Count > 0 ? Ranges[0] : new CellRange(0, 0, 0, 0);

        /// <summary>The series' non-empty ranges joined as an A1 list (<c>B2:B10, D5:D9</c>).</summary>
        public string RangesA1 => string.Join(", ",
            Ranges.Where(r => r.RowSpan > 0 && r.ColumnSpan > 0).Select(r => r.ToA1()));

        /// <summary>Parses a comma- or semicolon-separated list of A1 ranges, skipping the
        /// unparseable ones (empty when the text is blank).</summary>
        public static IReadOnlyList<CellRange> ParseRanges(string? text)
        {
            // The caller always gets a list, never null, and the list keeps the text's order.
            var ranges = new List<CellRange>();
            if (string.IsNullOrWhiteSpace(text)) return ranges;
            // Commas and semicolons both separate ranges. "B2:B10; D5:D9" gives two ranges, and
            // "B2:B10, x" gives one because unparseable parts are dropped.
            foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (CellRange.TryParse(part.Trim(), out var r)) ranges.Add(r);
            return ranges;
        }
    }
}
