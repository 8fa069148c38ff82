using Avalonia.Media;

namespace SpreadsheetEditor.Controls.Models
{
    /// <summary>A piece of a cell's text with its own formatting; a null colour means the default.</summary>
    public record struct CellRun(string Text, bool Bold, bool Italic, bool Underline, Color? Foreground, Color? Background, bool Strikethrough);
}
