using Avalonia.Media;

namespace SpreadsheetEditor.Controls.Models
{
    /// <summary>
    /// A cell's stored content and whole-cell formatting. A FontSize of 0 means no explicit size.
    /// </summary>
    public sealed record CellData(
        string Text, bool Bold, bool Italic, bool Underline, Color? Foreground, Color? Background,
        double FontSize, TextAlignment Alignment, string? NumberFormat, string? FontFamily, bool Strikethrough)
    {
        /// <summary>Unformatted text at the default size.</summary>
        public static CellData Plain(string text)
            => new(text, false, false, false, null, null, 0, TextAlignment.Left, null, null, false);
    }
}
