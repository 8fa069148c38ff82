/*
 * Plain data holders for one worksheet: the cell grid, column widths, merges, images, charts,
 * defined names and data-bar formats, with SheetDataBar and SheetImage describing the last kinds.
 * Collections default to empty lists and an empty dictionary, so readers can enumerate them
 * without null checks when an initializer leaves them out.
 */
using Avalonia.Media;

namespace SpreadsheetEditor.Controls.Models
{
    /// <summary>
    /// A worksheet's content and formatting.
    /// </summary>
    public sealed class SheetData
    {
        /// <summary>
        /// Outer list is rows, inner lists the cells of each row; it must be set at initialisation.
        /// </summary>
        public required IReadOnlyList<IReadOnlyList<CellData>> Cells { get; init; }
        public IReadOnlyList<double> ColumnWidths { get; init; } = new List<double>();
        public IReadOnlyList<MergeRange> Merges { get; init; } = new List<MergeRange>();
        public IReadOnlyList<SheetImage> Images { get; init; } = new List<SheetImage>();
        public IReadOnlyList<SheetChart> Charts { get; init; } = new List<SheetChart>();
        /// <summary>Defined names mapped to their A1 target text.</summary>
        public IReadOnlyDictionary<string, string> Names { get; init; } = new Dictionary<string, string>();
        /// <summary>Data-bar formats of the sheet.</summary>
        public IReadOnlyList<SheetDataBar> DataBars { get; init; } = new List<SheetDataBar>();
    }

    public sealed class SheetDataBar
    {
        public required CellRange Range { get; init; }
        /// <summary>
        /// Together with Max sets the scale of the bars drawn over Range; no ordering between the
        /// two is enforced here.
        /// </summary>
        public required double Min { get; init; }
        public required double Max { get; init; }
        public required Color Color { get; init; }
        public bool ShowValue { get; init; }
    }

    public sealed class SheetImage
    {
        public required int Row { get; init; }
        public required int Column { get; init; }
        public int OffsetX { get; init; }
        public int OffsetY { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        /// <summary>
        /// The image's raw bytes, sized on the sheet by Width and Height.
        /// </summary>
        public required byte[] Data { get; init; }
    }
}
