/*
 * Hosts a modal NuGet window for one project with three views: Browse searches the selected feed,
 * Installed lists the project's direct references, and Updates lists references that have newer
 * versions. On open, the window loads the package sources, then evaluates the project's
 * references, then switches to Browse, so that every listing knows which packages are already
 * installed. Each listing refresh and each details load cancels the previous one through its own
 * CancellationTokenSource, so a slow answer cannot overwrite a newer one. Install, update and
 * uninstall run the dotnet CLI through ChangeAsync, which blocks the window while it runs and then
 * reloads the installed set and the list. The shared _feed is replaced when the source changes and
 * is disposed on each replacement and when the window closes.
 */
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Sdk;
using NuGet.Configuration;

namespace TordaTia.Plugin.DotNet;

/// <summary>A small package manager for the .NET project the command is used on: search
/// the project's package sources, pick a version, and add, update or remove the package.
/// Changes are made by the <c>dotnet</c> CLI.</summary>
internal sealed class PackageManagerWindow : Window
{
    /// <summary>
    /// Browse makes a single SearchAsync call for this many results; no later pages are requested.
    /// </summary>
    private const int PageSize = 30;
    /// <summary>
    /// Cap on feed requests in flight in ForEachAsync; with 20 installed ids, at most 6 run at once
    /// and each of the others waits for a free slot.
    /// </summary>
    private const int ParallelRequests = 6;
    /// <summary>
    /// Picker label for the combined entry; SelectionChanged and UpdatePlaceholder compare the
    /// selected name against this value.
    /// </summary>
    private const string AllSources = "All";

    private enum View { Browse, Installed, Updates }

    private readonly IPluginContext _context;
    private readonly string _project;
    private readonly ComboBox _source = new() { MinWidth = 140, VerticalAlignment = VerticalAlignment.Center };
    private IReadOnlyList<PackageSource> _sources = Array.Empty<PackageSource>();
    /// <summary>
    /// Until LoadSources replaces it on Opened, searches go only to nuget.org; every replacement
    /// disposes the previous feed first.
    /// </summary>
    private NuGetFeed _feed = new([new PackageSource("https://api.nuget.org/v3/index.json", "nuget.org")]);
    private readonly ToggleButton _browse = new() { Content = "Browse" };
    private readonly ToggleButton _installedTab = new() { Content = "Installed" };
    private readonly ToggleButton _updatesTab = new() { Content = "Updates" };
    private readonly TextBox _search = new() { MinWidth = 280 };
    private readonly CheckBox _prerelease = new() { Content = "Include prerelease", VerticalAlignment = VerticalAlignment.Center };
    private readonly ListBox _list = new();
    private readonly TextBlock _listStatus = new() { Margin = new Thickness(12), Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    private readonly ScrollViewer _details = new() { Padding = new Thickness(16, 8) };
    private readonly TextBlock _status = new() { Margin = new Thickness(12, 6), Opacity = 0.8, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Debounce for the search box; each keystroke restarts it, so a refresh runs 350 ms after the
    /// last change.
    /// </summary>
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(350) };

    /// <summary>Package ids, and the versions referenced directly in the project file
    /// (empty when the project doesn't pin one).</summary>
    private Dictionary<string, string> _installed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as Browse, the enum default, so the Switch(View.Browse) call in Opened does not clear
    /// the search text.
    /// </summary>
    private View _view;
    /// <summary>
    /// Token source of the latest listing refresh; RefreshAsync cancels it before starting another.
    /// </summary>
    private CancellationTokenSource? _loading;
    /// <summary>
    /// Token source of the latest details load; ShowDetailsAsync cancels it whenever the selection
    /// changes.
    /// </summary>
    private CancellationTokenSource? _detailsLoading;
    /// <summary>
    /// True while a dotnet command runs; ChangeAsync returns early while it is set, and details
    /// controls built during that time start disabled.
    /// </summary>
    private bool _busy;

    private PackageManagerWindow(IPluginContext context, string project)
    {
        _context = context;
        _project = project;
        Title = $"NuGet Packages: {Path.GetFileNameWithoutExtension(project)}";
        Width = 1000;
        Height = 640;
        MinWidth = 720;
        MinHeight = 420;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // A click always calls Switch, even on the current tab, so clicking the active tab
        // refreshes the list but keeps its filter.
        foreach (var (tab, view) in new (ToggleButton Tab, View View)[] {
            (_browse, View.Browse), (_installedTab, View.Installed), (_updatesTab, View.Updates) })
        {
            tab.Click += (_, _) => Switch(view);
        }
        // Restarting rather than just starting the timer pushes the refresh back on every
        // keystroke.
        _search.TextChanged += (_, _) => { _searchDelay.Stop(); _searchDelay.Start(); };
        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); RefreshAsync(); };
        // Unlike typing, toggling prerelease refreshes at once.
        _prerelease.IsCheckedChanged += (_, _) => RefreshAsync();
        _source.SelectionChanged += (_, _) =>
        {
            // Non-string selections, such as no selection, are ignored. "All" keeps every source;
            // any other name narrows the feed to the sources with that name.
            if (_source.SelectedItem is not string name) return;
            _feed.Dispose();
            IReadOnlyList<PackageSource> sources = name == AllSources
                ? _sources
                : new System.Collections.ObjectModel.ReadOnlyCollection<PackageSource>(
                    _sources.Where(s => s.Name == name).ToList());
            _feed = new NuGetFeed(sources);
            UpdatePlaceholder();
            RefreshAsync();
        };

        // Closing cancels pending loads and stops the debounce timer, so no refresh starts against
        // the disposed feed.
        Closed += (_, _) =>
        {
            _loading?.Cancel();
            _detailsLoading?.Cancel();
            _searchDelay.Stop();
            _feed.Dispose();
        };

        // Each item is built by CreateRow; a null item gets an empty panel.
        _list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<PackageRow>((row, _) =>
            row is null ? new Panel() : CreateRow(context.Shell, row));
        // The returned task is discarded; ShowDetailsAsync cancels any earlier details load
        // itself, and a null selection clears the pane.
        _list.SelectionChanged += (_, _) =>
            _ = ShowDetailsAsync(_list.SelectedItem as PackageRow);

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(10, 8) };
        top.Children.Add(_browse);
        top.Children.Add(_installedTab);
        top.Children.Add(_updatesTab);
        top.Children.Add(new Border { Width = 12 });
        top.Children.Add(_search);
        top.Children.Add(_prerelease);
        top.Children.Add(new Border { Width = 12 });
        top.Children.Add(new TextBlock { Text = "Package source", VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(_source);

        // _listStatus overlays the list in the same Panel and is shown while loading and when
        // there are no rows.
        var listArea = new Panel();
        listArea.Children.Add(_list);
        listArea.Children.Add(_listStatus);
        // The list takes the remaining width, the divider its own width, and the details pane a
        // fixed 380.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,380") };
        var divider = new Border { Width = 1, Background = Brushes.Gray, Opacity = 0.25 };
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(_details, 2);
        split.Children.AddRange(new Control[] { listArea, divider, _details });

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        // The last child of the DockPanel fills the space that is left, so the split view is added
        // after the docked bars.
        root.Children.AddRange(new Control[] { top, _status, split });
        Content = root;

        // Order matters: the feed must exist before any search, and _installed must be filled
        // before Browse rows are built, so they can show installed versions.
        Opened += async (_, _) =>
        {
            LoadSources();
            await LoadInstalledAsync();
            Switch(View.Browse);
        };
    }

    /// <summary>
    /// Opens modally over the host's main window; the returned task completes when the window
    /// closes.
    /// </summary>
    public static Task ShowAsync(IPluginContext context, string project) =>
        new PackageManagerWindow(context, project).ShowDialog(context.Shell.MainWindow);

    /// <summary>Picks the package sources up for the project and shows them in the source
    /// picker, with "All" first when there are several.</summary>
    private void LoadSources()
    {
        // A read error is only written to Output; whatever list LoadSources returned is still
        // used.
        var (sources, error) = NuGetFeed.LoadSources(Path.GetDirectoryName(_project));
        _sources = sources;
        if (error is not null)
        {
            _context.Output.GetPane(".NET").WriteLine(
                "nuget.config couldn't be read, so only nuget.org is searched: " + error);
        }
        _feed.Dispose();
        _feed = new NuGetFeed(sources);
        // With sources "a" and "b", the picker shows All, a, b. With one source, it shows just
        // that name and stays disabled.
        _source.ItemsSource = sources.Count > 1
            ? new List<string> { AllSources }.Concat(sources.Select(s => s.Name)).ToList()
            : sources.Select(s => s.Name).ToList();
        _source.SelectedIndex = 0;
        _source.IsEnabled = sources.Count > 1;
        UpdatePlaceholder();
    }

    private void UpdatePlaceholder()
    {
        // Browse names the selected source, or the only source, or says "Search all sources"; the
        // other views filter the project's list locally.
        _search.PlaceholderText = _view == View.Browse
            ? _source.SelectedItem is string { } name && name != AllSources ? "Search " + name
                : _sources.Count == 1 ? "Search " + _sources[0].Name : "Search all sources"
            : "Filter";
    }

    private void Switch(View view)
    {
        // The filter is cleared only when the view actually changes.
        if (view != _view)
        {
            _search.Text = "";
            _searchDelay.Stop();
        }
        _view = view;
        _browse.IsChecked = view == View.Browse;
        _installedTab.IsChecked = view == View.Installed;
        _updatesTab.IsChecked = view == View.Updates;
        UpdatePlaceholder();
        RefreshAsync();
    }

    // --- project packages --------------------------------------------------------------------

    /// <summary>Reads the project's package references through the project system.</summary>
    private async Task LoadInstalledAsync(bool reportCount = true)
    {
        // After a change, reportCount is false, so the result message from ChangeAsync stays in
        // the status bar.
        if (reportCount) _status.Text = "Reading the project's packages…";
        var info = await DotNetProjectSystem.EvaluateProjectAsync(
            _project, message => _context.Output.GetPane(".NET").WriteLine(message));
        // A project that can't be read gives an empty set; a reference without a version maps to
        // "", which the details pane reports as centrally managed.
        _installed = (info?.Packages ?? Array.Empty<(string Id, string? Version)>())
            .ToDictionary(p => p.Id, p => p.Version ?? "", StringComparer.OrdinalIgnoreCase);
        if (info is null) _status.Text = "The project couldn't be read; see Output › .NET.";
        else if (reportCount) _status.Text = $"{_installed.Count} package(s) installed.";
    }

    // --- listings ----------------------------------------------------------------------------

    private async Task RefreshAsync()
    {
        _loading?.Cancel();
        // The local copy is the token this run checks later, even after _loading has moved on to a
        // newer refresh.
        var loading = _loading = new CancellationTokenSource();
        string filter = (_search.Text ?? "").Trim();
        bool prerelease = _prerelease.IsChecked == true;
        _listStatus.Text = "Loading…";
        _listStatus.IsVisible = true;
        _list.ItemsSource = null;
        try
        {
            var errors = new List<NuGetSourceError>();
            List<PackageRow> rows;
            if (_view == View.Browse)
            {
                var (packages, searchErrors) = await _feed.SearchAsync(filter, prerelease, PageSize, loading.Token);
                errors = searchErrors;
                // GetValueOrDefault gives null for packages that are not installed, which makes
                // the details button read "Install".
                rows = packages.Select(p => new PackageRow(p, _installed.GetValueOrDefault(p.Id))).ToList();
            }
            else
            {
                rows = await (_view == View.Installed
                    ? InstalledRowsAsync(filter, prerelease, loading.Token)
                    : UpdateRowsAsync(filter, prerelease, loading.Token));
            }
            // A newer refresh started while this one awaited, so these rows are dropped.
            if (loading.IsCancellationRequested) return;
            _list.ItemsSource = rows;
            _listStatus.IsVisible = rows.Count == 0;
            // An empty list with errors shows the source errors, separated by blank lines;
            // otherwise an empty message suited to the view. The text is set even when rows exist,
            // while the overlay is hidden.
            _listStatus.Text = rows.Count == 0 && errors.Count > 0
                ? string.Join(Environment.NewLine + Environment.NewLine, errors.Select(e => e.Message))
                : _view == View.Browse ? "No packages found."
                : _view == View.Installed ? "This project has no package references."
                : "All packages are up to date.";
            // Sources that failed while others answered are reported in the status bar.
            if (rows.Count > 0 && errors.Count > 0)
                _status.Text = string.Join("  ", errors.Select(e => e.Message));
            // Selecting the first row also loads its details through SelectionChanged.
            if (rows.Count > 0) _list.SelectedIndex = 0;
        }
        catch (OperationCanceledException) { }
        catch (HttpRequestException ex) { _listStatus.Text = "Couldn't reach the package source: " + ex.Message; }
    }

    private async Task<List<PackageRow>> InstalledRowsAsync(string filter, bool prerelease, CancellationToken cancellationToken)
    {
        // A case-insensitive substring match; an empty filter matches every id.
        var ids = _installed.Keys.Where(id => id.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
        // A prerelease install is looked up with prerelease allowed even when the checkbox is off,
        // so its metadata can still be found.
        var found = await ForEachAsync(ids, id => _feed.FindAsync(id,
            prerelease || NuGetVersion.IsPrerelease(_installed[id]), cancellationToken));
        // Task.WhenAll keeps the order of ids, so found[i] belongs to ids[i]; ids that no source
        // knows get the placeholder from Unknown.
        return ids.Select((id, i) => new PackageRow(found[i] ?? Unknown(id), _installed[id])).ToList();
    }

    private async Task<List<PackageRow>> UpdateRowsAsync(string filter, bool prerelease, CancellationToken cancellationToken)
    {
        // Only references whose version NuGetVersion.IsExact accepts are checked for updates.
        var ids = _installed.Where(p => NuGetVersion.IsExact(p.Value) && p.Key.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Key).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
        var versions = await ForEachAsync(ids, id => _feed.VersionsAsync(id, cancellationToken));
        // NewerThan yields the update version or null; the nulls are dropped. For example,
        // installed 1.0.0 with 2.0.0 listed keeps 2.0.0 as Update.
        var updatable = ids.Select((id, i) => (Id: id, Versions: versions[i],
                Update: NuGetVersion.NewerThan(_installed[id], versions[i], prerelease)))
            .Where(u => u.Update is not null).ToList();
        // Metadata is fetched with prerelease allowed regardless of the checkbox.
        var details = await ForEachAsync(updatable.Select(u => u.Id).ToList(),
            id => _feed.FindAsync(id, true, cancellationToken));
        // The record copy shows the update as the row's version and carries the version list
        // already fetched, so ShowDetailsAsync fills its picker without asking the feed again.
        return updatable.Select((u, i) => new PackageRow((details[i] ?? Unknown(u.Id)) with
        { Version = u.Update!, Versions = u.Versions }, _installed[u.Id], u.Update)).ToList();
    }

    /// <summary>Runs a request per id, a few at a time.</summary>
    private static async Task<T[]> ForEachAsync<T>(IReadOnlyList<string> ids, Func<string, Task<T>> request)
    {
        // Disposed only after WhenAll completes, when every request has released its slot.
        using var gate = new SemaphoreSlim(ParallelRequests);
        return await Task.WhenAll(ids.Select(async id =>
        {
            await gate.WaitAsync();
            // Releasing in finally frees the slot even when a request throws; the exception then
            // surfaces from WhenAll.
            try { return await request(id); }
            finally { gate.Release(); }
        }));
    }

    /// <summary>A stand-in for an installed package that no reachable source lists.</summary>
    private static NuGetPackage Unknown(string id) => new(id, "", null, null, 0, false, Array.Empty<string>());

    // --- details, install, update and remove -------------------------------------------------

    private async Task ShowDetailsAsync(PackageRow? row)
    {
        // The previous load is cancelled first, even when the new selection is null.
        _detailsLoading?.Cancel();
        if (row is null)
        {
            _details.Content = null;
            return;
        }
        var loading = _detailsLoading = new CancellationTokenSource();
        var package = row.Package;
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = package.Id, FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        // Empty authors and zero downloads are left out; for example, "by A  ·  1.2M downloads".
        var meta = string.Join("  ·  ", new[]
        {
            package.Authors is { Length: > 0 } authors ? "by " + authors : null,
            package.Downloads > 0 ? FormatDownloads(package.Downloads) + " downloads" : null,
        }.Where(s => s is not null));
        if (package.Verified) panel.Children.Add(Checked(_context.Shell,
            new TextBlock { Text = "Verified owner", Opacity = 0.7 }));
        if (meta.Length > 0) panel.Children.Add(new TextBlock { Text = meta, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        // An empty installed version means the project file pins none.
        if (row.Installed is { } installed)
            panel.Children.Add(new TextBlock {
                Text = "Installed: " + (installed.Length > 0 ? installed : "(version from central package management)"),
                FontWeight = FontWeight.SemiBold });

        // The picker and the Install button stay disabled until the version list arrives.
        var versions = new ComboBox
        {
            MinWidth = 200,
            IsEnabled = false,
            PlaceholderText = "Loading versions…",
        };
        var install = new Button { Content = row.Installed is null ? "Install" : "Update", IsEnabled = false };
        var uninstall = new Button { Content = "Uninstall", IsVisible = row.Installed is not null, IsEnabled = !_busy };
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { new TextBlock { Text = "Version", VerticalAlignment = VerticalAlignment.Center }, versions },
        });
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { install, uninstall } });
        if (package.Description is { Length: > 0 } description)
            panel.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap });
        _details.Content = panel;

        // Against installed 1.0.0, choosing 2.0.0 reads "Update" and choosing 0.9.0 reads "Change
        // version"; choosing 1.0.0 itself disables the button.
        versions.SelectionChanged += (_, _) =>
        {
            var version = versions.SelectedItem as string;
            install.Content = row.Installed is null ? "Install"
                : NuGetVersion.Compare(version, row.Installed) > 0 ? "Update" : "Change version";
            install.IsEnabled = !_busy && version is not null && version != row.Installed;
        };
        install.Click += async (_, _) =>
        {
            if (versions.SelectedItem is not string version) return;
            // Runs "dotnet add <project> package <id> --version <v>".
            await ChangeAsync(["add", _project, "package", package.Id, "--version", version],
                package.Id + " " + version, row.Installed is null ? "Installed" : "Updated");
        };
        uninstall.Click += async (_, _) =>
            await ChangeAsync(["remove", _project, "package", package.Id], package.Id, "Uninstalled");

        try
        {
            // Rows from the Updates view already carry their versions; other rows fetch them here.
            var listed = package.Versions.Count > 0 ? package.Versions
                : await _feed.VersionsAsync(package.Id, loading.Token);
            if (loading.IsCancellationRequested) return;
            // A prerelease install keeps prerelease versions visible, so a row on 2.0.0-beta can
            // still move to 2.0.0-rc.
            bool prerelease = _prerelease.IsChecked == true || row.Installed is { } installed_ && NuGetVersion.IsPrerelease(installed_);
            // The installed version stays in the list even when prerelease versions are otherwise
            // hidden.
            var candidates = listed.Where(v => prerelease || !NuGetVersion.IsPrerelease(v) || v == row.Installed).ToList();
            versions.ItemsSource = candidates;
            versions.IsEnabled = !_busy && candidates.Count > 0;
            versions.PlaceholderText = candidates.Count == 0 ? "No versions found" : null;
            // Preselects the update, else the installed version, else the first candidate.
            versions.SelectedItem = row.Update ?? (row.Installed ?? candidates.FirstOrDefault());
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
        {
            // When a newer selection cancels this load, the stale picker is left untouched.
            if (!loading.IsCancellationRequested) versions.PlaceholderText = "Couldn't load versions";
        }
    }

    private async Task ChangeAsync(string[] arguments, string what, string done)
    {
        // A second command while one is running is ignored.
        if (_busy) return;
        _busy = true;
        // Disabling the whole window blocks every other click until the command ends.
        IsEnabled = false;
        var output = _context.Output.GetPane(".NET");
        output.Activate();
        // Any command other than "add" is reported as removing.
        _status.Text = (arguments[0] == "add" ? "Installing" : "Removing") + " " + what + "…";
        try
        {
            // The command runs in the project's directory, and its output goes to the .NET pane.
            int code = await ProcessRunner.RunAsync("dotnet", arguments, Path.GetDirectoryName(_project), output);
            // Exit code 0 is taken as success; any other code points the user to the Output pane.
            _status.Text = code == 0 ? done + " " + what + "." : "Couldn't change " + what + "; see Output › .NET.";
            if (code == 0) _context.Shell.SetStatus(done + " " + what + $" ({Path.GetFileNameWithoutExtension(_project)})");
        }
        finally
        {
            // The flags are restored in finally, even if the runner throws; the reload below runs
            // only when it doesn't.
            _busy = false;
            IsEnabled = true;
        }
        // The installed set and the search results have both moved on.
        await LoadInstalledAsync(reportCount: false);
        await RefreshAsync();
    }

    // --- presentation ------------------------------------------------------------------------

    /// <summary>Puts the host's check icon, when it has one, before the control.</summary>
    private static Control Checked(IShell shell, Control text)
    {
        // The text is centered next to the icon; when the host returns no icon, the panel holds
        // only the text.
        text.VerticalAlignment = VerticalAlignment.Center;
        var mark = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (shell.CreateIcon("check") is { } icon) mark.Children.Add(icon);
        mark.Children.Add(text);
        return mark;
    }

    private static Control CreateRow(IShell shell, PackageRow row)
    {
        var package = row.Package;
        var title = new TextBlock { Text = package.Id, FontWeight = FontWeight.SemiBold };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { title } };
        // A verified package gets the check mark, with a tooltip, only when the host can supply
        // the icon.
        if (package.Verified && shell.CreateIcon("check") is { } mark)
        {
            ToolTip.SetTip(mark, "Verified owner");
            top.Children.Add(mark);
        }
        if (package.Downloads > 0) top.Children.Add(new TextBlock { Text = FormatDownloads(package.Downloads), Opacity = 0.55 });
        // A row with an update shows "1.0.0 → 2.0.0"; otherwise it shows the installed version, or
        // the package version when the package is not installed.
        TextBlock version = new() { Text = row.Update is null ? (row.Installed ?? package.Version) : row.Installed + " → " + row.Update, Opacity = 0.8 };
        // Installed rows that are up to date get the check mark beside their version.
        Control versionColumn = row.Update is null && row.Installed is not null ? Checked(shell, version) : version;
        versionColumn.HorizontalAlignment = HorizontalAlignment.Right;
        var description = new TextBlock
        {
            Text = package.Description?.ReplaceLineEndings(" "), Opacity = 0.7, FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis, IsVisible = package.Description is { Length: > 0 },
        };
        // The first row holds the id and the right-aligned version; the description spans both
        // columns below.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(2, 3),
        };
        Grid.SetColumn(versionColumn, 1);
        Grid.SetRow(description, 1);
        Grid.SetColumnSpan(description, 2);
        grid.Children.AddRange(new Control[] { top, versionColumn, description });
        return grid;
    }

    /// <summary>Download counts in thousands, millions or billions ("1.2M").</summary>
    internal static string FormatDownloads(long downloads) => downloads switch
    {
        >= 1_000_000_000L => $"{downloads / 1e9:0.#}B",
        >= 1_000_000L => $"{downloads / 1e6:0.#}M",
        >= 1_000L => $"{downloads / 1e3:0.#}K",
        _ => downloads.ToString(),
    };
}
