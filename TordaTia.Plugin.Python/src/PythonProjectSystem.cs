/*
 * Exposes Python folders as a project tree built from manifest facts. A folder qualifies when any
 * marker file exists, and loading reads the manifest through PythonProject and groups its
 * dependencies into child nodes. Virtual environments, tool caches, build output and *.egg-info
 * folders are listed as excluded directories.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Python;

// Loads declared manifest facts only.
internal sealed class PythonProjectSystem : IProjectSystem
{
    /// <summary>
    /// The order matters: LoadAsync reports the first marker present as the project's manifest.
    /// </summary>
    private static readonly string[] Markers = ["pyproject.toml", "requirements.txt", "setup.py", "setup.cfg", "Pipfile"];
    private static readonly string[] GeneratedFolders = [".pytest_cache", ".mypy_cache", ".ruff_cache", ".tox", ".nox", "dist", "build", "htmlcov"];
    public string Id => "python";
    public string DisplayName => "Python";

    public bool CanLoad(string folder) => Markers.Any(m => File.Exists(Path.Combine(folder, m)));
    public bool IsProjectFile(string path)
    {
        var name = Path.GetFileName(path);
        // Besides the markers, any requirements*.txt counts, such as requirements-dev.txt.
        return Markers.Contains(name, StringComparer.OrdinalIgnoreCase) ||
               name.StartsWith("requirements", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
    }

    public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
    {
        folder = Path.GetFullPath(folder);
        var project = PythonProject.Read(folder);
        // First throws unless some marker exists, which CanLoad checks.
        var manifest = Markers.Select(m => Path.Combine(folder, m)).First(File.Exists);
        var children = new List<ProjectNode>();
        // The "main" group comes first, then the other groups alphabetically, case-insensitive.
        foreach (var group in project.Dependencies.GroupBy(d => d.Group).OrderBy(g => g.Key == "main" ? 0 : 1).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            children.Add(new ProjectNode(group.Key == "main" ? "Dependencies" : $"Dependencies ({group.Key})", ProjectNodeKind.Dependencies)
            {
                Children = [.. group.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(d => new ProjectNode(d.Name, ProjectNodeKind.Dependency) { Detail = d.Specifier })]
            });
        }

        // Each environment's excluded folder is two directory levels above its Path. The generated
        // folders are added whether or not they exist.
        var excluded = PythonEnvironments.FindVirtualEnvironments(folder).Select(e => Path.GetDirectoryName(Path.GetDirectoryName(e.Path))!)
            .Concat(GeneratedFolders.Select(g => Path.Combine(folder, g)))
            .Concat(SafeDirectories(folder).Where(d => d.EndsWith(".egg-info", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Without a declared name, the folder name is used.
        return Task.FromResult(new ProjectNode(project.Name ?? Path.GetFileName(folder), ProjectNodeKind.Project)
        {
            Path = manifest,
            Detail = project.Version,
            Children = children,
            ContentDirectory = folder,
            ExcludedDirectories = excluded,
            IsExpanded = true
        });
    }

    private static IEnumerable<string> SafeDirectories(string folder)
    {
        // A directory that cannot be listed contributes no *.egg-info exclusions instead of
        // failing the load.
        try { return Directory.GetDirectories(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}
