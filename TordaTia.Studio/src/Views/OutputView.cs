/*
 * Builds the output tool window in a single constructor: a toolbar with a chooser of the service's
 * panes and a clear action sits above a read-only editor. The editor starts on the general pane
 * and shows whichever pane's document is chosen, keeping to its end, and the service can change
 * that choice through its activation event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using AvaloniaEdit;
using TordaTia.Sdk;
using TordaTia.Studio.Services;

namespace TordaTia.Studio.Views;

/// <summary>A tool window showing what the tools have written: a pane
/// chooser, a clear button, and the selected pane's text.</summary>
internal sealed class OutputView : DockPanel
{
    public OutputView(OutputService service)
    {
        var toolbar = new ToolWindowToolbar(icon => MenuIcons.Create(icon));

        toolbar.AddItem(new TextBlock
        {
            Text = "Show output from:",
            Margin = new Thickness(2, 0, 4, 0),
        });

        var panes = toolbar.AddItem(new ComboBox
        {
            ItemsSource = service.Panes,
            SelectedItem = service.General,
            MinWidth = 160,
        });

        // Clears the pane the chooser holds, or does nothing when none is selected.
        toolbar.AddAction("delete", "Clear", "Clear the pane shown").Click += (_, _) =>
        {
            (panes.SelectedItem as OutputPane)?.Clear();
        };

        DockPanel.SetDock(toolbar, Avalonia.Controls.Dock.Top);
        Children.Add(toolbar);

        var editor = new TextEditor
        {
            IsReadOnly = true,
            FontFamily = EditorDocument.EditorFont,
            FontSize = 12,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Document = service.General.Document,
        };

        // Nothing past what is written: the view keeps up with its tail.
        editor.Options.AllowScrollBelowDocument = false;
        editor.TextChanged += (_, _) => editor.ScrollToEnd();

        Children.Add(editor);

        panes.SelectionChanged += (_, _) =>
        {
            if (panes.SelectedItem is OutputPane pane)
            {
                editor.Document = pane.Document;
                // Scrolls right after the swap, so a newly chosen pane opens at its latest text.
                editor.ScrollToEnd();
            }
        };

        // Setting the selection here goes through the chooser's selection handler above, which
        // puts that pane's document in the editor.
        service.ActivationRequested += pane => panes.SelectedItem = pane;
    }
}
