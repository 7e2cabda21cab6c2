/*
 * Shows a modal window that asks for a source connection, a database name and a folder structure,
 * and returns them as an ImportRequest. ShowAsync builds the window, waits for it to close, then
 * reads _result. Only FinishAsync sets _result, just before it closes the window, so Cancel or
 * closing the window returns null. FinishAsync passes ShowError to the target selector as its
 * error callback. When no target comes back, the window stays open with the message shown, and any
 * later change in the selector hides the message again.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TordaTia.Plugin.Database;

/// <summary>What an import reads and how it lays the files out.</summary>
internal sealed record ImportRequest(DeploymentTarget Source, FolderStructure Structure);

/// <summary>Choosing the database a project imports: the source connection and database, and the folder
/// structure the scripts are written in.</summary>
internal sealed class ImportDialog : Window
{
    private readonly TargetSelector _source;
    /// <summary>
    /// The items are the FolderStructure display names in enum order, so an index into this list is
    /// also an index into Enum.GetValues&lt;FolderStructure&gt;(). FinishAsync depends on that
    /// match.
    /// </summary>
    private readonly ComboBox _structure = new()
    {
        ItemsSource = Enum.GetValues<FolderStructure>().Select(DatabaseImporter.FolderStructureName).ToList(),
        SelectedIndex = 0,
        MinWidth = 200,
    };
    /// <summary>
    /// Hidden until ShowError runs. MaxWidth makes long messages wrap instead of widening the
    /// window, which sizes itself to its content.
    /// </summary>
    private readonly TextBlock _error = new()
    {
        Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false,
    };
    private readonly Button _import = new() { Content = "_Import", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Stays null until FinishAsync gets a target, and ShowAsync reads it once the window has
    /// closed.
    /// </summary>
    private ImportRequest? _result;

    private ImportDialog(SqlProject project, ConnectionStore store, Func<ConnectResult, Task> connected)
    {
        // Created first because the Changed handler and the grid rows below use the selector's
        // Server and Database controls.
        _source = new TargetSelector(this, store, connected);
        Title = $"Import Database into {project.Name}";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _source.Changed += () => _error.IsVisible = false;

        var grid = new Grid { ColumnDefinitions = new("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
        int row = 0;
        // Appends an Auto-height row with the caption in column 0 and the control in column 1, and
        // advances the shared row counter. Setting Target on the Label links the underscore access
        // key in the caption to its control.
        void Row(string label, Control control)
        {
            grid.RowDefinitions.Add(new(GridLength.Auto));
            var caption = new Label { Content = label, Target = control, VerticalAlignment = VerticalAlignment.Center, Padding = new(0) };
            Grid.SetRow(caption, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(caption);
            grid.Children.Add(control);
            row++;
        }
        Row("Source database connection:", _source.Server);
        Row("Database _name:", _source.Database);
        Row("_Folder structure:", _structure);

        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        _import.Click += async (_, _) => await FinishAsync();
        Content = new StackPanel
        {
            Margin = new(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = $"{project.Name} ({project.PlatformName})", FontWeight = FontWeight.SemiBold },
                grid,
                _error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { _import, cancel },
                },
            },
        };
        // Posting at Input priority puts the focus call after the window has finished opening, so
        // Import gets the initial keyboard focus.
        Opened += (_, _) => Dispatcher.UIThread.Post(() => _import.Focus(), DispatcherPriority.Input);
    }

    /// <summary>Shows the dialog and returns what to import, or none when cancelled.</summary>
    public static async Task<ImportRequest?> ShowAsync(
        Window owner, SqlProject project, ConnectionStore store, Func<ConnectResult, Task> connected)
    {
        var dialog = new ImportDialog(project, store, connected);
        await dialog.ShowDialog(owner);
        return dialog._result;
    }

    private async Task FinishAsync()
    {
        var source = await _source.TargetAsync(ShowError);
        if (source is null) return;
        // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into 0, the first
        // folder structure.
        _result = new ImportRequest(source, Enum.GetValues<FolderStructure>()[Math.Max(0, _structure.SelectedIndex)]);
        Close();
    }

    private void ShowError(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }
}
