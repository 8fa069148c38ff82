using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SpreadsheetEditor.Controls.Formulas;
using SpreadsheetEditor.Controls.Models;

namespace SpreadsheetEditor.Controls.ViewModels;

/// <summary>
/// View model for a single spreadsheet cell: its raw content (text or <c>=</c> formula), optional rich-text <see cref="Runs"/>, formatting, and
/// <see cref="ComputedValue"/>.
/// </summary>
public partial class CellViewModel : ObservableObject
{
    [ObservableProperty]
    private string text = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontWeight))]
    private bool bold;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontStyle))]
    private bool italic;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextDecorations))]
    private bool underline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextDecorations))]
    private bool strikethrough;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Foreground))]
    private Color? foregroundColor;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Background))]
    private Color? backgroundColor;

    [ObservableProperty]
    private bool isActive;

    /// <summary>The default font size assigned to a blank cell.</summary>
    public const double DefaultFontSize = 13.0;

    [ObservableProperty]
    private double fontSize = DefaultFontSize;

    [ObservableProperty]
    private string? fontFamily;

    [ObservableProperty]
    private TextAlignment textAlignment = TextAlignment.Left;

    /// <summary>The result of evaluating the cell's formula, or <see langword="null"/> for a non-formula cell.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveRuns))]
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    private string? computedValue;

    /// <summary><see href="https://support.microsoft.com/en-us/office/number-format-codes-5026bbd6-04bc-48cd-bf33-80f18b4eae68">Number-format picture</see> for this cell, or <see langword="null"/> for general.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveRuns))]
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    private string? numberFormat;

    /// <summary>
    /// Optional per-character rich-text content. When <see langword="null"/> the cell is a single uniform run built from <see cref="Text"/> +
    /// the per-cell flags above.
    /// </summary>
    private List<CellRun>? runs;

    // Set while a bulk rich-text write (SetRichRuns/SetUniformContent) mutates Text, so the Text change handler doesn't wipe the runs.
    private bool applyingRuns;

    public IReadOnlyList<CellRun>? Runs => runs;

    /// <summary>Whether the raw content is a Google-Sheets-style formula (begins with <c>=</c>).</summary>
    public bool IsFormula => FormulaEngine.IsFormula(Text);

    /// <summary>
    /// What the grid should display: the computed value for a formula cell, the number-formatted value
    /// for a numeric cell with a format, otherwise the raw text.
    /// </summary>
    public string DisplayText
    {
        get
        {
            // A formula that has not been evaluated yet shows as empty, not as its raw source.
            if (IsFormula)
                return ComputedValue ?? string.Empty;

            // The text is parsed with the invariant culture and NumberStyles.Any. For example,
            // "1,234.5" parses as 1234.5, and "$5" also parses. Text that does not parse falls
            // through and shows as typed.
            if (NumberFormat is { } format
                && double.TryParse(Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            {
                return NumberFormatter.Format(value, format);
            }

            return Text;
        }
    }

    /// <summary>The runs to render for display: rich-text <see cref="Runs"/> when set, otherwise a single run built from <see cref="Text"/> + the per-cell flags/colours.</summary>
    public IReadOnlyList<CellRun> EffectiveRuns => !IsFormula && runs is not null
        ? runs
        : new List<CellRun> { new(DisplayText, Bold, Italic, Underline, ForegroundColor, BackgroundColor, Strikethrough) };

    /// <summary>The runs the inline editor's styled pre-population should start from — the cell's own rich-text runs, or its plain content.</summary>
    public IReadOnlyList<CellRun> EditRuns => runs ?? new List<CellRun> { new(Text, Bold, Italic, Underline, ForegroundColor, BackgroundColor, Strikethrough) };

    public FontWeight FontWeight => Bold ? FontWeight.Bold : FontWeight.Normal;

    public FontStyle FontStyle => Italic ? FontStyle.Italic : FontStyle.Normal;

    public TextDecorationCollection? TextDecorations
    {
        get
        {
            // Null, not an empty collection, means no decorations.
            if (!Underline && !Strikethrough)
                return null;

            var decorations = new TextDecorationCollection();
            if (Underline)
                decorations.Add(new TextDecoration { Location = TextDecorationLocation.Underline });
            if (Strikethrough)
                decorations.Add(new TextDecoration { Location = TextDecorationLocation.Strikethrough });
            return decorations;
        }
    }

    /// <summary>
    /// Each read creates a new brush. Changing ForegroundColor only re-raises this property, and it
    /// does not mutate an existing brush.
    /// </summary>
    public IBrush? Foreground => ForegroundColor is { } color ? new SolidColorBrush(color) : null;

    public IBrush? Background => BackgroundColor is { } color ? new SolidColorBrush(color) : null;

    public CellViewModel()
    {
    }

    public CellViewModel(string text)
    {
        // This writes the field directly, so OnTextChanged and change notifications do not fire
        // during construction.
        this.text = text;
    }

    /// <summary>Sets every run's formatting to one uniform set (used when a whole cell is restyled — typed into, or a whole-cell toolbar action).</summary>
    public void SetUniformContent(string text, bool bold, bool italic, bool underline, bool strikethrough, Color? foreground)
    {
        // Runs are cleared before the flags are set, so each flag setter's NotifyEffectiveRuns
        // fires.
        runs = null;
        Bold = bold;
        Italic = italic;
        Underline = underline;
        Strikethrough = strikethrough;
        ForegroundColor = foreground;

        applyingRuns = true;
        Text = text;
        applyingRuns = false;

        // Text may be unchanged, for example when only the styling was retyped. In that case
        // OnTextChanged does not run, so the notification is raised here.
        OnPropertyChanged(nameof(EffectiveRuns));
    }

    /// <summary>Commits per-character rich-text runs (the cell's own per-cell flags/colours are NOT updated, the runs are the single source of truth for display).</summary>
    public void SetRichRuns(List<CellRun> runs)
    {
        // An empty list is stored as null, so runs is never an empty list. Because of this, the
        // IsAll* checks never see the vacuous true that All returns on an empty sequence.
        this.runs = runs.Count == 0 ? null : runs;

        applyingRuns = true;
        // The text is built from the parameter, not the field, so an empty list still gives an
        // empty Text.
        Text = string.Concat(runs.Select(r => r.Text));
        applyingRuns = false;

        // Setting Text to an unchanged value raises no change notification, so notify explicitly.
        OnPropertyChanged(nameof(EffectiveRuns));
    }

    /// <summary>
    /// Whether EVERY character is bold. For a uniform or formula cell this is just its own flag; for a rich-text cell all runs must agree.
    /// </summary>
    public bool IsAllBold => IsFormula || runs is null ? Bold : runs.All(r => r.Bold);

    /// <summary>
    /// These follow the same rule as IsAllBold. Formula and uniform cells use the per-cell flag,
    /// and rich cells require every run to agree.
    /// </summary>
    public bool IsAllItalic => IsFormula || runs is null ? Italic : runs.All(r => r.Italic);

    public bool IsAllUnderline => IsFormula || runs is null ? Underline : runs.All(r => r.Underline);

    public bool IsAllStrikethrough => IsFormula || runs is null ? Strikethrough : runs.All(r => r.Strikethrough);

    /// <summary>
    /// Whole-cell formatting setters. Unlike <see cref="SetUniformContent"/>, these preserve the cell's existing per-character rich-text runs
    /// and change just the one property across every run.
    /// </summary>
    public void SetWholeBold(bool on) => ApplyToWholeCell(r => r with { Bold = on }, () => Bold = on);

    public void SetWholeItalic(bool on) => ApplyToWholeCell(r => r with { Italic = on }, () => Italic = on);

    public void SetWholeUnderline(bool on) => ApplyToWholeCell(r => r with { Underline = on }, () => Underline = on);

    public void SetWholeStrikethrough(bool on) => ApplyToWholeCell(r => r with { Strikethrough = on }, () => Strikethrough = on);

    /// <summary>Sets the foreground colour of the whole cell and of every one of its runs.</summary>
    public void SetWholeForeground(Color color) => ApplyToWholeCell(r => r with { Foreground = color }, () => ForegroundColor = color);

    /// <summary>Toggles the corresponding whole-cell flag based on whether every character currently has it.</summary>
    public void ToggleWholeBold() => SetWholeBold(!IsAllBold);

    public void ToggleWholeItalic() => SetWholeItalic(!IsAllItalic);

    public void ToggleWholeUnderline() => SetWholeUnderline(!IsAllUnderline);

    public void ToggleWholeStrikethrough() => SetWholeStrikethrough(!IsAllStrikethrough);

    /// <summary>Updates the per-cell flag via <paramref name="setFlag"/>, then re-expands this cell's effective runs, maps every run through <paramref name="transform"/>, and commits that list through <see cref="SetRichRuns"/>.
    /// <para>
    /// For a formula cell, or a uniform cell shown through its number format, only the per-cell flag is updated; its runs are left
    /// alone so the formula or the unformatted value is preserved.
    /// </para>
    /// <para>
    /// <paramref name="setFlag"/> runs BEFORE <see cref="EffectiveRuns"/> is re-expanded, since its "no rich-text runs" fallback reads the
    /// per-cell flags.
    /// </para>
    /// </summary>
    private void ApplyToWholeCell(Func<CellRun, CellRun> transform, Action setFlag)
    {
        // The flag must be set first. For a cell without rich runs, EffectiveRuns builds its
        // single run from the per-cell flags, so the transformed runs already carry the new value.
        setFlag();

        if (IsFormula || (runs is null && NumberFormat is not null))
            return;

        // This turns a uniform cell into a rich-text cell. From then on the runs are non-null, and
        // later per-cell flag changes no longer raise EffectiveRuns.
        SetRichRuns(EffectiveRuns.Select(transform).ToList());
    }

    private void NotifyEffectiveRuns()
    {
        // Per-cell flags only shape EffectiveRuns when there are no rich runs. With rich runs
        // present, a flag change leaves the display unchanged.
        if (runs is null)
            OnPropertyChanged(nameof(EffectiveRuns));
    }

    partial void OnTextChanged(string value)
    {
        // Any outside edit to Text makes the old per-character runs stale, so they are dropped.
        // Only the bulk writers suppress this.
        if (!applyingRuns)
            runs = null;

        OnPropertyChanged(nameof(IsFormula));
        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(EffectiveRuns));
    }

    partial void OnBoldChanged(bool value) => NotifyEffectiveRuns();

    partial void OnItalicChanged(bool value) => NotifyEffectiveRuns();

    partial void OnUnderlineChanged(bool value) => NotifyEffectiveRuns();

    partial void OnStrikethroughChanged(bool value) => NotifyEffectiveRuns();

    partial void OnForegroundColorChanged(Color? value) => NotifyEffectiveRuns();

    partial void OnBackgroundColorChanged(Color? value) => NotifyEffectiveRuns();

    /// <summary>
    /// Only whole-cell fields are written. Per-character runs are not part of CellData.
    /// </summary>
    public CellData ToData() => new(Text, Bold, Italic, Underline, ForegroundColor, BackgroundColor, FontSize, TextAlignment, NumberFormat, FontFamily, Strikethrough);

    public void ApplyData(CellData data)
    {
        // Runs belong to the previous content, not the value being loaded now — drop them.
        runs = null;

        // runs is already null here, so this Text assignment also passes through OnTextChanged
        // without anything to clear. The flag setters below then notify because runs is null.
        Text = data.Text;
        Bold = data.Bold;
        Italic = data.Italic;
        Underline = data.Underline;
        Strikethrough = data.Strikethrough;
        ForegroundColor = data.Foreground;
        BackgroundColor = data.Background;
        // Treat a stored 0 as "no explicit size" and restore the default font size.
        FontSize = data.FontSize > 0.0 ? data.FontSize : DefaultFontSize;
        TextAlignment = data.Alignment;
        NumberFormat = data.NumberFormat;
        FontFamily = data.FontFamily;

        // This is raised explicitly in case none of the values above changed, since then no setter
        // would have notified.
        OnPropertyChanged(nameof(EffectiveRuns));
    }
}
