/*
 * Lists the five kinds of value that a spreadsheet cell can hold.
 */
namespace SpreadsheetEditor.Controls.Formulas;

public enum CellValueKind { Empty, Number, Text, Boolean, Error }
