/*
 * Builds the project tree for a folder. CanLoad decides whether the folder is a .NET one, and
 * LoadAsync roots the tree at its solution, at a lone project, or at a folder node holding every
 * project found. ProjectNodeAsync turns each project into a node, with dependency groups taken
 * from EvaluateProjectAsync, which runs dotnet msbuild and reads its JSON reply. ChildrenAsync
 * walks solution folders recursively. GetCommands and GetPropertiesAsync then act on project nodes
 * from that tree.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Opens a folder of .NET projects: its solution (.sln/.slnx) with its folders and projects, or the projects found in
/// it. Each project shows its files and, under Dependencies, the frameworks, packages and projects MSBuild evaluates
/// for it. Its Properties edit the project file, and its menu manages its NuGet packages.
/// </summary>
internal sealed class DotNetProjectSystem(IPluginContext context) : IProjectSystem
{
    /// <summary>
    /// Compared case-insensitively, so "App.CSPROJ" counts as a .NET project.
    /// </summary>
    private static readonly string[] ProjectExtensions = [".csproj", ".vbproj", ".fsproj"];
    /// <summary>
    /// Given to every project node as ExcludedDirectories, so build output doesn't show among the
    /// project's files.
    /// </summary>
    private static readonly string[] OutputFolders = ["bin", "obj"];
    /// <summary>
    /// Used when a solution names no configurations, and for trees that aren't rooted at a
    /// solution.
    /// </summary>
    private static readonly string[] DefaultConfigurations = ["Debug", "Release"];

    public string Id => "dotnet";

    public string DisplayName => ".NET";

    /// <summary>
    /// With a solution, at least one of its listed projects must be .NET; without one, a project
    /// found up to two levels down is enough.
    /// </summary>
    public bool CanLoad(string folder) =>
        SolutionFile.Find(folder) is { } solution
            ? SolutionProjects(solution).Any(IsDotNetProject)
            : DotNetBuildProvider.FindProjects(folder, 2).Count > 0;

    /// <summary>
    /// Solutions count as project files too, though only .csproj, .vbproj and .fsproj are
    /// evaluated.
    /// </summary>
    public bool IsProjectFile(string path) => IsDotNetProject(path) || SolutionFile.IsSolution(path);

    private static bool IsDotNetProject(string path) => ProjectExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static List<string> SolutionProjects(string solution)
    {
        // An unreadable or malformed solution gives no projects, so CanLoad and
        // HasOnlyOtherProjects both return false for it.
        try { return SolutionFile.Projects(SolutionFile.Read(solution)).Select(p => p.Path).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException) { return []; }
    }

    /// <summary>
    /// Whether the folder holds projects and none of them is .NET's, like a solution of database projects: then
    /// there's nothing for a C# language server to load.
    /// </summary>
    public static bool HasOnlyOtherProjects(string? root)
    {
        // A missing folder isn't a folder of other projects.
        if (root is null || !Directory.Exists(root)) return false;
        // Without a solution, only the root's own *.*proj files count. That pattern also matches
        // .csproj files, and the IsDotNetProject check below rules those out.
        var projects = SolutionFile.Find(root) is { } solution
            ? SolutionProjects(solution)
            : Directory.EnumerateFiles(root, "*.*proj", SearchOption.TopDirectoryOnly).ToList();
        // A .NET project two levels down still makes this false, even when the root only holds,
        // say, a database project.
        return projects.Count > 0 && !projects.Any(IsDotNetProject) && DotNetBuildProvider.FindProjects(root, 2).Count == 0;
    }

    /// <summary>
    /// The declared frameworks this host can run, in their declared order: the plain ones everywhere, Android
    /// anywhere (on a device or emulator), Windows' on Windows, Apple's on a Mac. <paramref name="host"/> null is
    /// this machine; <paramref name="workloads"/>, when given, must hold a platform framework's workload.
    /// </summary>
    public static IReadOnlyList<string> RunnableFrameworks(IEnumerable<string> declared, OSPlatform? host, IReadOnlyCollection<string>? workloads)
    {
        // A given host is compared as is; null asks the running OS.
        bool Is(OSPlatform platform) => host is { } h ? h == platform : RuntimeInformation.IsOSPlatform(platform);
        return declared.Where(framework =>
        {
            var dash = framework.IndexOf('-');
            // A plain framework such as "net8.0" has no platform part and runs everywhere.
            if (dash < 0) return true;
            // "net10.0-windows10.0.19041.0" gives "windows".
            var platform = new string(framework[(dash + 1)..].TakeWhile(char.IsLetter).ToArray()).ToLowerInvariant();
            // Unknown platforms are dropped, and Android is kept on any host.
            var runs = platform switch
            {
                "windows" => Is(OSPlatform.Windows),
                "ios" or "maccatalyst" or "macos" or "tvos" => Is(OSPlatform.OSX),
                "android" => true,
                _ => false,
            };
            // Windows needs no workload. For example, "net9.0-ios" on a Mac with workloads
            // ["android"] is dropped, but it is kept when workloads is null.
            return runs && (platform == "windows" || workloads is null || workloads.Contains(platform, StringComparer.OrdinalIgnoreCase));
        }).ToList();
    }

    public async Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
    {
        // Trimming the trailing separator lets Path.GetFileName return the folder's name rather
        // than an empty string.
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var log = new Action<string>(message => context.Output.GetPane(".NET").WriteLine(message));
        if (SolutionFile.Find(folder) is { } solution)
        {
            List<SolutionEntry> entries;
            // An unreadable solution still appears as a solution node, with no children and "0
            // projects".
            try { entries = SolutionFile.Read(solution); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException) { entries = []; }
            var count = SolutionFile.Projects(entries).Count();
            var configurations = SolutionFile.ReadConfigurations(solution);
            return new ProjectNode($"Solution '{Path.GetFileNameWithoutExtension(solution)}'", ProjectNodeKind.Solution)
            {
                Path = solution,
                Detail = count == 1 ? "1 project" : $"{count} projects",
                Children = await ChildrenAsync(entries, log, cancellationToken),
                IsExpanded = true,
                Configurations = configurations.Count > 0 ? configurations : DefaultConfigurations,
            };
        }

        var projects = DotNetBuildProvider.FindProjects(folder);
        // A lone project becomes the root itself, with no wrapping node.
        if (projects.Count == 1)
        {
            var only = await ProjectNodeAsync(projects[0], log, cancellationToken);
            only.IsExpanded = true;
            only.Configurations = DefaultConfigurations;
            return only;
        }

        // Projects are evaluated concurrently, each in its own dotnet msbuild run. Task.WhenAll
        // keeps their found order, and no projects gives a "0 projects" node with no children.
        var nodes = await Task.WhenAll(projects.Select(p => ProjectNodeAsync(p, log, cancellationToken)));
        return new ProjectNode(Path.GetFileName(folder), ProjectNodeKind.Solution)
        {
            Path = folder,
            Detail = $"{projects.Count} projects",
            Children = nodes,
            IsExpanded = true,
            Configurations = DefaultConfigurations,
        };
    }

    private async Task<List<ProjectNode>> ChildrenAsync(IEnumerable<SolutionEntry> entries, Action<string> log, CancellationToken cancellationToken)
    {
        var nodes = new List<ProjectNode>();
        // Folders first, then projects, then loose items, each in name order.
        foreach (var entry in entries.OrderBy(e => e is SolutionFolderEntry ? 0 : e is SolutionProjectEntry ? 1 : 2).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Solution folders recurse, and an entry that is neither a folder nor a project is
            // shown as a file at its path.
            nodes.Add(entry switch
            {
                SolutionFolderEntry folder => new ProjectNode(folder.Name, ProjectNodeKind.SolutionFolder)
                {
                    Children = await ChildrenAsync(folder.Children, log, cancellationToken),
                    IsExpanded = true,
                },
                SolutionProjectEntry project => await ProjectNodeAsync(project.Path, log, cancellationToken),
                _ => new ProjectNode(entry.Name, ProjectNodeKind.File) { Path = ((SolutionItemEntry)entry).Path },
            });
        }
        return nodes;
    }

    /// <summary>A project's node: its folder as content, and what it depends on as MSBuild evaluates it.</summary>
    private static async Task<ProjectNode> ProjectNodeAsync(string project, Action<string> log, CancellationToken cancellationToken)
    {
        var name = Path.GetFileNameWithoutExtension(project);
        // A project named by the solution but missing on disk still keeps its place, with no
        // content or evaluation.
        if (!File.Exists(project))
            return new ProjectNode(name, ProjectNodeKind.Project) { Path = project, Detail = "(not found)" };

        // Solutions may list non-.NET projects. These aren't evaluated, and their runnability
        // falls back to IsExecutable.
        var info = IsDotNetProject(project) ? await EvaluateProjectAsync(project, log, cancellationToken) : null;
        var node = new ProjectNode(name, ProjectNodeKind.Project)
        {
            Path = project,
            Detail = info is { TargetFrameworks.Count: > 0 } ? string.Join("; ", info.TargetFrameworks) : null,
            ContentDirectory = Path.GetDirectoryName(project),
            ExcludedDirectories = OutputFolders,
            IsRunnable = info?.IsRunnable ?? DotNetBuildProvider.IsExecutable(project),
        };
        // Without an evaluation the node has no Dependencies child.
        if (info is null) return node;

        // Empty groups are left out, but an evaluated project always gets a Dependencies node,
        // even when it has no groups.
        var groups = new List<ProjectNode>();
        if (info.FrameworkReferences.Count > 0)
            groups.Add(new ProjectNode("Frameworks", ProjectNodeKind.DependencyGroup)
            {
                Children = info.FrameworkReferences.Select(f => new ProjectNode(f, ProjectNodeKind.Dependency)).ToList(),
            });
        if (info.Packages.Count > 0)
            groups.Add(new ProjectNode("Packages", ProjectNodeKind.DependencyGroup)
            {
                Children = info.Packages.Select(p => new ProjectNode(p.Id, ProjectNodeKind.Package) { Detail = p.Version }).ToList(),
            });
        if (info.ProjectReferences.Count > 0)
            groups.Add(new ProjectNode("Projects", ProjectNodeKind.DependencyGroup)
            {
                Children = info.ProjectReferences.Select(p => new ProjectNode(Path.GetFileNameWithoutExtension(p), ProjectNodeKind.Dependency) { Path = p }).ToList(),
            });
        node.Children = [new ProjectNode("Dependencies", ProjectNodeKind.Dependencies) { Children = groups }];
        return node;
    }

    /// <summary>
    /// The project as MSBuild evaluates it (<c>dotnet msbuild -getProperty -getItem</c>), so imported props and
    /// SDK defaults count; null, with MSBuild's words logged, when it can't be evaluated.
    /// </summary>
    public static async Task<ProjectInfo?> EvaluateProjectAsync(string project, Action<string> log, CancellationToken cancellationToken = default)
    {
        // Collects MSBuild's output as text, so it can be parsed, or logged if parsing fails.
        var capture = new DotNetAndroidProvider.CapturePane();
        var code = await ProcessRunner.RunAsync("dotnet",
            ["msbuild", project, "-nologo",
             "-getProperty:TargetFramework", "-getProperty:TargetFrameworks", "-getProperty:OutputType", "-getProperty:IsTestProject",
             "-getItem:PackageReference", "-getItem:ProjectReference", "-getItem:FrameworkReference"],
            Path.GetDirectoryName(project), capture, cancellationToken);
        var text = capture.Text;
        try
        {
            // A failed run goes to the same handler as bad JSON, so MSBuild's own words are
            // logged.
            if (code != 0) throw new InvalidDataException();
            // Parsing starts at the first brace to skip any text before the JSON. With no brace,
            // IndexOf gives -1, the range throws ArgumentOutOfRangeException, and the handler
            // catches it.
            using var document = JsonDocument.Parse(text[text.IndexOf('{')..]);
            // A reply without Properties throws KeyNotFoundException, which the handler catches.
            var properties = document.RootElement.GetProperty("Properties");
            // The default element has an undefined kind, so Items yields nothing when the reply
            // has no Items.
            var items = document.RootElement.TryGetProperty("Items", out var found) ? found : default;
            string Property(string name) => properties.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
            IEnumerable<JsonElement> Items(string name) =>
                items.ValueKind == JsonValueKind.Object && items.TryGetProperty(name, out var list) ? list.EnumerateArray() : [];
            string? Metadata(JsonElement item, string name) =>
                item.TryGetProperty(name, out var value) && value.GetString() is { Length: > 0 } text ? text : null;

            // TargetFrameworks wins over TargetFramework. For example, "net8.0; net9.0;" gives
            // ["net8.0", "net9.0"], with the blank entry removed.
            var frameworks = (Property("TargetFrameworks") is { Length: > 0 } many ? many : Property("TargetFramework"))
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var directory = Path.GetDirectoryName(Path.GetFullPath(project))!;
            return new ProjectInfo(
                frameworks,
                Property("OutputType") is { Length: > 0 } output ? output : null,
                Items("PackageReference").Select(i => (Metadata(i, "Identity")!, Metadata(i, "Version"))).ToList(),
                Items("ProjectReference").Select(i => Path.GetFullPath(Path.Combine(directory, Metadata(i, "Identity")!.Replace('\\', Path.DirectorySeparatorChar)))).ToList(),
                Items("FrameworkReference").Select(i => Metadata(i, "Identity")!).Distinct().ToList())
            {
                // Only the text "true", in any case, marks a test project; empty or other values
                // give false.
                IsTestProject = string.Equals(Property("IsTestProject"), "true", StringComparison.OrdinalIgnoreCase),
            };
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or ArgumentOutOfRangeException or InvalidOperationException or InvalidDataException)
        {
            // Returning null leaves the node with its files but no Dependencies.
            log($"{Path.GetFileName(project)} couldn't be evaluated:{Environment.NewLine}{text.Trim()}");
            return null;
        }
    }

    /// <summary>
    /// Only nodes for .NET project files get the NuGet command; solutions, folders and other
    /// projects get none.
    /// </summary>
    public IReadOnlyList<ProjectCommand> GetCommands(ProjectNode node) =>
        node.Kind == ProjectNodeKind.Project && node.Path is { } project && IsDotNetProject(project)
            ? [new ProjectCommand("Manage NuGet _Packages…", () => PackageManagerWindow.ShowAsync(context, project))]
            : [];

    public async Task<IProjectProperties?> GetPropertiesAsync(ProjectNode project, CancellationToken cancellationToken)
    {
        // Properties exist only for an existing .NET project file; any other node gets null.
        if (project.Kind != ProjectNodeKind.Project || project.Path is not { } path || !IsDotNetProject(path) || !File.Exists(path))
            return null;
        ProjectFile file;
        // A project file that can't be read or parsed as XML gives no Properties instead of
        // failing.
        try { file = ProjectFile.Load(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException) { return null; }
        // The evaluated values, for what the file itself leaves to the SDK or Directory.Build.props.
        var inherited = await DotNetAndroidProvider.PropertiesAsync(path, DotNetProjectProperties.PropertyNames, [], cancellationToken);
        // The file's own values and the evaluated ones are kept side by side, so values the file
        // leaves unset can still be shown.
        return new DotNetProjectProperties(path, file, inherited);
    }
}
