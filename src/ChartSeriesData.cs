/*
 * Holds one chart series: a title and its numeric values.
 */
using System.Collections.Generic;

namespace SpreadsheetEditor.Controls;

public sealed record ChartSeriesData(string Title, IReadOnlyList<double> Values);
