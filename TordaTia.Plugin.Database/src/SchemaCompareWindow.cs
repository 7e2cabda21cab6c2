/*
 * Compares the SQL project with a live database and lets the user publish or script the result.
 * Compare resolves a target through the selector and asks the publishing service for a deployment
 * plan. The plan's differences fill a sorted list, and selecting one shows its project and
 * database definitions side by side. Update and Generate Script both act on the stored plan, so
 * Compare must succeed first. Any edit to the target or the options discards the plan, and a
 * counter lets a comparison still running notice that it has gone stale.
 */
using System.Data.Common;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Side-by-side Schema Compare: the project's model against a live database, the checked differences
/// grouped by action, and the changes that can be applied (or scripted) right away.
/// </summary>
internal sealed class SchemaCompareWindow : Window
{
    /// <summary>
    /// A comma-separated fallback list, so the definition boxes get the first of these monospace
    /// fonts that is installed.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");

    private readonly IPluginContext _context;
    private readonly SqlProject _project;
    private readonly DatabasePublishing _publishing;
    private readonly TargetSelector _target;
    private readonly CheckBox _block;
    private readonly CheckBox _drop;
    private readonly Button _compare;
    private readonly Button _update;
    private readonly Button _script;
    private readonly ListBox _list;
    private readonly TextBox _source;
    private readonly TextBox _targetText;
    private readonly TextBlock _note;
    private readonly TextBlock _status;
    /// <summary>
    /// The plan from the last comparison that finished for the current target and options. While it
    /// is null, Update and Generate Script are disabled.
    /// </summary>
    private DeploymentPlan? _plan;
    /// <summary>
    /// True while RunAsync is running work. It disables all three toolbar buttons so two operations
    /// cannot overlap.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Counts every change to the target or options. If CompareAsync saw 3 before planning and the
    /// user ticks Drop meanwhile (making it 4), the finished plan is discarded.
    /// </summary>
    private int _changes;

    private SchemaCompareWindow(IPluginContext context, SqlProject project, DatabasePublishing publishing)
    {
        _context = context;
        _project = project;
        _publishing = publishing;
        _target = new TargetSelector(this, publishing.Store, publishing.Connected);
        // The database name defaults to the project name.
        _target.Database.Text = project.Name;
        _target.Database.MinWidth = 160;
        // The initial tick comes from the PublishOptions default (true), so the window starts with
        // the same behaviour as a default options record.
        _block = new CheckBox { Content = "_Block on possible data loss", IsChecked = new PublishOptions().BlockOnPossibleDataLoss, VerticalAlignment = VerticalAlignment.Center };
        _drop = new CheckBox { Content = "_Drop objects not in project", VerticalAlignment = VerticalAlignment.Center };
        _list = new ListBox { SelectionMode = SelectionMode.Single };
        _source = Definition();
        _targetText = Definition();
        _note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4), IsVisible = false };
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 4) };
        Title = "Schema Compare: " + project.Name;
        Width = 1100;
        Height = 700;
        MinWidth = 760;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        ToolWindowToolbar toolbar = new(context.Shell) { Margin = new Thickness(8, 6) };
        _compare = toolbar.AddAction("refresh", "_Compare", "Compare the project with the database", false);
        _update = toolbar.AddAction("run", "_Update", "Publish the checked changes to the database", false);
        _script = toolbar.AddAction("script", "_Generate Script", "Open the checked changes' script in a query window", false);
        _compare.Click += async (_, _) => await CompareAsync();
        _update.Click += async (_, _) => await UpdateAsync();
        _script.Click += async (_, _) => await GenerateScriptAsync();
        // Any change to the server, database name or either option discards the plan, because it
        // was computed for that exact target and those options. While no plan exists, Clear only
        // counts the change, so a comparison still running discards its result.
        _target.Changed += Clear;
        _target.Database.TextChanged += (_, _) => Clear();
        _block.IsCheckedChanged += (_, _) => Clear();
        _drop.IsCheckedChanged += (_, _) => Clear();
        toolbar.AddSeparator();
        toolbar.AddItem(_block);
        toolbar.AddItem(_drop);

        // Only the star column holding the server selector stretches, and the other cells take
        // their natural width.
        Grid target = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"), ColumnSpacing = 8, Margin = new Thickness(8, 0, 8, 6) };
        Add(new TextBlock { Text = project.Name + " (" + project.PlatformName + " project)  ➜", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold }, 0);
        Add(_target.Server, 1);
        Add(new Label { Content = "Data_base:", Target = _target.Database, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0) }, 2);
        Add(_target.Database, 3);

        // Recycling is off because each row's checkbox handler captures its own difference. A
        // reused row would write Included into a different item.
        _list.ItemTemplate = new FuncDataTemplate<SchemaDifference>((difference, _) => difference is null ? new TextBlock() : Row(difference), supportsRecycling: false);
        _list.SelectionChanged += (_, _) => ShowSelected();
        // The header uses the same column layout as the rows, with an empty first cell above the
        // checkboxes, so the titles line up.
        Grid columns = Columns(new TextBlock(), Bold("Action"), Bold("Type"), Bold("Name"), Bold("Note"));
        columns.Margin = new Thickness(12, 4, 12, 2);
        DockPanel listPanel = new();
        listPanel.Children.Add(Dock(columns, Avalonia.Controls.Dock.Top));
        listPanel.Children.Add(_list);

        // The project definition sits on the left and the database definition on the right, with a
        // 4-pixel splitter column between them. Row 0 holds the titles and row 1 the boxes.
        Grid definitions = new() { ColumnDefinitions = new ColumnDefinitions("*,4,*"), RowDefinitions = new RowDefinitions("Auto,*") };
        AddDefinition("Project", _source, 0);
        AddDefinition("Database", _targetText, 2);
        GridSplitter center = new() { ResizeDirection = GridResizeDirection.Columns, Background = Brushes.Transparent };
        Grid.SetColumn(center, 1);
        Grid.SetRowSpan(center, 2);
        definitions.Children.Add(center);

        // The rows are the list (star), a 4-pixel splitter, the note (hidden unless the selection
        // has one) and the definitions (star). The list panel stays in row 0 by default.
        Grid body = new() { RowDefinitions = new RowDefinitions("*,4,Auto,*"), Margin = new Thickness(8, 0) };
        GridSplitter vertical = new() { ResizeDirection = GridResizeDirection.Rows, Background = Brushes.Transparent };
        Grid.SetRow(vertical, 1);
        Grid.SetRow(_note, 2);
        Grid.SetRow(definitions, 3);
        body.Children.Add(listPanel);
        body.Children.Add(vertical);
        body.Children.Add(_note);
        body.Children.Add(definitions);

        DockPanel main = new();
        main.Children.Add(Dock(toolbar, Avalonia.Controls.Dock.Top));
        main.Children.Add(Dock(target, Avalonia.Controls.Dock.Top));
        main.Children.Add(Dock(_status, Avalonia.Controls.Dock.Bottom));
        // Added last, so the DockPanel lets the body fill whatever the docked toolbar, target row
        // and status bar leave.
        main.Children.Add(body);
        Content = main;
        // No plan exists yet, so only Compare starts out enabled.
        UpdateButtons();
        _status.Text = "Choose the target database, then Compare.";

        void Add(Control control, int column)
        {
            Grid.SetColumn(control, column);
            target.Children.Add(control);
        }

        void AddDefinition(string title, TextBox box, int column)
        {
            TextBlock label = Bold(title);
            label.Margin = new Thickness(4, 4);
            Grid.SetColumn(label, column);
            Grid.SetColumn(box, column);
            Grid.SetRow(box, 1);
            definitions.Children.Add(label);
            definitions.Children.Add(box);
        }
    }

    /// <summary>
    /// These accessors expose controls and displayed texts, and the text ones return "" instead of
    /// null.
    /// </summary>
    internal TargetSelector Target => _target;

    internal Button CompareButton => _compare;

    internal Button UpdateButton => _update;

    internal Button ScriptButton => _script;

    internal ListBox Differences => _list;

    internal string Status => _status.Text ?? "";

    internal string SourceText => _source.Text ?? "";

    internal string TargetText => _targetText.Text ?? "";

    /// <summary>Opens the window as a dialog over the main window.</summary>
    public static Task ShowAsync(IPluginContext context, SqlProject project, DatabasePublishing publishing) =>
        new SchemaCompareWindow(context, project, publishing).ShowDialog(context.Shell.MainWindow!);

    /// <summary>
    /// A new snapshot is built on each read. A null (indeterminate) check state counts as false.
    /// </summary>
    private PublishOptions Options => new()
    {
        BlockOnPossibleDataLoss = _block.IsChecked == true,
        DropObjectsNotInSource = _drop.IsChecked == true,
    };

    private async Task CompareAsync()
    {
        // The selector reports its progress into the status bar. A null target ends the compare
        // without touching the current plan.
        DeploymentTarget? target = await _target.TargetAsync(message => _status.Text = message);
        if (target is null)
        {
            return;
        }

        // The counter is captured before any await, so edits made while planning runs are detected
        // afterwards.
        int changes = _changes;
        await RunAsync("Comparing…", async () =>
        {
            PublishOptions options = Options;
            DeploymentPlan? plan = await _publishing.PlanAsync(_project, target, options);
            if (changes != _changes)
            {
                _status.Text = "The target or the options changed: Compare again.";
                return;
            }

            // The plan is stored even when it is null, so a failed comparison leaves nothing to
            // update or script.
            _plan = plan;
            if (plan is null)
            {
                _status.Text = "The comparison failed: see the Output window (Database Publish).";
                return;
            }

            // Drops first, then changes, then additions.
            ChangeAction[] order = [ChangeAction.Delete, ChangeAction.Change, ChangeAction.Add];
            // For example, Add Table B, Delete View A and Change Table A are listed as Delete,
            // Change, Add. Ties sort by type, then name, using ordinal comparison.
            _list.ItemsSource = plan.Comparison.Differences
                .OrderBy(d => Array.IndexOf(order, d.Action))
                .ThenBy(d => d.Type, StringComparer.Ordinal)
                .ThenBy(d => d.Name, StringComparer.Ordinal)
                .ToList();
            _status.Text = plan.Comparison.Differences.Count == 0
                ? $"No differences: {target} is up to date."
                : $"{plan.Comparison.Differences.Count} difference(s){(plan.CreateDatabase ? "; " + target.Database + " will be created" : "")}.";
            if (plan.Comparison.Differences.Count > 0)
            {
                // Selecting the first row makes ShowSelected fill the definition boxes at once.
                _list.SelectedIndex = 0;
            }
        });
    }

    private async Task UpdateAsync()
    {
        // A local copy is taken because _plan can be cleared while the confirmation dialog is
        // awaited.
        DeploymentPlan? plan = _plan;
        if (plan is null)
        {
            return;
        }

        // The update goes ahead only when the returned choice equals "Update". Any other answer
        // leaves everything as it was.
        string choice = await _context.Shell.ShowMessageAsync(
            "Schema Compare", $"Update {plan.Target} with the {Checked(plan)} checked change(s)?", "_Update", "Cancel");
        if (choice != "Update")
        {
            return;
        }

        await RunAsync("Updating…", async () =>
        {
            bool ok = await _publishing.PublishAsync(plan);
            _status.Text = ok
                ? "Update succeeded."
                : "The update failed and nothing was changed: see the Output window (Database Publish).";
            // On success the old plan no longer describes the database. It is dropped and a fresh
            // comparison refreshes the list.
            if (ok)
            {
                _plan = null;
                await CompareAsync();
            }
        });
    }

    private async Task GenerateScriptAsync()
    {
        DeploymentPlan? plan = _plan;
        if (plan is null)
        {
            return;
        }

        // The script opens under the name "<project>.sql", and then the window closes.
        await _publishing.OpenScriptAsync(plan, _project.Name + ".sql");
        Close();
    }

    /// <summary>
    /// The status text shows progress while the buttons are disabled. Errors other than
    /// cancellation become the status text, and cancellation passes on to the caller. The finally
    /// block always re-enables the buttons.
    /// </summary>
    private async Task RunAsync(string status, Func<Task> work)
    {
        _busy = true;
        UpdateButtons();
        _status.Text = status;
        try
        {
            await work();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _status.Text = ex.Message;
        }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }

    /// <summary>
    /// Only differences whose Included flag is set are counted, which is the number the
    /// confirmation reports.
    /// </summary>
    private static int Checked(DeploymentPlan plan) => plan.Comparison.Differences.Count(d => d.Included);

    private void Clear()
    {
        // The counter is bumped even when there is no plan, so an in-flight CompareAsync still
        // sees the change.
        _changes++;
        if (_plan is not null)
        {
            _plan = null;
            _list.ItemsSource = null;
            ShowSelected();
            _status.Text = "The target or the options changed: Compare again.";
            UpdateButtons();
        }
    }

    private void UpdateButtons()
    {
        _compare.IsEnabled = !_busy;
        // Update needs a plan that either has differences or would create the database. Unticking
        // every row does not disable it.
        _update.IsEnabled = !_busy && _plan is { } plan && (!plan.Comparison.IsEmpty || plan.CreateDatabase);
        _script.IsEnabled = !_busy && _plan is not null;
    }

    private void ShowSelected()
    {
        // With no selection, both boxes are emptied and the note is hidden.
        SchemaDifference? difference = _list.SelectedItem as SchemaDifference;
        _source.Text = difference?.Source ?? "";
        _targetText.Text = difference?.Target ?? "";
        _note.Text = difference?.Note;
        _note.IsVisible = difference?.Note is not null;
    }

    private Control Row(SchemaDifference difference)
    {
        CheckBox check = new() { IsChecked = difference.Included, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0), MinWidth = 0 };
        check.IsCheckedChanged += (_, _) =>
        {
            // The tick is written straight into the plan's difference, so it affects what
            // PublishAsync and Checked see.
            difference.Included = check.IsChecked == true;
            UpdateButtons();
        };
        TextBlock action = new()
        {
            Text = difference.Action.ToString(),
            Foreground = difference.Action switch
            {
                ChangeAction.Add => Brushes.SeaGreen,
                ChangeAction.Delete => Brushes.Firebrick,
                _ => Brushes.DarkGoldenrod,
            },
        };
        TextBlock note = new() { Text = difference.Note ?? "", Opacity = 0.75, TextTrimming = TextTrimming.CharacterEllipsis };
        // The cell may be trimmed with an ellipsis, so the tooltip carries the full note.
        ToolTip.SetTip(note, difference.Note);
        return Columns(check, action, new TextBlock { Text = difference.Type }, new TextBlock { Text = difference.Name, TextTrimming = TextTrimming.CharacterEllipsis }, note);
    }

    /// <summary>A row of cells sharing the grid's five columns (28, 70, 130, then 2*/3*),
    /// vertically centred.</summary>
    private static Grid Columns(params Control[] cells)
    {
        // Each row gets its own grid with the same fixed and star widths, so rows and the header
        // align without shared sizing.
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("28,70,130,2*,3*") };
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i].VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }

        return grid;
    }

    private static TextBlock Bold(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold };

    /// <summary>One side's definition, as a read-only multi-line code view.</summary>
    private static TextBox Definition() => new()
    {
        IsReadOnly = true, // Copyable, not editable.
        AcceptsReturn = true,
        FontFamily = Mono,
        FontSize = 12,
        TextWrapping = TextWrapping.NoWrap,
        VerticalContentAlignment = VerticalAlignment.Top,
    };

    /// <summary>
    /// Returns the same control, so it can be docked and added in one expression.
    /// </summary>
    private static Control Dock(Control control, Avalonia.Controls.Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }
}
