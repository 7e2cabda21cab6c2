using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Sdk;
namespace TordaTia.Plugin.Node;
/// <summary>A JavaScript or TypeScript folder: the Node.js project shape. The folder's package.json is the
/// project file. Solution Explorer shows the folder with its scripts, the packages it depends on (each with
/// its version) and its workspaces, each of which is shown from its own package.json.</summary>
internal sealed class NodeProjectSystem : IProjectSystem
{
    /// <summary>
    /// Null means GetCommands offers nothing.
    /// </summary>
    private readonly NodeScripts? _scripts;

    public NodeProjectSystem(NodeScripts? scripts = null) => _scripts = scripts;

    public string Id => "node";
    public string DisplayName => "Node.js";

    public bool CanLoad(string folder) => File.Exists(Path.Combine(folder, "package.json"));

    /// <summary>
    /// Any path segment named node_modules disqualifies the file, whichever separator is used and
    /// in any case.
    /// </summary>
    public bool IsProjectFile(string path) =>
        (Path.GetFileName(path).Equals("package.json", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(path).Equals("pnpm-workspace.yaml", StringComparison.OrdinalIgnoreCase))
        && !path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("node_modules", StringComparer.OrdinalIgnoreCase);

    /// <summary>A package.json project can install its dependencies, and each of its scripts can be run.</summary>
    public IReadOnlyList<ProjectCommand> GetCommands(ProjectNode node)
    {
        // Commands need a node whose Path is a package.json, since both actions take that file.
        if (_scripts is null || node.Path is not { } packageJson || Path.GetFileName(packageJson).Equals("package.json", StringComparison.OrdinalIgnoreCase) == false)
            return [];
        return node.Kind switch {
            ProjectNodeKind.Folder => [new ProjectCommand("Install Dependencies", () => _scripts.InstallAsync(packageJson))],
            ProjectNodeKind.Script => [new ProjectCommand($"Run '{node.Name}'", () => _scripts.RunScriptAsync(packageJson, node.Name))],
            _ => [],
        };
    }

    public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
    {
        // The full path keeps the prefix and equality checks in HoldersOnly and HasNodeModules
        // consistent.
        folder = Path.GetFullPath(folder);
        return Task.FromResult(NodeFor(Path.Combine(folder, "package.json"), folder, 0));
    }

    internal static ProjectNode NodeFor(string packageJson, string workspaceRoot, int depth)
    {
        string folder = Path.GetDirectoryName(packageJson)!;
        NodePackage package;
        try {
            package = NodePackage.Read(packageJson);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            return new ProjectNode(Path.GetFileName(folder), ProjectNodeKind.Folder) {
                Path = packageJson, Detail = "(couldn't read package.json)",
                ContentDirectory = folder,
                ExcludedDirectories = [Path.Combine(folder, "node_modules")],
                IsExpanded = depth == 0,
            };
        }

        // The scripts, then the dependencies grouped by kind, each with its installed version: the specifier
        // when it agrees, "specifier → installed" when it doesn't, or "(missing)" when its package isn't
        // installed. A folder with no node_modules shows its groups as "(not installed)".
        List<ProjectNode> children = [];
        if (package.Scripts.Count > 0)
            children.Add(new ProjectNode("Scripts", ProjectNodeKind.Scripts) {
                Children = [.. package.Scripts.Select(s => new ProjectNode(s.Key, ProjectNodeKind.Script) { Detail = s.Value, Path = packageJson })],
            });
        // Checked once per package and reused for every dependency group.
        bool installed = HasNodeModules(folder, workspaceRoot);
        foreach ((string key, string label) in NodePackage.DependencyKinds) {
            var dependencies = package.Dependencies.Where(d => d.Kind == key).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (dependencies.Count > 0)
                children.Add(new ProjectNode(label, ProjectNodeKind.Dependencies) {
                    Detail = installed ? null : "(not installed)",
                    Children = [.. dependencies.Select(d => new ProjectNode(d.Name, ProjectNodeKind.Package) { Detail = DependencyDetail(package, d, workspaceRoot, installed) })],
                });
        }

        // Depth starts at 0 for the root, so nesting stops below depth 4. This also bounds
        // recursion when workspace folders lead back to each other.
        List<string> workspaces = depth < MaxWorkspaceDepth ? package.WorkspaceFolders() : [];
        if (workspaces.Count > 0)
            children.Add(new ProjectNode("Workspaces", ProjectNodeKind.Folder) {
                IsExpanded = depth == 0,
                Children = [.. workspaces.Select(w => NodeFor(Path.Combine(w, "package.json"), workspaceRoot, depth + 1))],
            });

        string manager = NodePackage.PackageManagerFor(package, workspaceRoot);
        // Detail joins the version and the package manager with " · ". The manager is shown only
        // at the root or where the package declares its own, so a nested "1.2.0" with neither
        // shows just "1.2.0". Workspaces are excluded from the content because the Workspaces node
        // already shows them.
        return new ProjectNode(package.Name ?? Path.GetFileName(folder), ProjectNodeKind.Project) {
            Path = packageJson,
            Detail = string.Join(" · ", new[] { package.Version, depth == 0 || package.PackageManager != null ? manager : null }.Where(s => s != null)),
            Children = children,
            ContentDirectory = folder,
            ExcludedDirectories = [.. GeneratedFolders.Select(g => Path.Combine(folder, g)), .. workspaces, .. HoldersOnly(folder, workspaces)],
            IsExpanded = depth == 0,
            IsRunnable = package.Scripts.Any(s => s.Key == "start") || package.Main != null || package.DevServerScript != null,
        };
    }

    /// <summary>Folders below this one that hold nothing but workspaces (packages/* with no files of its own,
    /// say), deepest first.</summary>
    private static List<string> HoldersOnly(string folder, IReadOnlyList<string> workspaces)
    {
        List<string> holders = [];
        HashSet<string> all = new(workspaces, StringComparer.OrdinalIgnoreCase);
        // Only direct parents of workspaces below this folder are considered. Deepest first lets a
        // parent count holders already found. With packages/a and packages/group/b, packages/group
        // is added first, so packages then holds only known entries and is added too.
        foreach (string directory in workspaces.Select(Path.GetDirectoryName).OfType<string>().Where(d => d.Length > folder.Length && d.StartsWith(folder, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(d => d.Length))
            try {
                // A single file, or a subfolder that is neither a workspace nor a holder, keeps
                // the directory visible. A directory that can't be enumerated is skipped.
                if (!Directory.EnumerateFiles(directory).Any() && Directory.EnumerateDirectories(directory).All(all.Contains)) {
                    all.Add(directory);
                    holders.Add(directory);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return holders;
    }

    private static string? DependencyDetail(NodePackage package, NodeDependency dependency, string workspaceRoot, bool installed) {
        if (!installed)
            return dependency.Specifier;
        string? version = package.InstalledVersion(dependency.Name, workspaceRoot);
        if (version is null)
            return dependency.Specifier + " (missing)";
        // "^1.2.0" installed as 1.4.3 shows "^1.2.0 → 1.4.3". An exact match shows the version
        // alone.
        return dependency.Specifier == version ? version : $"{dependency.Specifier} → {version}";
    }

    /// <summary>Whether dependencies are installed here: a node_modules directory here or in any folder above,
    /// up to and including the workspace root (which may well be the only one).</summary>
    private static bool HasNodeModules(string folder, string workspaceRoot) {
        // The walk stops at the workspace root. A folder outside it walks up to the filesystem
        // root.
        for (string? directory = folder; directory != null; directory = Path.GetDirectoryName(directory)) {
            if (Directory.Exists(Path.Combine(directory, "node_modules")))
                return true;
            // Only a trailing DirectorySeparatorChar is trimmed, so "C:\repo\" matches "C:\repo".
            if (string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar), workspaceRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                break;
        }
        return false;
    }

    /// <summary>
    /// Besides holding no project files, these are left out of the folder's shown content.
    /// </summary>
    private static readonly string[] GeneratedFolders = ["node_modules", "dist", "coverage", ".next", ".nuxt", ".svelte-kit", ".turbo", ".parcel-cache"];
    private const int MaxWorkspaceDepth = 4;
}
