using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The Maven project system. It reads a project's <c>pom.xml</c> and the modules below it into the
/// project tree.
/// </summary>
internal sealed class MavenProjectSystem : IProjectSystem
{
    /// <summary>
    /// How deep the module tree is read before it's cut off. Reactors can nest a few levels, but a
    /// <c>&lt;module&gt;</c> cycle – or an absurdly deep tree – must not send the reader on a walk.
    /// </summary>
    private const int MaxModuleDepth = 6;

    /// <summary>The first profile entry, which picks no profile at all.</summary>
    public const string DefaultProfiles = "Default";

    public string Id => "maven";

    public string DisplayName => "Maven";

    public bool CanLoad(string folder) => File.Exists(Path.Combine(folder, "pom.xml"));

    /// <summary>
    /// A pom.xml under a folder named target, at any depth and in any case, is build output and not
    /// a project file.
    /// </summary>
    public bool IsProjectFile(string path) => string.Equals(Path.GetFileName(path), "pom.xml", StringComparison.OrdinalIgnoreCase)
        && !path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("target", StringComparer.OrdinalIgnoreCase);

    public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
    {
        string pomPath = Path.Combine(Path.GetFullPath(folder), "pom.xml");
        ProjectNode root = NodeFor(pomPath, depth: 0);

        // The column offers the profiles of the project opened here; the first entry is no
        // profile at all.
        IReadOnlyList<string> profiles;
        // NodeFor has already turned an unreadable pom into a placeholder node, so a failure on
        // this second read only leaves the profile list empty.
        try
        {
            profiles = MavenPom.Read(pomPath).Profiles;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            profiles = [];
        }
        // Every property of the root is copied by hand, so one added to ProjectNode but not listed
        // here is lost for the root. With profiles dev and ci the list reads Default, dev, ci.
        // With none it stays empty rather than holding Default alone.
        ProjectNode further = new ProjectNode(root.Name, root.Kind)
        {
            Path = root.Path,
            Detail = root.Detail,
            Children = root.Children,
            ContentDirectory = root.ContentDirectory,
            ExcludedDirectories = root.ExcludedDirectories,
            IsExpanded = root.IsExpanded,
            IsRunnable = root.IsRunnable,
            Configurations = profiles.Count > 0 ? [DefaultProfiles, .. profiles] : []
        };
        return Task.FromResult(further);
    }

    /// <summary>
    /// Reads one pom and the modules below it, which a Maven reactor builds from the root downward
    /// and which the project tree mirrors.
    /// </summary>
    internal static ProjectNode NodeFor(string pomPath, int depth)
    {
        MavenPom pom;
        try
        {
            pom = MavenPom.Read(pomPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // An unreadable pom isn't worth cutting the whole load off; what it can't say – its
            // artifact and packaging – is what goes missing for it.
            return new ProjectNode(Path.GetFileName(Path.GetDirectoryName(pomPath)) ?? pomPath, ProjectNodeKind.Project)
            {
                // Path stays null when the file is missing, and the detail tells a missing pom
                // from an unreadable one. The node is named after its folder.
                Path = File.Exists(pomPath) ? pomPath : null,
                Detail = File.Exists(pomPath) ? "(couldn't read pom.xml)" : "(not found)",
                ContentDirectory = Directory.Exists(Path.GetDirectoryName(pomPath)) ? Path.GetDirectoryName(pomPath) : null,
                IsExpanded = depth == 0
            };
        }

        // A pom at MaxModuleDepth lists no modules. The root is depth 0, so at most seven levels
        // of poms are read.
        List<string> modulePoms = depth < MaxModuleDepth ? [.. pom.ModulePoms] : [];
        List<ProjectNode> children = [];
        // Everything but test scope counts as runtime, including provided, system and a dependency
        // with no scope.
        ProjectNode? runtime = DependenciesNode("Dependencies", pom.Dependencies.Where(d => d.Scope != "test"));
        if (runtime is not null)
        {
            children.Add(runtime);
        }
        ProjectNode? tests = DependenciesNode("Test Dependencies", pom.Dependencies.Where(d => d.Scope == "test"));
        if (tests is not null)
        {
            children.Add(tests);
        }
        if (modulePoms.Count > 0)
        {
            children.Add(new ProjectNode("Modules", ProjectNodeKind.Folder)
            {
                Children = [.. modulePoms.Select(m => NodeFor(m, depth + 1))],
                IsExpanded = depth == 0
            });
        }
        // Each module's folder is excluded so its files show under the module's own node and not
        // again in the parent's content. The detail reads, for example, jar · 1.2.0, or just jar
        // when there is no version.
        return new ProjectNode(pom.DisplayName, ProjectNodeKind.Project)
        {
            Path = pom.Path,
            Detail = pom.Version is null ? pom.Packaging : $"{pom.Packaging} · {pom.Version}",
            Children = children,
            ContentDirectory = pom.Directory,
            ExcludedDirectories = [Path.Combine(pom.Directory, "target"), .. modulePoms.Select(m => Path.GetDirectoryName(m)!)],
            IsExpanded = depth == 0,

            // A war is run in a web container; anything else needs a main class, and an aggregator
            // or an ear has nothing to run itself.
            IsRunnable = pom.Packaging == "war"
                || (pom.MainClass is not null && pom.Packaging is not ("pom" or "ear"))
        };
    }

    /// <summary>
    /// One node per dependency, sorted by artifact; its detail is the version and any scope other
    /// than compile or test.
    /// </summary>
    private static ProjectNode? DependenciesNode(string title, IEnumerable<MavenDependency> dependencies)
    {
        // OrderBy is stable, so artifacts that differ only in case keep their pom order.
        List<MavenDependency> dependencyList = [.. dependencies.OrderBy(d => d.ArtifactId, StringComparer.OrdinalIgnoreCase)];
        // No dependencies means no group node at all. A dependency with version 1.0 and scope
        // provided reads 1.0 · provided. With compile scope it reads just 1.0.
        return dependencyList.Count == 0
            ? null
            : new ProjectNode(title, ProjectNodeKind.Dependencies)
            {
                Children = [.. dependencyList.Select(d => new ProjectNode(d.ArtifactId, ProjectNodeKind.File)
                {
                    Detail = string.Join(" · ", new[] { d.Version, d.Scope is "compile" or "test" ? null : d.Scope }.Where(s => s is not null))
                })]
            };
    }
}
