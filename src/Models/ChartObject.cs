/*
 * Defines the chart types, axis number styles and legend placements that a chart can be given.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SpreadsheetEditor.Controls.Models;

public enum ChartKind
{
    Line,
    Spline,
    StepLine,
    Area,
    StackedArea,
    Bar,
    StackedBar,
    Scatter,
    Pie,
    Donut,
    Radar,
}

public enum AxisNumberFormat { Number, Currency, Percent }

/// <summary>
/// None is one of the five legend placement choices.
/// </summary>
public enum ChartLegendPosition { None, Left, Right, Top, Bottom }
