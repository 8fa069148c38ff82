namespace SpreadsheetEditor.Controls.Printing;

/// <summary>
/// A chart rendered by the host: its rectangle in sheet pixels from the sheet's top-left corner
/// and its PNG bytes.
/// </summary>
public sealed record ChartImage(double Left, double Top, double Width, double Height, byte[] Png);
