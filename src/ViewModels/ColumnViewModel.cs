/*
 * Observable state for one spreadsheet column: an index, a display width, and a letter header
 * computed from the index on each read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.ViewModels;

public partial class ColumnViewModel : ObservableObject
{
    [ObservableProperty] private int _index;

    public string Header => CellAddress.ColumnToLetters(Index);

    /// <summary>
    /// The default of 90 is always replaced by the width passed to the constructor.
    /// </summary>
    [ObservableProperty] private double _width = 90;

    public ColumnViewModel(int index, double width)
    {
        Index = index;
        Width = width;
    }
}
