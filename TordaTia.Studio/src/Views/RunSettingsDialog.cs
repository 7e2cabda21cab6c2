/*
 * Edits the run settings of each runnable project, plus one "Automatic" entry, in a modal window.
 * Pending edits are kept in a dictionary keyed by project path, with "" standing for Automatic.
 * Show fills the text boxes from a pending edit or the stored configuration. Keep parses the boxes
 * back into that dictionary and must run before the shown target changes and before closing with
 * OK. ShowAsync writes the pending edits to BuildTargets only after OK, so Cancel discards every
 * edit made in the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TordaTia.Core;
using TordaTia.Studio.Services;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views;

/// <summary>
/// The Run settings: what the program gets when the IDE runs it — arguments, the
/// working directory, environment variables and a context path. Per program: the values
/// go to <see cref="Services.BuildTargets.SetRunConfiguration"/>.
/// </summary>
/// <remarks>
/// Modal. "Automatic (active file)" holds the values for whatever Run starts from the active file.
/// </remarks>
internal sealed class RunSettingsDialog : Window
{
    private const string AutomaticLabel = "Automatic (active file)";

    private readonly BuildTargets _targets;
    /// <summary>
    /// Pending edits, keyed by project path or "" for Automatic; a target appears here only once
    /// Keep has stored it, so unvisited targets keep their stored values untouched.
    /// </summary>
    private readonly Dictionary<string, RunConfiguration> _edited = new();

    private readonly ComboBox _target = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _arguments = new() { PlaceholderText = "e.g. --port 8080 \"two words\"" };
    private readonly TextBox _workingDirectory = new() { PlaceholderText = "Default" };
    private readonly TextBox _environment = new()
    {
        PlaceholderText = "NAME=value, one per line",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        Height = 110,
        FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
    };
    private readonly TextBox _contextPath = new() { PlaceholderText = "Default: the project's name (/shop)" };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, IsVisible = false, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Key of the target whose values are in the boxes; null only until the constructor's first
    /// Show, so a Keep before then has nothing to store.
    /// </summary>
    private string? _shown;
    /// <summary>
    /// Set only by OK after a successful Keep; ShowAsync reads it once the dialog has closed.
    /// </summary>
    private bool _accepted;

    private RunSettingsDialog(BuildTargets targets, string? project)
    {
        _targets = targets;
        Title = "Run Settings";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var targetItems = new List<ComboBoxItem>
        {
            new() { Content = AutomaticLabel, Tag = null },
        };
        targetItems.AddRange(targets.RunnableProjects.Select(p => new ComboBoxItem { Content = p.Name, Tag = p.Path }));
        _target.ItemsSource = targetItems;
        // A null project matches the Automatic item, whose Tag is also null; a path that isn't
        // among the runnable projects falls back to Automatic.
        _target.SelectedItem = targetItems.FirstOrDefault(i =>
            string.Equals(i.Tag as string, project, DocumentService.PathComparison)) ?? targetItems[0];
        // With no runnable projects the list holds only Automatic, so there is nothing to switch
        // to.
        _target.IsEnabled = targetItems.Count > 1;
        Show(((ComboBoxItem)_target.SelectedItem!).Tag as string);
        // Keep runs before Show so the boxes are saved under the old key; if Keep fails, Show is
        // skipped and the typed text stays on screen.
        _target.SelectionChanged += (_, _) => { if (_target.SelectedItem is ComboBoxItem item && Keep()) { Show(item.Tag as string); } };

        var browse = new Button { Content = "Browse…" };
        browse.Click += async (_, _) => await BrowseAsync();

        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        // An unreadable environment block leaves the dialog open with the error shown instead of
        // closing.
        ok.Click += (_, _) => { if (!Keep()) { return; } _accepted = true; Close(); };
        cancel.Click += (_, _) => Close();

        TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(0, 6, 0, 0) };
        TextBlock Hint(string text) => new()
        {
            Text = text,
            Opacity = 0.7,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 4,
            Children =
            {
                Label("Settings for"),
                _target,
                Hint("Run uses the startup project's settings; with Automatic, these apply to whatever Run starts from the active file."),

                Label("Program arguments"),
                _arguments,

                Label("Working directory"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { _workingDirectory, Column(browse, 1) },
                },
                Hint("Absolute, or relative to the open folder. Empty: the usual directory for the project."),

                Label("Environment variables"),
                _environment,

                Label("Context path"),
                _contextPath,
                Hint("For a web app run on a server (Tomcat): the path it's served at, such as /shop, or / for the server's root."),

                _error,

                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0),
                    Children = { ok, cancel },
                },
            },
        };
        // Puts focus on the arguments box once the window appears.
        Dialogs.FocusWhenShown(this, _arguments);
    }

    /// <summary>
    /// Edits <paramref name="project"/>'s values (its, or — with null — the active file's rule).
    /// Returns whether OK was pressed; the values go to
    /// <see cref="Services.BuildTargets.SetRunConfiguration"/>.
    /// </summary>
    public static async Task<bool> ShowAsync(Window owner, BuildTargets targets, string? project)
    {
        // Without an open folder there is nothing to resolve relative paths against; BrowseAsync
        // relies on Root being non-null after this check.
        if (targets.Root is null)
        {
            return false;
        }
        var dialog = new RunSettingsDialog(targets, project);
        await dialog.ShowDialog(owner);
        if (!dialog._accepted)
        {
            return false;
        }
        foreach (var (key, configuration) in dialog._edited)
        {
            // Maps the "" key back to null, which names the Automatic configuration.
            targets.SetRunConfiguration(key.Length == 0 ? null : key, configuration);
        }
        return true;
    }

    /// <summary>
    /// Places a control in the given grid column with a small left gap; used for the Browse button
    /// beside the working-directory box.
    /// </summary>
    private static Control Column(Control control, int column)
    {
        Grid.SetColumn(control, column);
        control.Margin = new Thickness(6, 0, 0, 0);
        return control;
    }

    /// <summary>Shows <paramref name="project"/>'s values — the pending edit, else the stored
    /// ones.</summary>
    private void Show(string? project)
    {
        // Dictionary keys can't be null, so "" stands in for the Automatic target.
        _shown = project ?? "";
        // A pending edit wins over the stored configuration; with neither, a fresh
        // RunConfiguration supplies the defaults.
        var values = _edited.GetValueOrDefault(_shown) ?? _targets.GetRunConfiguration(project) ?? new RunConfiguration();
        _arguments.Text = values.Arguments;
        _workingDirectory.Text = values.WorkingDirectory;
        // Writes one NAME=value line per variable, the form ParseEnvironment reads back.
        _environment.Text = string.Join(Environment.NewLine, values.Environment.Select(v => v.Key + "=" + v.Value));
        _contextPath.Text = values.ContextPath;
        // Clears an error left over from another target's failed Keep.
        _error.IsVisible = false;
    }

    /// <summary>Stores the shown values in the edit; false when the environment block can't be
    /// read (and the shown target is put back, the values beside it).</summary>
    private bool Keep()
    {
        if (_shown is null)
        {
            return true;
        }
        var problem = ParseEnvironment(_environment.Text ?? "", out var environment);
        if (problem is not null)
        {
            _error.Text = problem;
            _error.IsVisible = true;
            // Setting SelectedItem fires SelectionChanged again; that Keep fails the same way but
            // finds the selection already on _shown and changes nothing more, so the loop stops
            // after one round.
            if (_target.SelectedItem is ComboBoxItem item && (item.Tag as string ?? "") != _shown)
            {
                _target.SelectedItem = ((System.Collections.Generic.IEnumerable<ComboBoxItem>)_target.ItemsSource!)
                    .First(i => (i.Tag as string ?? "") == _shown);
            }
            return false;
        }
        // Arguments and directory are trimmed; a context path that NormalizeContextPath turns into
        // null is stored as "".
        _edited[_shown] = new RunConfiguration
        {
            Arguments = (_arguments.Text ?? "").Trim(),
            WorkingDirectory = (_workingDirectory.Text ?? "").Trim(),
            Environment = environment,
            ContextPath = RunSettings.NormalizeContextPath(_contextPath.Text) ?? "",
        };
        return true;
    }

    /// <summary>Reads NAME=value lines; null when valid (blank lines are skipped),
    /// otherwise the message the dialog shows.</summary>
    internal static string? ParseEnvironment(string text, out Dictionary<string, string> environment)
    {
        // Names compare case-insensitively on Windows, so "Path" and "PATH" collide there; a later
        // line with the same name overwrites the earlier one.
        environment = new Dictionary<string, string>(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var lines = 0;
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF text. The counter includes
        // blank lines, so the line number in a message matches the line in the box.
        foreach (var raw in text.Split('\n'))
        {
            lines++;
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0)
            {
                continue;
            }
            var equal = line.IndexOf('=');
            var name = equal < 0 ? line.Trim() : line[..equal].Trim();
            // equal <= 0 rejects a line with no '=' or one that starts with it. " =x" gives equal
            // 1 but an empty name, and "MY VAR=1" has a space in its name, so both are rejected.
            // "A=" is accepted with an empty value.
            if (equal <= 0 || name.Length == 0 || name.Any(char.IsWhiteSpace))
            {
                return $"Environment variables, line {lines}: write NAME=value (a name without spaces, then '=').";
            }
            // The value is kept untrimmed, so "X= a " stores " a ".
            environment[name] = line[(equal + 1)..];
        }
        return null;
    }

    /// Picks the working directory: under the folder where its text resolves, else the folder.
    private async Task BrowseAsync()
    {
        var here = (_workingDirectory.Text ?? "").Trim();
        // Path.Combine returns an absolute text unchanged, so both absolute and root-relative
        // entries resolve to a full path here.
        var start = here.Length > 0 ? Path.GetFullPath(Path.Combine(_targets.Root!, here)) : _targets.Root;
        var folder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Working directory",
            SuggestedStartLocation = Directory.Exists(start) ? await StorageProvider.TryGetFolderFromPathAsync(start!) : null,
        })).FirstOrDefault()?.TryGetLocalPath();
        if (folder is null)
        {
            return;
        }
        // Stores the choice relative to the root when it lies inside it. With root /w: /w/tools
        // becomes "tools", /w becomes ".", and /other gives "../other", so the absolute /other is
        // stored instead. On Windows, a folder on another drive yields a rooted result and is also
        // stored absolute.
        var relative = Path.GetRelativePath(_targets.Root!, folder);
        _workingDirectory.Text = relative == "."
            ? "."
            : relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
                ? folder
                : relative;
    }
}
