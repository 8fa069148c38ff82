namespace SpreadsheetEditor.Controls.Models
{
    /// <summary>A block of cells from a zero-based top-left corner, RowSpan rows by ColumnSpan columns.</summary>
    public readonly record struct MergeRange(int Row, int Column, int RowSpan, int ColumnSpan);
}
