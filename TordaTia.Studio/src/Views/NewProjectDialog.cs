/*
 * Runs a modal window where the user picks a project template and enters a name, a folder and
 * solution settings, then hands back the template with a ProjectTemplateRequest built by
 * NewProjectModel. ShowAsync builds the window, waits for it to close and reads back _template and
 * _result, and Accept sets _result only after validation passes. Selecting a tree node runs
 * ShowCategory, which refills the two tile lists and picks a tile; picking a tile runs Select,
 * which updates the description, the solution row and the suggested name. The shared
 * NewProjectChoices object receives the icon size as it changes and the template, location and
 * directory choice on OK.
 */
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TordaTia.Studio.Views;

/// <summary>
/// The New Project dialog: grouped project types on the left, the templates of the chosen type
/// on the right, and the names, the location and the solution choice below. Given the open
/// solution it becomes Add New Project, offering only solution-based templates at that location.
/// </summary>
internal sealed class NewProjectDialog : Window
{
    /// <summary>
    /// Templates on offer, built as a new list in the constructor; DeleteAsync removes entries from
    /// it.
    /// </summary>
    private readonly List<ProjectTemplate> _templates;
    /// <summary>
    /// Which of _templates are user templates, deciding whether a tile goes into _mineList or
    /// _list; empty when adding to a solution, where user templates are not offered.
    /// </summary>
    private readonly HashSet<ProjectTemplate> _mine;
    /// <summary>
    /// Asked to delete a user template; only a true result makes the dialog drop it.
    /// </summary>
    private readonly Func<ProjectTemplate, Task<bool>> _delete;
    private readonly NewProjectChoices _choices;
    /// <summary>
    /// Path of the open solution; null means the New Project wizard, non-null means Add New Project
    /// with the location fixed to the solution's folder and the solution row hidden.
    /// </summary>
    private readonly string? _solutionFile;
    private readonly string? _initialTemplateId;
    private readonly TreeView _types = new();
    private readonly ListBox _list = new() { SelectionMode = SelectionMode.Single, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
    private readonly ListBox _mineList = new() { SelectionMode = SelectionMode.Single, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
    /// <summary>
    /// Heading and separator above _mineList, shown and hidden together with it.
    /// </summary>
    private readonly Control[] _mineHeader;
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _name = new();
    private readonly TextBox _location = new();
    private readonly TextBox _solutionName = new();
    private readonly CheckBox _createSolutionDirectory = new() { Content = "Create _directory for solution" };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    /// <summary>
    /// Solution name label, box and checkbox, shown only by Select.
    /// </summary>
    private readonly Control[] _solutionRow;
    private readonly ToggleButton _large = new() { Padding = new Thickness(3) };
    private readonly ToggleButton _small = new() { Padding = new Thickness(3) };
    /// <summary>
    /// Selected template, null when no tile is selected; ShowAsync returns it alongside _result.
    /// </summary>
    private ProjectTemplate? _template;
    /// <summary>
    /// Name last filled in by Select; while the name box still holds it or is blank, choosing
    /// another template replaces it, otherwise the user's own name is kept.
    /// </summary>
    private string _suggestedName = "";
    /// <summary>
    /// Name box text before the latest edit, so the solution name can follow the project name only
    /// while the two were equal.
    /// </summary>
    private string _previousName = "";
    /// <summary>
    /// Set only by a successful Accept, so Cancel or closing the window makes ShowAsync return
    /// null.
    /// </summary>
    private ProjectTemplateRequest? _result;

    private NewProjectDialog(IReadOnlyList<ProjectTemplate> installed, IReadOnlyList<ProjectTemplate> mine,
        Func<ProjectTemplate, Task<bool>> delete, NewProjectChoices choices, string? solutionFile, string? templateId)
    {
        _solutionFile = solutionFile;
        _initialTemplateId = templateId;
        // No solution file means the full wizard.
        var wizard = solutionFile == null;
        // The wizard offers installed and user templates; adding to a solution offers only
        // installed templates that use a solution.
        _templates = wizard ? [.. installed, .. mine]
            : installed.Where(t => t.UsesSolution).ToList();
        _mine = wizard ? [.. mine] : [];
        _delete = delete;
        _choices = choices;

        Title = wizard ? "New Project" : "Add New Project";
        Width = 700;
        Height = 520;
        MinWidth = 560;
        MinHeight = 420;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Adding to a solution places the project in the solution's folder; otherwise
        // NewProjectModel.StartLocation works from the remembered location.
        _location.Text = solutionFile != null ? Path.GetDirectoryName(solutionFile)! : NewProjectModel.StartLocation(choices.Location);
        _createSolutionDirectory.IsChecked = choices.CreateSolutionDirectory;
        _location.PlaceholderText = "Type a folder, or choose one with Browse...";
        if (AppSandbox.IsActive && solutionFile == null)
        {
            // In the sandbox only the Browse picker can set the location.
            _location.IsReadOnly = true;
            _location.PlaceholderText = "Choose a folder with Browse...";
        }

        // Each tree node carries its category path in Tag, which ShowCategory and
        // SelectInitialTemplate match against.
        foreach (var category in NewProjectModel.Categories(_templates))
            _types.Items.Add(Node(category));
        _types.SelectionChanged += (_, _) => ShowCategory();
        // Both lists get the same wiring, each paired with the other, so at most one tile is
        // selected across the two lists.
        foreach (var (list, other) in new[] { (_list, _mineList), (_mineList, _list) })
        {
            list.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Avalonia.Controls.Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
            list.SelectionChanged += (_, _) =>
            {
                // Clearing the other list fires its handler, which does nothing because this list
                // still holds a selection; Select(null) runs only when neither list has a selected
                // tile, as after clearing both.
                if (list.SelectedItem is ListBoxItem { Tag: ProjectTemplate selected })
                {
                    other.SelectedItem = null;
                    Select(selected);
                }
                else if (other.SelectedItem == null)
                    Select(null);
            };
            // A double-click accepts only once a template is selected.
            list.DoubleTapped += (_, _) => { if (_template != null) Accept(); };
        }
        // Only user templates get the delete menu.
        var deleteItem = new MenuItem { Header = "_Delete Template" };
        deleteItem.Click += async (_, _) => await DeleteAsync();
        _mineList.ContextMenu = new ContextMenu { Items = { deleteItem } };
        _mineHeader =
        [
            new TextBlock { Text = "My Templates", FontWeight = FontWeight.SemiBold, Margin = new Thickness(6, 10, 6, 2) },
            new Separator { Margin = new Thickness(6, 0, 6, 4) },
        ];
        _large.Content = MenuIcons.Create("M1,1 h6 v6 h-6 z M9,1 h6 v6 h-6 z M1,9 h6 v6 h-6 z M9,9 h6 v6 h-6 z");
        _small.Content = MenuIcons.Create("M1,2 h3 v3 h-3 z M6,3 h9 v1 h-9 z M1,7 h3 v3 h-3 z M6,8 h9 v1 h-9 z M1,12 h3 v3 h-3 z M6,13 h9 v1 h-9 z");
        ToolTip.SetTip(_large, "Large Icons");
        ToolTip.SetTip(_small, "Small Icons");
        _large.Click += (_, _) => SetSmallIcons(false);
        _small.Click += (_, _) => SetSmallIcons(true);
        // The solution name follows the project name while they match: with both "App1", typing
        // "App12" makes the solution "App12", but a solution renamed to "Suite" is left alone.
        _name.TextChanged += (_, _) =>
        {
            if ((_solutionName.Text ?? "") == _previousName)
                _solutionName.Text = _name.Text;
            _previousName = _name.Text ?? "";
            _error.IsVisible = false;
        };
        _location.TextChanged += (_, _) => _error.IsVisible = false;
        // The solution name is editable only when a solution directory will be created.
        _createSolutionDirectory.IsCheckedChanged += (_, _) => _solutionName.IsEnabled = _createSolutionDirectory.IsChecked == true;

        var browse = new Button { Content = "_Browse..." };
        browse.Click += async (_, _) => await BrowseAsync();
        // IsDefault and IsCancel tie Enter to OK and Escape to Cancel.
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) => Accept();
        // Closing without Accept leaves _result null.
        cancel.Click += (_, _) => Close();

        var solution = Label("_Solution Name:", _solutionName);
        // The same label control is placed in the details grid and kept here, so Select can hide
        // the whole row at once.
        _solutionRow = new Control[] { solution, _solutionName, _createSolutionDirectory };

        // Two columns in a 2:5 ratio with an 8-pixel gap; row 0 holds the labels and row 1 the
        // tree and the tiles.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,8,5*"), RowDefinitions = new RowDefinitions("Auto,*") };
        content.Children.Add(Label("_Project types:", _types));
        var viewBar = new DockPanel
        {
            Children =
            {
                Right(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { _large, _small } }),
                Label("_Templates:", _list),
            },
        };
        Place(content, viewBar, 0, 2, 1);
        Place(content, Sunken(_types), 1, 0, 1);
        Place(content, Sunken(new ScrollViewer
        {
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Installed templates", FontWeight = FontWeight.SemiBold, Margin = new Thickness(6, 4, 6, 2) },
                    new Separator { Margin = new Thickness(6, 0, 6, 4) },
                    _list,
                    _mineHeader[0], _mineHeader[1], _mineList,
                },
            },
        }), 1, 2, 1);

        // Rows are name, location with Browse, and solution name with the directory checkbox.
        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 6,
            ColumnSpacing = 8,
        };
        Place(details, Label("_Name:", _name), 0, 0);
        Place(details, _name, 0, 1, 3);
        Place(details, Label("_Location:", _location), 1, 0);
        Place(details, _location, 1, 1, 2);
        Place(details, browse, 1, 3);
        Place(details, solution, 2, 0);
        Place(details, _solutionName, 2, 1);
        Place(details, _createSolutionDirectory, 2, 2, 2);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ok, cancel },
        };
        // Bottom-docked children stack upward in the order added, so the buttons sit lowest, then
        // error, details, separator and description, and content fills what remains.
        var panel = new DockPanel
        {
            Margin = new Thickness(12),
            Children =
            {
                Bottom(buttons, new Thickness(0, 12, 0, 0)),
                Bottom(_error, new Thickness(0, 8, 0, 0)),
                Bottom(details, new Thickness(0, 10, 0, 0)),
                Bottom(new Separator(), new Thickness(0, 8, 0, 0)),
                Bottom(Sunken(_description, 26), new Thickness(0, 6, 0, 0)),
                content,
            },
        };
        Content = panel;
        // Sets the toggle buttons to the remembered size; no tree node is selected yet, so the
        // lists stay empty until SelectInitialTemplate.
        SetSmallIcons(choices.SmallIcons);
        SelectInitialTemplate();
        // The name box receives focus once the window is shown.
        Dialogs.FocusWhenShown(this, _name);
    }

    /// <summary>Shows the dialog; null when it is cancelled.</summary>
    public static async Task<(ProjectTemplate Template, ProjectTemplateRequest Request)?> ShowAsync(
        Window owner, IReadOnlyList<ProjectTemplate> installed, IReadOnlyList<ProjectTemplate> mine,
        Func<ProjectTemplate, Task<bool>> delete, NewProjectChoices choices, string? solutionFile = null, string? templateId = null)
    {
        var dialog = new NewProjectDialog(installed, mine, delete, choices, solutionFile, templateId);
        await dialog.ShowDialog(owner);
        // _template is non-null whenever _result is, since Accept builds the request from it.
        return dialog._result is { } result ? (dialog._template!, result) : null;
    }

    private void Accept()
    {
        var name = _name.Text ?? "";
        var location = _location.Text ?? "";
        var solutionName = _solutionName.Text ?? "";
        var createSolutionDirectory = _createSolutionDirectory.IsChecked == true;

        // In the sandbox the read-only location can only come from Browse, so an empty one gets
        // its own message.
        if (AppSandbox.IsActive && _solutionFile == null && location.Trim().Length == 0)
        {
            _error.Text = "Choose a folder for the project with Browse.";
            _error.IsVisible = true;
            return;
        }
        // Validate returns an error message or null when the input is acceptable.
        if (NewProjectModel.Validate(_template!, name, location, solutionName, createSolutionDirectory, _solutionFile) is { } error)
        {
            _error.Text = error;
            _error.IsVisible = true;
            return;
        }

        _result = NewProjectModel.Request(_template!, name, location, solutionName, createSolutionDirectory, _solutionFile);
        // The template is remembered in both modes; location and directory choice only in the
        // wizard, and the directory choice only for solution templates, whose checkbox is the one
        // shown.
        _choices.TemplateId = _template!.Id;
        if (_solutionFile == null)
        {
            _choices.Location = location.Trim();
            if (_template!.UsesSolution) _choices.CreateSolutionDirectory = createSolutionDirectory;
        }
        Close();
    }

    private TreeViewItem Node(ProjectCategory category)
    {
        // Expanded from the start, so every category is visible.
        var node = new TreeViewItem { Header = category.Name, Tag = category.Path, IsExpanded = true };
        foreach (var child in category.Children)
            node.Items.Add(Node(child));
        return node;
    }

    /// <summary>Selects the template that was open on a project, else the last one used, else the first type.</summary>
    private void SelectInitialTemplate()
    {
        // Priority: the template id passed in, then the last one used; one that was filtered out,
        // such as a non-solution template when adding, is not found.
        var chosen = _templates.FirstOrDefault(t => t.Id == _initialTemplateId)
                     ?? _templates.FirstOrDefault(t => t.Id == _choices.TemplateId);
        // The chosen template's category path, or failing that the first category.
        var first = (chosen == null ? null : NewProjectModel.PathOf(chosen))
                    ?? NewProjectModel.Categories(_templates).FirstOrDefault()?.Path;
        if (first == null)
        {
            _description.Text = "No templates are installed: enable a language plugin in the Plugins window.";
            return;
        }
        // Setting the tree selection fires ShowCategory, which fills the lists and picks their
        // first tile; SelectTile then moves the selection to the chosen template. No matching node
        // leaves nothing selected.
        _types.SelectedItem = AllNodes(_types.Items.OfType<TreeViewItem>()).FirstOrDefault(n => (string?)n.Tag == first);
        if (chosen != null) SelectTile(chosen);
    }

    private void SelectTile(ProjectTemplate template)
    {
        // The template's tile is looked for only in the list that holds it.
        var list = _mine.Contains(template) ? _mineList : _list;
        list.SelectedItem = list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag == template);
    }

    private async Task DeleteAsync()
    {
        // The dialog drops the template only after the callback reports it deleted.
        if (_mineList.SelectedItem is ListBoxItem { Tag: ProjectTemplate template } && await _delete(template))
        {
            _templates.Remove(template);
            _mine.Remove(template);
            // Clearing _template makes ShowCategory select the first remaining tile instead of the
            // deleted one.
            _template = null;
            ShowCategory();
        }
    }

    /// <summary>
    /// Flattens the tree depth-first, each node before its children.
    /// </summary>
    private static IEnumerable<TreeViewItem> AllNodes(IEnumerable<TreeViewItem> nodes) =>
        nodes.SelectMany(n => (IEnumerable<TreeViewItem>)[n, .. AllNodes(n.Items.OfType<TreeViewItem>())]);

    /// <summary>Lists the templates of the selected project type; the selection follows the type.</summary>
    private void ShowCategory()
    {
        // Kept before clearing, since clearing the lists can fire their handlers and reset
        // _template through Select(null).
        var selected = _template;
        _list.Items.Clear();
        _mineList.Items.Clear();
        if (_types.SelectedItem is TreeViewItem { Tag: string path })
            foreach (var template in NewProjectModel.TemplatesIn(_templates, path))
            {
                var list = _mine.Contains(template) ? _mineList : _list;
                list.Items.Add(new ListBoxItem { Tag = template, Content = TemplateTile(template), Padding = new Thickness(2) });
            }
        // The user templates heading appears only when this category has user tiles.
        foreach (var control in _mineHeader.Append(_mineList))
            control.IsVisible = _mineList.Items.Count > 0;

        var items = _list.Items.OfType<ListBoxItem>().Concat(_mineList.Items.OfType<ListBoxItem>()).ToList();
        // The previous template stays selected if it is in this category, else the first tile,
        // installed before user; with no tiles Select(null) clears the selection.
        var shown = items.FirstOrDefault(i => i.Tag == selected) ?? items.FirstOrDefault();
        if (shown?.Tag is ProjectTemplate match)
            SelectTile(match);
        else
            Select(null);
    }

    /// <summary>Shows a template's description, and lays out what the project on disk gets.</summary>
    private void Select(ProjectTemplate? template)
    {
        _template = template;
        _description.Text = template?.Description ?? template?.Name ?? "";
        // A project added to an open solution is always one project, and never its own folder.
        foreach (var control in _solutionRow) control.IsVisible = template?.UsesSolution == true && _solutionFile == null;
        if (template == null) return;
        // Only an untouched suggestion or a blank name is replaced with one from the template's
        // DefaultName and the trimmed location.
        if ((_name.Text ?? "") == _suggestedName || string.IsNullOrWhiteSpace(_name.Text))
        {
            _suggestedName = NewProjectModel.SuggestName(template.DefaultName, (_location.Text ?? "").Trim());
            _name.Text = _suggestedName;
        }
    }

    private Control TemplateTile(ProjectTemplate template)
    {
        var small = _choices.SmallIcons;
        var name = new TextBlock
        {
            Text = template.Name,
            TextWrapping = small ? TextWrapping.NoWrap : TextWrapping.Wrap,
            TextAlignment = small ? TextAlignment.Left : TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Large tiles stack a 32-pixel icon over a centred, wrapped name in an 88-pixel column;
        // small tiles put a 16-pixel icon beside a single-line name in a 200-pixel row.
        if (!small)
            return new StackPanel
            {
                Spacing = 4,
                Width = 88,
                Children =
                {
                    new Border { Child = TemplateIcons.Draw(template.Icon, template.Badge, 32), HorizontalAlignment = HorizontalAlignment.Center },
                    name,
                },
            };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Width = 200,
            Children = { TemplateIcons.Draw(template.Icon, template.Badge, 16), name },
        };
    }

    private void SetSmallIcons(bool small)
    {
        _choices.SmallIcons = small;
        _large.IsChecked = !small;
        _small.IsChecked = small;
        // Tiles read the size only when built, so they are rebuilt; ShowCategory keeps the current
        // template selected.
        ShowCategory();
    }

    private async Task BrowseAsync()
    {
        var current = (_location.Text ?? "").Trim();
        // The picker opens at the current location only when that folder exists.
        var folder = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Project Location",
            SuggestedStartLocation = Directory.Exists(current) ? await StorageProvider.TryGetFolderFromPathAsync(current) : null,
        });
        // Only a folder with a local path is taken; cancelling the picker changes nothing.
        if (folder.FirstOrDefault()?.TryGetLocalPath() is { } path)
        {
            _location.Text = path;
            _error.IsVisible = false;
            FileBookmarks.Remember(path);
        }
    }

    /// <summary>
    /// Target lets the underscored access key in the text move focus to the control.
    /// </summary>
    private static Label Label(string text, Control target) =>
        new() { Content = text, Target = target, Padding = new Thickness(0, 0, 0, 3), VerticalAlignment = VerticalAlignment.Center };

    private static Border Sunken(Control child, double minHeight = 0)
    {
        var border = new Border
        {
            Child = child,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(child is TextBlock ? 6 : 0, 2),
            MinHeight = minHeight,
        };
        // Brushes are bound to theme resources instead of copied, so they follow theme changes.
        border.Bind(BackgroundProperty, border.GetResourceObservable("SystemControlBackgroundAltHighBrush"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("SystemControlForegroundBaseMediumLowBrush"));
        return border;
    }

    private static Control Right(Control control)
    {
        DockPanel.SetDock(control, global::Avalonia.Controls.Dock.Right);
        return control;
    }

    private static Control Bottom(Control control, Thickness margin)
    {
        DockPanel.SetDock(control, global::Avalonia.Controls.Dock.Bottom);
        control.Margin = margin;
        return control;
    }

    /// <summary>
    /// Column span defaults to one column.
    /// </summary>
    private static void Place(Grid grid, Control control, int row, int column, int columnSpan = 1)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        Grid.SetColumnSpan(control, columnSpan);
        grid.Children.Add(control);
    }
}
