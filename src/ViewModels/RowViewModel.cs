/*
 * Observable state for one spreadsheet row: a row number, an optional height, and a list of new
 * cell view models sized to the column count at construction.
 */
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SpreadsheetEditor.Controls.ViewModels;

public partial class RowViewModel : ObservableObject
{
    [ObservableProperty] private int _number;
    [ObservableProperty] private double? _height;

    public AvaloniaList<CellViewModel> Cells { get; } = new();

    public RowViewModel(int number, int columnCount)
    {
        Number = number;
        // Cells are filled into an array and then added with a single AddRange call rather than
        // one Add per cell; a columnCount of zero leaves Cells empty.
        var cells = new CellViewModel[columnCount];
        for (int i = 0; i < columnCount; i++)
            cells[i] = new CellViewModel();
        Cells.AddRange(cells);
    }
}
