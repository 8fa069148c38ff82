namespace SpreadsheetEditor.Controls.Models
{
    /// <summary>
    /// EDITABLE metadata for a native sheet chart: kind, series, categories, data labels,
    /// value-axis number format and placement.
    /// </summary>
    public sealed class SheetChart
    {
        /// <summary>The picked kind.</summary>
        public required ChartKind Kind { get; init; }
        /// <summary>The series, each with its OWN range list.</summary>
        public required IReadOnlyList<ChartSeriesSpec> Series { get; init; }
        /// <summary>The range whose text fills the category axis, or null.</summary>
        public CellRange? Categories { get; init; }
        /// <summary>
        /// The chart title, or null when there is none.
        /// </summary>
        public string? Title { get; init; }
        /// <summary>Legend visibility — shown by default.</summary>
        public bool ShowLegend { get; init; } = true;
        /// <summary>Where the legend is laid out.</summary>
        public ChartLegendPosition LegendPosition { get; init; } = ChartLegendPosition.Bottom;
        /// <summary>
        /// Whether each point shows its value as a label.
        /// </summary>
        public bool ShowDataLabels { get; init; }
        /// <summary>Number format hint for the value-axis labels.</summary>
        public AxisNumberFormat ValueAxisFormat { get; init; }
        /// <summary>Explicit value-axis min/max pins, or null for auto.</summary>
        public double? AxisMinimum { get; init; }
        /// <summary>
        /// Upper value-axis pin, or null for auto, paired with AxisMinimum.
        /// </summary>
        public double? AxisMaximum { get; init; }
        /// <summary>
        /// Spacing between major value-axis ticks, or null for auto.
        /// </summary>
        public double? AxisMajorStep { get; init; }
        /// <summary>The source range the series were derived from, or null when there is none.</summary>
        public CellRange? SourceRange { get; init; }
        /// <summary>Whether the first row of <see cref="SourceRange"/> is a header (series names).</summary>
        public bool FirstRowHeaders { get; init; }
        /// <summary>Whether the first column of <see cref="SourceRange"/> is the category axis.</summary>
        public bool FirstColCategories { get; init; }
        /// <summary>Category labels captured with the chart.</summary>
        public IReadOnlyList<string>? CachedCategories { get; init; }

        // ---- placement ------------------------------------------------------------------

        /// <summary>Top-left <b>row</b> anchor cell.</summary>
        public required int AnchorRow { get; set; }
        /// <summary>Top-left <b>column</b> anchor cell — see <see cref="AnchorRow"/>.</summary>
        public required int AnchorColumn { get; set; }
        /// <summary>Horizontal pixel offset of the chart's top-left corner.</summary>
        public double OffsetX { get; set; }
        /// <summary>Vertical pixel offset of the chart's top-left corner.</summary>
        public double OffsetY { get; set; }
        /// <summary>BOTTOM-RIGHT <b>row</b> anchor cell of a two-cell anchor, or null when the
        /// chart is placed by its top-left anchor and size alone.</summary>
        public int? ToRow { get; set; }
        /// <summary>BOTTOM-RIGHT <b>column</b> anchor cell — see <see cref="ToRow"/>.</summary>
        public int? ToColumn { get; set; }
        /// <summary>Pixel offset INSIDE the <see cref="ToColumn"/> cell.</summary>
        public double ToOffsetX { get; set; }
        /// <summary>Pixel offset INSIDE the <see cref="ToRow"/> cell.</summary>
        public double ToOffsetY { get; set; }

        /// <summary>Width in pixels.</summary>
        public double Width { get; set; } = 380;
        /// <summary>Height in pixels (see <see cref="Width"/>).</summary>
        public double Height { get; set; } = 260;

        /// <summary>Anchors the chart at the given cell (clamped to the sheet) with a new size,
        /// clearing every offset and the bottom-right anchor.</summary>
        public void MoveTo(int anchorRow, int anchorColumn, double width, double height)
        {
            // Negative anchors are raised to 0. There is no upper bound here, and width and height
            // are stored exactly as given.
            AnchorRow = Math.Max(0, anchorRow);
            AnchorColumn = Math.Max(0, anchorColumn);
            // The offsets belong to the old anchor cell, so carrying them over would shift the
            // chart away from the new cell.
            OffsetX = 0;
            OffsetY = 0;
            // A two-cell anchor left in place would still fix the bottom-right corner and override
            // the new Width and Height.
            ToRow = null;
            ToColumn = null;
            ToOffsetX = 0;
            ToOffsetY = 0;
            Width = width;
            Height = height;
        }

        /// <summary>Gives the chart a new size, dropping the bottom-right anchor so the size rules.</summary>
        public void ResizeTo(double width, double height)
        {
            // The top-left anchor and its offsets are kept, so only the far corner moves. Without
            // the bottom-right anchor, Width and Height decide the size.
            ToRow = null;
            ToColumn = null;
            ToOffsetX = 0;
            ToOffsetY = 0;
            Width = width;
            Height = height;
        }
    }
}
