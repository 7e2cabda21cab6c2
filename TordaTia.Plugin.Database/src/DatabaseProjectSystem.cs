using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Database projects: `.sqlproj`s that build into a package a provider publishes and a SQL database
/// that gets deployed. `.sqlproj` is the project file format Visual Studio inherited, so these are
/// also SQL Server database projects, and the same scripts and the same project file build,
/// deploy, and publish there (see SqlPackage.cs for how).
///
/// A loose `.sql` file adds to the project `.sqlproj` it's in (the folder's, or the nearest one
/// above, so a file added to a server's folder lands in that server's project). Schema objects
/// are the way into SQL Server: its database names and table columns feed the editor's completion
/// through the writer's SQL language service, and a SQL Server project drops the file in with one
/// of the item types the SDK has for them.
/// </summary>
internal sealed class DatabaseProjectSystem : IProjectSystem
{
    internal DatabasePublishing? Publishing { get; init; }
    public bool UsesSdk { get; init; } = true;

    public string Id          => "database";
    public string DisplayName => "Database";
    public IReadOnlyList<ProjectCommand> GetCommands(ProjectNode node) => Publishing?.CommandsFor(node) ?? Array.Empty<ProjectCommand>();

    static readonly string[] DotNetExtensions = [".csproj", ".vbproj", ".fsproj"];

    static readonly IReadOnlyList<string> Configurations = ["Debug", "Release"];

    static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase) { "bin", "obj", ".git", ".vs", "node_modules" };

    public IReadOnlyList<string> GetAddableProjectExtensions(ProjectNode? solution) => AddableExtensionsFor(solution, UsesSdk);
    static readonly string[] AddableExtensions = [".sqlproj", .. DotNetExtensions];

    /// <summary>
    /// Only a solution node with a path accepts projects. Without the SDK, only a .slnx takes
    /// .sqlproj files, since AddToSlnx refuses to edit a .sln.
    /// </summary>
    internal static IReadOnlyList<string> AddableExtensionsFor(ProjectNode? solution, bool usesSdk)
        => solution is { Kind: ProjectNodeKind.Solution, Path: { } slnPath }
            ? (usesSdk ? AddableExtensions : (slnPath.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase) ? new[] { ".sqlproj" } : Array.Empty<string>()))
            : Array.Empty<string>();

    public async Task<bool> AddProjectAsync(ProjectNode solution, string projectFile, IOutputPane output, CancellationToken cancellationToken)
    {
        if (!UsesSdk) return AddToSlnx(solution.Path!, projectFile, output);
        var code = await ProcessRunner.RunAsync("dotnet", ["sln", solution.Path!, "add", projectFile],
            Path.GetDirectoryName(solution.Path!), output, cancellationToken);
        // A code of -1 is taken to mean dotnet couldn't be started. Any nonzero code counts as
        // failure.
        if (code == -1) output.WriteLine("The .NET SDK wasn't found: install it from https://dot.net and try again.");
        return code == 0;
    }

    /// Adds a `.slnx` flavour's `Project` entry; a `.sln` isn't edited here.
    internal static bool AddToSlnx(string solutionPath, string projectFile, IOutputPane output)
    {
        if (!solutionPath.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
        {
            output.WriteLine($"Projects aren't added to a .sln ({Path.GetFileName(solutionPath)}) here: add it in TordaTia Studio or Visual Studio, or use a .slnx.");
            return false;
        }
        try
        {
            var document = XDocument.Load(solutionPath, LoadOptions.PreserveWhitespace);
            var root = document.Root ?? throw new InvalidDataException("The solution has no <Solution> element.");
            // Forward slashes match how entries are written, so the duplicate check finds existing
            // ones. For example, Db\Db.sqlproj becomes Db/Db.sqlproj.
            var relative = Path.GetRelativePath(Path.GetDirectoryName(solutionPath)!, projectFile).Replace('\\', '/');
            // Descendants also finds projects nested in Folder elements. A project that is already
            // listed, compared without case, counts as success.
            if (root.Descendants("Project").Any(p => string.Equals((string?)p.Attribute("Path"), relative, StringComparison.OrdinalIgnoreCase)))
            {
                output.WriteLine($"{relative} is in the solution already.");
                return true;
            }

            var entry = new XElement("Project", new XAttribute("Path", relative));
            if (SqlProject.IsProjectFile(projectFile))
                entry.Add(new XAttribute("Type", "42ea0dbd-9cf1-443e-919e-be9c484e4577"));   // the project type GUID of SQL projects
            // Only top-level Project elements are considered here. The new entry goes after the
            // last of them, or at the end of the root when there are none. The whitespace text
            // nodes indent it, because the document was loaded with whitespace preserved.
            var lastProject = root.Elements("Project").LastOrDefault();
            if (lastProject is not null)
                lastProject.AddAfterSelf(new XText("\n  "), entry);
            else
                root.Add(new XText("\n  "), entry, new XText("\n"));
            // The file is written as UTF-8 without a byte order mark.
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = document.Declaration is null,   // a file without one isn't ours to give one
                Encoding = new UTF8Encoding(false),
            };
            using (var file = XmlWriter.Create(solutionPath, settings))
                document.Save(file);
            output.WriteLine($"Added {relative} to {Path.GetFileName(solutionPath)}.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or InvalidDataException)
        {
            output.WriteLine($"{Path.GetFileName(solutionPath)} couldn't be changed: {ex.Message}");
            return false;
        }
    }

    public bool CanLoad(string folder)
    {
        var solution = SolutionFile.Find(folder);
        if (solution is not null)
        {
            var solutionProjects = SolutionProjects(solution);
            // A solution opens here only if it lists at least one project and every one is a
            // .sqlproj. An unreadable solution yields no projects and so returns false.
            return solutionProjects is { Count: > 0 } && solutionProjects.All(SqlProject.IsProjectFile);
        }

        // .NET projects are searched for too, so that a folder mixing them with .sqlproj files
        // isn't claimed.
        var projects = FindProjects(folder, maxDepth: 2, includeDotNet: true);
        return projects.Any(SqlProject.IsProjectFile) && !projects.Any(IsDotNetProject);
    }

    // A .sln and a .slnx are the solution files this host opens: what a project under one adds to.
    public bool IsProjectFile(string path) => SqlProject.IsProjectFile(path)
                                              || path.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
                                              || path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase);

    public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
    {
        folder = Path.GetFullPath(folder);

        var solution = SolutionFile.Find(folder);
        if (solution is not null)
        {
            var entries = SolutionFile.Read(solution);
            var allProjects = SolutionFile.Projects(entries).Select(p => p.Path).ToList();
            return Task.FromResult(new ProjectNode($"Solution '{Path.GetFileNameWithoutExtension(solution)}'", ProjectNodeKind.Solution)
            {
                Path = solution,
                Detail = allProjects.Count == 1 ? "1 project" : $"{allProjects.Count} projects",
                Children = BuildChildren(entries, allProjects),
                IsExpanded = true,
                Configurations = Configurations,
            });
        }

        var projects = FindProjects(folder, maxDepth: 4);
        // With no projects found, the fallback below gives a root with "0 projects" and no
        // children.
        if (projects.Count == 1)
        {
            // A project alone isn't wrapped in a node named for the folder one level up: the
            // project is the node, and what it contains is in it.
            var only = ProjectNodeFor(projects[0], projects);
            // The node is rebuilt so it can be expanded and given the configurations. Its kind
            // stays whatever ProjectNodeFor gave it.
            return Task.FromResult(new ProjectNode(only.Name, only.Kind)
            {
                Path = only.Path,
                Detail = only.Detail,
                Children = only.Children,
                ContentDirectory = only.ContentDirectory,
                ExcludedDirectories = only.ExcludedDirectories,
                IsExpanded = true,
                Configurations = Configurations,
            });
        }
        // GetFullPath can leave a trailing separator. Trimming it makes C:\db\ name the node "db"
        // rather than an empty string.
        var root = new ProjectNode(Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), ProjectNodeKind.Solution)
        {
            Detail = $"{projects.Count} projects",   // the folder has no solution file: keep the view a tree
        };
        root.Children = new List<ProjectNode>(projects.Select(p => ProjectNodeFor(p, projects)));
        root.IsExpanded = true;
        root.Configurations = Configurations;
        return Task.FromResult(root);
    }

    public IReadOnlyList<ProjectItemTemplate> GetItemTemplates(ProjectNode project) => ReadProject(project) is { } sql ? SqlItems.TemplatesFor(sql) : Array.Empty<ProjectItemTemplate>();

    public Task<IProjectProperties?> GetPropertiesAsync(ProjectNode project, CancellationToken cancellationToken)
        => Task.FromResult<IProjectProperties?>(ReadProject(project) is { } sql ? new SqlProjectProperties(sql) : null);

    /// The .sqlproj behind a project node, null when the node isn't one (a solution folder,
    /// anything else) or when the file can't be read.
    static SqlProject? ReadProject(ProjectNode node)
    {
        // Only an existing .sqlproj behind a Project node is read.
        if (node.Kind != ProjectNodeKind.Project || node.Path is not { } path || !SqlProject.IsProjectFile(path) || !File.Exists(path)) return null;
        try { return SqlProject.Read(path); }
        catch (Exception ex) when (IsUnreadable(ex)) { return null; }
    }

    /// Solution folders, projects and items as nested nodes: folders first, then projects, then
    /// items, each in name order.
    static List<ProjectNode> BuildChildren(IEnumerable<SolutionEntry> entries, IReadOnlyList<string> allProjects)
    {
        // Folders rank 0, projects 1, and everything else 2. Any entry that is neither a folder
        // nor a project must be a SolutionItemEntry, or the cast below throws.
        static int Rank(SolutionEntry e) => e is SolutionFolderEntry ? 0 : e is SolutionProjectEntry ? 1 : 2;
        return entries.OrderBy(Rank).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                      .Select(entry => (SolutionEntry?)entry switch
                      {
                          SolutionFolderEntry folder => new ProjectNode(folder.Name, ProjectNodeKind.Folder)
                          {
                              Children = BuildChildren(folder.Children, allProjects),
                              IsExpanded = true,
                          },
                          SolutionProjectEntry project => ProjectNodeFor(project.Path, allProjects),
                          _ => new ProjectNode(entry.Name, ProjectNodeKind.File) { Path = ((SolutionItemEntry)entry).Path },
                      })
                      .ToList();
    }

    /// A project's node: its references as children, its folder as content.
    internal static ProjectNode ProjectNodeFor(string path, IReadOnlyList<string> allProjects)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // A missing project file still gets a node, but with no content directory.
        if (!File.Exists(path))
            return new ProjectNode(name, ProjectNodeKind.Project) { Path = path, Detail = "(not found)" };

        // Folders of other projects below this one's: their scripts aren't part of this project,
        // so they're left out of its content.
        var directory = Path.GetDirectoryName(path)!;
        // Example: with C:\db\A\A.sqlproj and C:\db\A\Sub\B.sqlproj, A excludes C:\db\A\Sub. The
        // appended separator keeps a sibling such as C:\db\AB from matching, and keeps the
        // project's own folder out of the list.
        var excluded = allProjects.Select(p => Path.GetDirectoryName(p)!)
                                  .Where(d => d.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                  .ToList();
        SqlProject project;
        try { project = SqlProject.Read(path); }
        catch (Exception ex) when (IsUnreadable(ex))
        {
            // An unreadable project still shows its folder's content, minus nested projects.
            return new ProjectNode(name, ProjectNodeKind.Project) { Path = path, Detail = "(couldn't read the project file)", ContentDirectory = directory, ExcludedDirectories = excluded };
        }
        var children = new List<ProjectNode>();
        // The References node appears only when there is at least one reference.
        if (project.References.Count > 0)
            children.Add(new ProjectNode("References", ProjectNodeKind.Dependencies)
            {
                Children = project.References.Select(r => new ProjectNode(r.Name, ProjectNodeKind.Dependency) { Detail = r.Kind, Path = r.Path }).ToList(),
            });
        return new ProjectNode(name, ProjectNodeKind.Project) { Path = path, Detail = project.PlatformName, Children = children, ContentDirectory = directory, ExcludedDirectories = excluded, IsExpanded = true };
    }

    /// The .sqlproj files of a folder: its solution's, or those found up to four levels down.
    internal static List<string> ProjectsIn(string folder)
    {
        var solution = SolutionFile.Find(folder);
        // Only the .sqlproj entries of a solution are returned.
        return solution is null ? FindProjects(folder, maxDepth: 4) : SolutionProjects(solution).Where(SqlProject.IsProjectFile).ToList();
    }

    static List<string> SolutionProjects(string solution)
    {
        // An unreadable solution yields an empty list rather than an exception.
        try { return SolutionFile.Projects(SolutionFile.Read(solution)).Select(p => p.Path).ToList(); }
        catch (Exception ex) when (IsUnreadable(ex)) { return new(); }
    }

    /// Project files under a folder: this folder's first, then each subfolder's, depth first,
    /// each level in name order, down to maxDepth; build output and tool folders are skipped.
    static List<string> FindProjects(string root, int maxDepth, bool includeDotNet = false)
    {
        var projects = new List<string>();
        // A missing root yields an empty list.
        if (Directory.Exists(root)) Search(root, 0);
        return projects;

        void Search(string directory, int depth)
        {
            try
            {
                // Order buffers the whole listing before AddRange, so a folder that fails partway
                // through adds none of its files. This folder's files always come before any
                // subfolder's.
                projects.AddRange(Directory.EnumerateFiles(directory)
                    .Where(f => SqlProject.IsProjectFile(f) || (includeDotNet && IsDotNetProject(f)))
                    .Order(StringComparer.OrdinalIgnoreCase));
                // The root is depth 0, so maxDepth 4 searches the root and four levels below it.
                if (depth == maxDepth) return;
                foreach (var sub in Directory.EnumerateDirectories(directory)
                             .Where(d => !SkippedDirectories.Contains(Path.GetFileName(d)))
                             .Order(StringComparer.OrdinalIgnoreCase))
                    Search(sub, depth + 1);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    static bool IsDotNetProject(string path)
        => DotNetExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    static bool IsUnreadable(Exception ex) => ex is IOException or UnauthorizedAccessException or XmlException or InvalidDataException;
}

/// The Properties of a `.sqlproj`: the platform its scripts target, saved as the project's
/// platform and schema provider.
internal sealed class SqlProjectProperties(SqlProject project) : IProjectProperties
{
    const string PlatformKey = "platform";
    public string Title => $"{project.Name} Properties";

    /// The platforms a project can target: SQL Server once per schema provider version, the
    /// others once each.
    internal static readonly IReadOnlyList<(string Label, DatabasePlatform Platform, string? Dsp)> Targets =
    [
        ("ISO SQL", DatabasePlatform.Iso, null),
        ("PostgreSQL", DatabasePlatform.PostgreSql, null),
        ..new[] { "Sql130", "Sql140", "Sql150", "Sql160", "Sql170", "SqlAzureV12" }
            .Select(v => $"Microsoft.Data.Tools.Schema.Sql.{v}DatabaseSchemaProvider")
            .Select(dsp => (DatabasePlatforms.SqlServerVersion(dsp), DatabasePlatform.SqlServer, (string?)dsp)),
        ("MySQL", DatabasePlatform.MySql, null),
        ("MariaDB", DatabasePlatform.MariaDb, null),
        ("Oracle", DatabasePlatform.Oracle, null),
        ("SQLite", DatabasePlatform.Sqlite, null),
    ];

    public IReadOnlyList<OptionsPage> Pages { get; } =
    [
        new("Project Settings",
        [
            new ChoiceOption(PlatformKey, "Target platform", Targets.Select(t => t.Label).ToList(), null)
            {
                Description = $"The database the project's scripts are written for. SQL Server projects are also Visual Studio's; the others build and deploy in {DatabaseHost.ProductName}.",
            },
        ]),
    ];

    /// <summary>
    /// Keys other than the platform read as an empty string.
    /// </summary>
    public object? GetValue(string key) => key == PlatformKey ? Current : "";

    string Current => project.Platform switch
    {
        DatabasePlatform.SqlServer => Targets.FirstOrDefault(t => t.Dsp is not null && string.Equals(t.Dsp, project.Dsp, StringComparison.OrdinalIgnoreCase)).Label
            ?? Targets.First(t => t.Dsp == "Microsoft.Data.Tools.Schema.Sql.Sql170DatabaseSchemaProvider").Label,
        _ => DatabasePlatforms.Get(project.Platform).DisplayName,
    };

    public Task SaveAsync(IReadOnlyDictionary<string, object?> changes, CancellationToken cancellationToken)
    {
        // A label that matches no target gives the default tuple with a null Label, so nothing is
        // saved. Labels must stay unique, because the first match decides the platform and Dsp
        // written.
        if (changes.GetValueOrDefault(PlatformKey) is string label
            && Targets.FirstOrDefault(t => t.Label == label) is { Label: not null } target)
            SqlProject.SetPlatform(project.Path, target.Platform, target.Dsp);
        return Task.CompletedTask;
    }
}
