using System;
using System.IO;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace TordaTia.Plugin.Database;

/// <summary>Choosing where to deploy a project: the target connection (or the script to generate instead)
/// plus the options.</summary>
internal sealed class PublishDialog : Window
{
    /// <param name="project">The project being published; picks the profile folder and default
    /// database and script names.</param>
    /// <param name="store">The connection store the target is picked from.</param>
    /// <param name="connected">Records a validated connection URI references can be published
    /// against even before a connection is stored.</param>
    private PublishDialog(SqlProject project, ConnectionStore store, Func<ConnectResult, Task> connected)
    {
        _project = project;
        _target = new TargetSelector(this, store, connected);
        Title = $"Publish Database {project.Name}";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _target.Database.Text = project.Name;
        _script.Text = project.Name + ".sql";
        // The toggle starts from the PublishOptions default, so the form and a fresh options
        // object agree.
        _block.IsChecked = new PublishOptions().BlockOnPossibleDataLoss;
        // Editing the target clears a stale error. Errors from the other fields stay until the
        // next attempt.
        _target.Changed += () => _error.IsVisible = false;

        // Adds a control to the grid in a captioned row.
        var grid = new Grid { ColumnDefinitions = new("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
        int row = 0;
        void Row(string label, Control control)
        {
            grid.RowDefinitions.Add(new(GridLength.Auto));
            // Target lets the caption's access key focus a text box. For the checkbox rows it is
            // null and the caption is empty, since the checkboxes carry their own text.
            var caption = new Label
            {
                Content = label, Target = control as TextBox, VerticalAlignment = VerticalAlignment.Center,
                Padding = new(0),
            };
            Grid.SetRow(caption, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(caption);
            grid.Children.Add(control);
            // The captured counter gives each call the next row, so rows appear in call order.
            row++;
        }
        Row("Target database connection:", _target.Server);
        Row("Database _name:", _target.Database);
        Row("Publish _script name:", _script);
        Row("", _block);
        Row("", _drop);

        var profile = new Button { Content = "_Load Profile…", HorizontalContentAlignment = HorizontalAlignment.Center };
        profile.Click += async (_, _) => await LoadProfileAsync();
        var save = new Button { Content = "_Save Profile As…", HorizontalContentAlignment = HorizontalAlignment.Center };
        save.Click += async (_, _) => await SaveProfileAsync();
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        _generate.Click += async (_, _) => await FinishAsync(generateScript: true);
        _publish.Click += async (_, _) => await FinishAsync(generateScript: false);
        Content = new StackPanel
        {
            Margin = new(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = $"{project.Name} ({project.PlatformName})", FontWeight = FontWeight.SemiBold },
                grid,
                _error,
                new DockPanel
                {
                    Children =
                    {
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { profile, save } },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { _generate, _publish, cancel },
                        },
                    },
                },
            },
        };
        // Posting at Input priority moves focus to Publish only after the window has finished
        // opening. Enter then publishes, since Publish is the default button.
        Opened += (_, _) => Dispatcher.UIThread.Post(() => _publish.Focus(), DispatcherPriority.Input);
    }

    /// <summary>The connection picker the layout placed, for inspection by the plugin's tests.</summary>
    internal TargetSelector Target => _target;
    /// <summary>The publish-script name box, for inspection by the plugin's tests.</summary>
    internal TextBox ScriptBox => _script;
    /// <summary>The block-on-data-loss toggle, for inspection by the plugin's tests.</summary>
    internal CheckBox BlockBox => _block;
    /// <summary>The drop-objects-not-in-project toggle, for inspection by the plugin's tests.</summary>
    internal CheckBox DropBox => _drop;
    /// <summary>The shown error message, or none.</summary>
    internal string? Error => _error.IsVisible ? _error.Text : null;
    /// <summary>The Publish button, for inspection by the plugin's tests.</summary>
    internal Button PublishButton => _publish;
    /// <summary>The Generate script button, for inspection by the plugin's tests.</summary>
    internal Button GenerateButton => _generate;

    /// <summary>Shows the dialog and returns the chosen request, or none when cancelled. <paramref
    /// name="store"/> is the connection store the target is picked from; <paramref name="connected"/>
    /// records a validated connection URI references can be published against even when it's not
    /// stored.</summary>
    public static async Task<PublishRequest?> ShowAsync(
        Window owner, SqlProject project, ConnectionStore store, Func<ConnectResult, Task> connected)
    {
        var dialog = new PublishDialog(project, store, connected);
        // ShowDialog completes once the dialog closes, whether by a finish or a cancel.
        await dialog.ShowDialog(owner);
        return dialog._result;
    }

    private readonly SqlProject _project;
    private readonly TargetSelector _target;
    private readonly TextBox _script = new();
    private readonly CheckBox _block = new() { Content = "_Block incremental deployment if data loss might occur" };
    private readonly CheckBox _drop = new() { Content = "_Drop objects in target but not in project" };
    private readonly TextBlock _error = new()
    {
        Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false,
    };
    private readonly Button _generate = new() { Content = "_Generate Script", HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly Button _publish = new() { Content = "_Publish", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
    private PublishRequest? _result;

    /// <summary>The toggles as the form holds them.</summary>
    private PublishOptions Options => new()
    {
        BlockOnPossibleDataLoss = _block.IsChecked == true,
        DropObjectsNotInSource = _drop.IsChecked == true,
    };

    private async Task FinishAsync(bool generateScript)
    {
        // A null box counts as empty. Path.GetInvalidFileNameChars includes the directory
        // separators, so a path like "out/Db.sql" is rejected and only a bare file name passes.
        string script = _script.Text?.Trim() ?? "";
        if (script.Length == 0 || script.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            ShowError("Enter a file name for the publish script.");
            return;
        }
        var target = await _target.TargetAsync(ShowError);
        if (target == null) return;  // the selector already said why

        // The driver check runs before closing, so an unsupported target keeps the dialog open
        // with DriverFor's message.
        if (DatabaseDeployer.DriverFor(_project, target.Connection, out string message) == null)
        {
            ShowError(message); return;
        }
        // _result is set only here. Cancel, Escape or closing the window leaves it null, which
        // ShowAsync returns as none.
        _result = new PublishRequest(target, Options, script, generateScript);
        Close();
    }

    /// <summary>Picks an existing profile and fills the form from it.</summary>
    private async Task LoadProfileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load Profile",
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(_project.Directory),
            FileTypeFilter = new[] { new FilePickerFileType("Publish profiles") { Patterns = new[] { "*.publish.xml" } } },
        });
        // Cancelling yields no files, and a file with no local path is ignored. Only the first
        // pick is used.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) Load(path);
    }

    /// <summary>Fills the form from a profile file.</summary>
    private void Load(string path)
    {
        try
        {
            var profile = PublishProfile.Read(path);
            _target.Load(profile, _project.Platform);
            // A profile without a script name keeps the name already in the box.
            _script.Text = profile.DeployScriptFileName ?? _script.Text;
            _block.IsChecked = profile.Options.BlockOnPossibleDataLoss;
            _drop.IsChecked = profile.Options.DropObjectsNotInSource;
            // The title names the loaded profile so the user can see which one the form came from.
            Title = $"Publish Database {_project.Name} ({Path.GetFileName(path)})";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            ShowError("The profile couldn't be read: " + e.Message);
        }
    }

    /// <summary>Writes the current choices as a profile, preserving what the form has no fields
    /// for when the profile already existed.</summary>
    private async Task SaveProfileAsync()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Profile As",
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(_project.Directory),
            SuggestedFileName = _project.Name + ".publish.xml",
            DefaultExtension = ".publish.xml",
            FileTypeChoices = new[] { new FilePickerFileType("Publish profiles") { Patterns = new[] { "*.publish.xml" } } },
        });
        if (file?.TryGetLocalPath() is not { } path) return;
        // When PublishProfile.IsProfile rejects the name, its last extension is swapped for
        // ".publish.xml". For example, "Prod.xml" becomes "Prod.publish.xml", and a bare "Prod"
        // gets the suffix too.
        if (!PublishProfile.IsProfile(path)) path = Path.ChangeExtension(path, null) + ".publish.xml";

        try
        {
            // Reading an existing profile first keeps whatever the form has no fields for. Only
            // the values below are overwritten.
            var profile = File.Exists(path) ? PublishProfile.Read(path) : new PublishProfile();
            // A blank name is stored as null rather than as whitespace.
            profile.TargetDatabaseName = string.IsNullOrWhiteSpace(_target.Database.Text) ? null : _target.Database.Text.Trim();
            // With no connection chosen, any connection string already in the profile is cleared.
            profile.TargetConnectionString = _target.Connection is { } chosen
                ? PublishProfile.ConnectionString(chosen) : null;
            profile.DeployScriptFileName = string.IsNullOrWhiteSpace(_script.Text) ? null : _script.Text.Trim();
            profile.Options = Options;
            profile.Save(path);
            Title = $"Publish Database {_project.Name} ({Path.GetFileName(path)})";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            ShowError("The profile couldn't be saved: " + e.Message);
        }
    }

    private void ShowError(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }
}
