using System.Collections.Generic;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls;

/// <summary>
/// What the chart builder dialog returns, and what it is prefilled from when editing. SeriesSources
/// holds one range list per series in edit mode, else null.
/// </summary>
public sealed record ChartBuilderResult(
    ChartKind Kind,
    string Range,
    string? Title,
    bool FirstRowHeaders,
    bool FirstColCategories,
    bool ShowLegend,
    bool ShowDataLabels,
    AxisNumberFormat ValueAxisFormat,
    double? AxisMinimum,
    double? AxisMaximum,
    double? AxisMajorStep,
    IReadOnlyList<string>? SeriesSources,
    string? CategorySource);
