/*
 * Each test opens the chart builder dialog on a headless platform and drives it by clicking
 * buttons through their captions. It checks the validation messages and the result record in
 * create, cancel and edit modes. Everything runs inside one session's Dispatch, so the dialog and
 * its awaited result share the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SpreadsheetEditor.Controls.Models;

// The headless session takes over the UI dispatcher; a test creating Avalonia objects on another
// thread while it starts breaks that, so the test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpreadsheetEditor.Controls.Tests;

public class ChartBuilderDialogTests
{
    public class TestApp : Application
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    private sealed record Dialog(Window Window, List<TextBox> Boxes, TextBlock Error)
    {
        /// <summary>
        /// Single throws unless exactly one button has this caption, so a renamed or duplicated
        /// button fails the test here.
        /// </summary>
        public void Click(string button) => Window.GetLogicalDescendants().OfType<Button>()
            .Single(b => (string?)b.Content == button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>The dialog the owner has open: its text boxes in order and its error line.</summary>
    private static Dialog Open(Window owner)
    {
        // The dialog must still be open as the owner's only owned window; otherwise Single throws.
        var window = owner.OwnedWindows.Single();
        var parts = window.GetLogicalDescendants().ToList();
        return new Dialog(window, parts.OfType<TextBox>().ToList(),
            parts.OfType<TextBlock>().Single(t => t.Foreground == Avalonia.Media.Brushes.IndianRed));
    }

    [Fact]
    public async Task DialogValidatesAndReturnsTheChoice()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        await session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();

            // The task is not awaited until the dialog accepts. An invalid range such as "x" makes
            // Create show the error and keep the window open.
            var pending = ChartBuilderDialog.ShowAsync(owner, "x");
            var dialog = Open(owner);
            dialog.Click("Create");
            Assert.True(dialog.Error.IsVisible);
            Assert.Equal("Enter a valid range like B6:G10.", dialog.Error.Text);
            dialog.Boxes[0].Text = "A1:C6";
            dialog.Boxes[1].Text = "Sales";
            // The third box reads "1,000" as the axis minimum 1000. The rest of the expected
            // result is the dialog's defaults: a bar chart, headers, categories and legend on, and
            // data labels off.
            dialog.Boxes[2].Text = "1,000";
            dialog.Click("Create");
            var result = await pending;
            Assert.Equal(new ChartBuilderResult(ChartKind.Bar, "A1:C6", "Sales", true, true, true, false,
                AxisNumberFormat.Number, 1000, null, null, null, null), result);

            pending = ChartBuilderDialog.ShowAsync(owner, "A1");
            Open(owner).Click("Cancel");
            Assert.Null(await pending);

            // In edit mode the range comes from the prefill result ("A1:C6"), not from the empty
            // range argument. The dialog is titled "Edit chart" and accepts with "Save".
            pending = ChartBuilderDialog.ShowAsync(owner, "", result with { Kind = ChartKind.Pie }, allowDataOptions: false,
                seriesSources: [("Q1", "B2:B6"), ("", "C2:C6")], categorySource: "North, South");
            dialog = Open(owner);
            Assert.Equal("Edit chart", dialog.Window.Title);
            dialog.Boxes[1].Text = "C2, x";
            dialog.Click("Save");
            Assert.Equal("Enter valid value cells/ranges like G9:G10 or C7, C10.", dialog.Error.Text);
            // As the saved result shows, Boxes[1] holds the second series' source. A blank source
            // passes validation and comes back exactly as typed, " ".
            dialog.Boxes[1].Text = " ";
            dialog.Click("Save");
            result = await pending;
            Assert.Equal((ChartKind.Pie, "A1:C6", "North, South"), (result!.Kind, result.Range, result.CategorySource));
            Assert.Equal(["B2:B6", " "], result.SeriesSources);
            // Returning a value gives the async lambda a result type, so Dispatch receives a
            // function whose task it can await.
            return true;
        }, CancellationToken.None);
    }
}
