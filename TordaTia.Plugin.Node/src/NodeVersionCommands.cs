/*
 * Shows the active Node.js version in a permanent status item, flags a mismatch with what the
 * workspace asks for, and lets the user pick another install. Watch puts a file watcher on the
 * workspace root, and its events post UpdateStatus to the UI thread. SelectAsync stores the choice
 * through NodeVersions, refreshes the item and then restarts the language servers. The watcher is
 * the only mutable state here: each Watch call disposes the previous watcher, and Dispose releases
 * it.
 */
using System.IO;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>
/// The version status item and its chooser, and watching the version files.
/// </summary>
internal sealed class NodeVersionCommands : IDisposable
{
    /// <summary>
    /// Compared case-insensitively with the event's file name; a rename counts when either its old
    /// name or its new name is listed here.
    /// </summary>
    private static readonly string[] VersionFiles = [".nvmrc", ".node-version", "package.json"];
    private const string StatusId = "node.version";

    private IPluginContext context;
    private NodeVersions versions;
    private FileSystemWatcher? _watcher;

    public NodeVersionCommands(IPluginContext context, NodeVersions versions)
    {
        this.context = context;
        this.versions = versions;
    }

    /// <summary>
    /// Watch the version-deciding files — <c>.nvmrc</c>, <c>.node-version</c>, and
    /// <c>package.json</c>'s <c>engines</c> — so the permanent status item tracks
    /// them as they appear and change.
    /// </summary>
    public void Watch()
    {
        // Disposing the old watcher first means a repeated Watch call leaves only one watcher
        // live.
        var watcher = _watcher;
        watcher?.Dispose();
        _watcher = null;
        var folder = context.Workspace.RootPath;
        // With no root, or a root that doesn't exist, no watcher is created, so file changes
        // aren't tracked until Watch runs again.
        if (folder is null || !Directory.Exists(folder)) return;
        watcher = new FileSystemWatcher(folder)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        // FileSystemWatcher raises events on thread-pool threads, so the update is posted to the
        // UI thread. The `_watcher == watcher` check drops updates still queued from a watcher
        // that has since been replaced or disposed.
        void Changed(object sender, FileSystemEventArgs e)
        {
            if (VersionFiles.Contains(e.Name, StringComparer.OrdinalIgnoreCase)
                || e is RenamedEventArgs renamed && VersionFiles.Contains(renamed.OldName, StringComparer.OrdinalIgnoreCase))
                context.Shell.Ui.Thread.Post(() => { if (_watcher == watcher) UpdateStatus(); });
        }
        watcher.Changed += Changed;
        watcher.Created += Changed;
        watcher.Deleted += Changed;
        watcher.Renamed += Changed;
        watcher.EnableRaisingEvents = true;
        _watcher = watcher;
    }

    public void Dispose() { _watcher?.Dispose(); _watcher = null; }

    /// <summary>The permanent Node item; clicking it opens the version list.</summary>
    public void UpdateStatus()
    {
        var folder = context.Workspace.RootPath;
        // `&&` binds tighter than `||`, so the item is cleared only when there's no root, or when
        // the root neither loads as a Node project nor has a version file.
        if (folder is null || !new NodeProjectSystem(null).CanLoad(folder) && NodeVersions.ReadVersionFile(folder) is null)
        {
            context.Shell.SetStatusItem(StatusId, null, null, null);
            return;
        }
        var active = versions.Current;
        var (wantedFromFile, wantedFromPackage) = versions.Wanted();
        var text = active is null ? "Node (not found)" : "Node " + active.Version;
        // "this project wants 18 but this one needs 20" at the glance of the item,
        // not only when someone opens the list
        var mismatch = active is null ? null
            : wantedFromFile is not null && !SemverRange.Satisfies(active.Version, wantedFromFile) ? ".nvmrc: " + wantedFromFile
            : wantedFromPackage is not null && !SemverRange.Satisfies(active.Version, wantedFromPackage) ? "engines: " + wantedFromPackage
            : null;
        // The version file is checked before engines and only one mismatch is shown. For example,
        // active 18.19.0 with an .nvmrc of 20 gives "Node 18.19.0 (.nvmrc: 20)".
        if (mismatch is not null) text += " (" + mismatch + ")";
        // Absent wishes become null lines and are filtered out, so the tooltip has two to four
        // lines.
        var tip = string.Join("\n", new[]
        {
            active is null ? "No Node.js found; Run uses '" + versions.Configured + "'."
                           : $"Node.js {active.Version}: {active.Path} ({active.Source})",
            wantedFromFile is null ? null : "This folder asks for " + wantedFromFile + " (.nvmrc or .node-version).",
            wantedFromPackage is null ? null : "package.json supports Node " + wantedFromPackage + ".",
            "Click to choose another."
        }.Where(line => line is not null));
        context.Shell.SetStatusItem(StatusId, text, tip, "node.selectVersion");
    }

    /// <summary>The "Select Node Version" command: the installed Nodes to pick for this folder.</summary>
    public async Task SelectAsync()
    {
        var installed = NodeVersions.Installed(true);
        var current = versions.Current;
        var items = installed.Select(i => new ChoiceItem(i.Label, i.Path,
            current is not null && string.Equals(i.Path, current.Path, StringComparison.OrdinalIgnoreCase)
                ? "current" : null))
            .Append(new ChoiceItem("Enter the path to node…"))
            .Append(new ChoiceItem("Use the default", ".nvmrc or .node-version, then engines.node, then Options › Node.js or the PATH"))
            .ToList();
        var choice = await context.Shell.ChooseAsync("Select the Node.js version for this folder", items);
        // A null index means the chooser was cancelled and nothing changes.
        if (choice is not { } index) return;
        string? path;
        // The indexes follow the list built above: 0 to Count-1 are installs, Count is the path
        // prompt, and anything past it is the default.
        if (index < installed.Count) path = installed[index].Path;
        else if (index == installed.Count)
        {
            // Surrounding whitespace and quotes are stripped, so a quoted path still works. A
            // folder gets the platform's node executable name appended.
            path = (await context.Shell.PromptAsync("Select Node Version", "Path to node (or the folder it's in):"))?.Trim().Trim('"');
            if (string.IsNullOrEmpty(path)) return;
            if (Directory.Exists(path)) path = Path.Combine(path, OperatingSystem.IsWindows() ? "node.exe" : "node");
            // The path is accepted only if the file exists and VersionOf reads a version from it.
            if (!File.Exists(path) || NodeVersions.VersionOf(path) is null)
            {
                await context.Shell.ShowMessageAsync("Select Node Version", "'" + path + "' isn't Node.js.", ["OK"]);
                return;
            }
        }
        else path = null; // the default
        // A null path goes back to the default order that the last item describes.
        versions.Choose(path);
        UpdateStatus();
        context.Shell.SetStatus(versions.Current is { } chosen ? "Node.js " + chosen.Version + " for this folder"
            : "Node.js: the default for this folder");
        await context.Commands.ExecuteAsync("tools.restartLanguageServers");
    }
}
