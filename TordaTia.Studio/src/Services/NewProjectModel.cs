using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>
/// A node of the category tree the New Project dialog shows: the short label that's displayed and the full
/// path it's keyed on.
/// </summary>
internal sealed record ProjectCategory(string Name, string Path, IReadOnlyList<ProjectCategory> Children);

/// <summary>
/// What the New Project dialog is asking for, kept separate from the dialog itself so the validation it does
/// is testable on its own.
/// </summary>
internal static class NewProjectModel
{
    /// <summary>
    /// Old top-level category names and their current names. A path is renamed only when it equals
    /// the old name or starts with it followed by "/", and the first match wins.
    /// </summary>
    private static readonly (string From, string To)[] Renamed =
    [
        ("Visual C#", "C#"),
        ("Visual C++", "C++"),
    ];

    /// <summary>
    /// The categories the New Project dialog's tree is built from, with "Other" after the rest.
    /// </summary>
    public static List<ProjectCategory> Categories(IEnumerable<ProjectTemplate> templates)
    {
        // Many templates share a category, and Distinct keeps each path once so Build doesn't make
        // duplicate nodes.
        var paths = templates.Select(PathOf).Distinct().ToList();
        // OrderBy puts false before true and is a stable sort, so every other top-level category
        // keeps its first-seen order. Only a top-level "Other" moves, not a nested one.
        return Build("", paths).OrderBy(c => c.Name == "Other").ToList();
    }

    /// <summary>
    /// The full path a template's category sits at in the tree, so that two languages each having their own
    /// "JavaScript - React" (every language has its own templates) doesn't put them in the same category.
    /// Paths are written where the template is written, as the language the team that wrote the template
    /// names it.
    /// </summary>
    public static string PathOf(ProjectTemplate template)
        => CurrentName(template.Category.Trim('/'));

    /// <summary>
    /// The name a category path is displayed and searched as today, across both sides of a renamed top-level
    /// category. Every component in a path stands for the deeper ones, so renaming one member of a path has
    /// to rename the rest.
    /// </summary>
    public static string CurrentName(string path)
    {
        foreach (var (from, to) in Renamed)
        {
            if (path == from)
            {
                return to;
            }

            // The trailing "/" keeps a component that merely begins with the old name, such as
            // "Visual C#X", from being renamed.
            if (path.StartsWith(from + "/", StringComparison.Ordinal))
            {
                // For example, "Visual C++/Console" becomes "C++/Console".
                return to + path[from.Length..];
            }
        }

        return path;
    }

    /// <summary>The templates in one category, in template order, the category's own before its subcategories'.</summary>
    public static List<ProjectTemplate> TemplatesIn(IEnumerable<ProjectTemplate> templates, string categoryPath)
        => templates
            .Where(t => PathOf(t) == categoryPath || PathOf(t).StartsWith(categoryPath + "/", StringComparison.Ordinal))
            .OrderBy(t => PathOf(t) == categoryPath ? 0 : 1)
            .ThenBy(t => t.Order)
            .ToList();

    /// <summary>
    /// A name that isn't in use, the default name with the lowest number that finds a folder free in the
    /// location after it, so the project being named is findable without changing it.
    /// </summary>
    public static string SuggestName(string defaultName, string location)
    {
        // Numbering starts at 1, so a default name of "App" gives "App1" first.
        for (var n = 1; ; n++)
        {
            var name = defaultName + n;
            // With no fully qualified location there's nothing to look in, so the first number is
            // returned unchecked. Only folders count here; a file with the same name is left for
            // Validate to report.
            if (!Path.IsPathFullyQualified(location) || !Directory.Exists(Path.Combine(location, name)))
            {
                return name;
            }
        }
    }

    /// <summary>What choosing the template and names gives to copy.</summary>
    public static ProjectTemplateRequest Request(
        ProjectTemplate template, string name, string location, string solutionName, bool createSolutionDirectory,
        string? solutionFile = null)
    {
        // Trimmed here as Validate does, so the folders it checks are the ones that get created.
        name = name.Trim();
        location = location.Trim();
        // Adding to an existing solution: the project goes under the location, and the solution's
        // name and folder come from the file.
        if (solutionFile is not null)
        {
            return new ProjectTemplateRequest(name, Path.Combine(location, name), Path.GetFileNameWithoutExtension(solutionFile), Path.GetDirectoryName(solutionFile)!)
            {
                SolutionFile = solutionFile,
            };
        }

        // Without a solution, the solution name is null and the solution folder is the project
        // folder.
        if (!template.UsesSolution)
        {
            var folder = Path.Combine(location, name);
            return new ProjectTemplateRequest(name, folder, null, folder);
        }

        // A blank solution name falls back to the project name.
        solutionName = solutionName.Trim().Length > 0 ? solutionName.Trim() : name;
        // Example: location "C:\src", name "App1", solution "Sol". With a solution folder this
        // gives "C:\src\Sol\App1"; without one, both folders are "C:\src\App1".
        var solutionDirectory = Path.Combine(location, createSolutionDirectory ? solutionName : name);
        var projectDirectory = createSolutionDirectory ? Path.Combine(solutionDirectory, name) : solutionDirectory;
        return new ProjectTemplateRequest(name, projectDirectory, solutionName, solutionDirectory);
    }

    /// <summary>The problem with what the dialog has, or null when there isn't one.</summary>
    public static string? Validate(
        ProjectTemplate? template, string name, string location, string solutionName, bool createSolutionDirectory,
        string? solutionFile = null)
    {
        if (template is null)
        {
            return "Choose a template.";
        }

        name = name.Trim();
        if (name.Length == 0)
        {
            return "Enter a name for the project.";
        }

        if (!IsValidName(name))
        {
            return $"'{name}' can't be a folder name: it can't contain {string.Join(" ", InvalidNameCharacters)} or be '.' or '..'.";
        }

        // The solution name only becomes a folder when a solution directory is created. It may be
        // blank because Request then uses the project name.
        if (template.UsesSolution && createSolutionDirectory)
        {
            var solutionNameText = solutionName.Trim();
            if (solutionNameText is { Length: > 0 } && !IsValidName(solutionNameText))
            {
                return $"'{solutionNameText}' can't be a folder name.";
            }
        }

        location = location.Trim();
        // Checked before Request, since combining a relative location would test folders relative
        // to the working directory.
        if (location.Length == 0 || !Path.IsPathFullyQualified(location))
        {
            return "Enter the full path of the folder to create the project in.";
        }

        var request = Request(template, name, location, solutionName, createSolutionDirectory, solutionFile);
        // An existing solution's folder is expected to exist, so only the project folder is
        // checked.
        var taken = solutionFile is not null
            ? [request.ProjectDirectory]
            : new[] { request.SolutionDirectory, request.ProjectDirectory }.Distinct();
        foreach (var folder in taken)
        {
            if (File.Exists(folder))
            {
                return $"There's a file named {Path.GetFileName(folder)} in {Path.GetDirectoryName(folder)}.";
            }

            // An existing empty folder is accepted.
            if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            {
                return $"The folder {folder} already exists and isn't empty. Choose another name or location.";
            }
        }

        return null;
    }

    /// <summary>
    /// Listed explicitly because Path.GetInvalidFileNameChars differs by OS. On Unix it gives only
    /// '/' and '\0', and this list keeps names portable to Windows.
    /// </summary>
    private static readonly char[] InvalidNameCharacters = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// Windows drops trailing dots and spaces from folder names, so those are rejected too.
    /// </summary>
    private static bool IsValidName(string name)
        => name != "." && name != ".." && name.IndexOfAny(InvalidNameCharacters) < 0 &&
           name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.EndsWith('.') && !name.EndsWith(' ');

    /// <summary>The tree described by full path, each node's children ordered the way templates were.</summary>
    internal static List<ProjectCategory> Build(string parent, List<string> paths)
    {
        // At the top level the prefix is empty. With paths "C#/Web" and "C#/Desktop", parent ""
        // gives one node "C#" whose children are "Web" and "Desktop". The length test stops the
        // parent from being its own child.
        var prefix = parent.Length == 0 ? "" : parent + "/";
        return paths
            .Where(p => p.StartsWith(prefix, StringComparison.Ordinal) && p.Length > prefix.Length)
            .Select(p => p[prefix.Length..].Split('/')[0])
            .Distinct()
            .Select(name => new ProjectCategory(name, prefix + name, Build(prefix + name, paths)))
            .ToList();
    }

    /// <summary>
    /// A category's path and every one a template is filed under, the ones to search when it's searched, so
    /// a category full of categories isn't empty because its templates are filed one level down.
    /// </summary>
    public static List<string> CategoryPaths(IEnumerable<ProjectTemplate> templates)
        => AllPaths(Categories(templates)).ToList();

    /// <summary>Each category's path followed by those of its descendants, depth first.</summary>
    internal static IEnumerable<string> AllPaths(IEnumerable<ProjectCategory> categories)
        => categories.SelectMany(static c => new[] { c.Path }.Concat(AllPaths(c.Children)));

    /// <summary>
    /// The language a headless New Project run is filed under, the one whose markers the folder has.
    /// </summary>
    public static string? GuessCategory(string folder, IReadOnlyList<string> categories)
    {
        // MaxRecursionDepth 1 looks in the folder and its direct subfolders only.
        // IgnoreInaccessible stops unreadable folders from throwing.
        bool Any(params string[] patterns) => patterns.Any(p => Directory.EnumerateFiles(folder, p, new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 1,
            IgnoreInaccessible = true,
        }).Any());

        // The first match wins. A folder with both tsconfig.json and package.json is TypeScript,
        // and one with a .sqlproj is Database even if it also has C# files.
        var guess = Any("*.sqlproj") ? "Database"
            : Any("*.sln", "*.slnx", "*.csproj") ? "C#"
            : Any("pom.xml", "build.gradle", "build.gradle.kts") ? "Java"
            : Any("tsconfig.json") ? "TypeScript"
            : Any("package.json") ? "JavaScript"
            : Any("pyproject.toml", "requirements.txt", "setup.py", "*.py") ? "Python"
            : null;
        // A guess that isn't among the offered categories falls back to the first one, or to null
        // when there are none.
        return guess is not null && categories.Contains(guess) ? guess : categories.FirstOrDefault();
    }

    /// <summary>
    /// Where a new project is suggested when there's no remembered location yet: the folder each OS keeps
    /// code in, <c>~/source/repos</c> on Windows and a <c>Projects</c> folder under the user's folder
    /// elsewhere, and nowhere at all under the sandbox.
    /// </summary>
    public static string DefaultLocation() => DefaultLocation(AppSandbox.IsActive);

    /// <summary>
    /// Where the New Project box says the new project will be created when it opens: the remembered location
    /// where there's one, because having created a project once is reason to suppose a second one goes
    /// alongside it, and that is what <see cref="SuggestName"/> already puts the new folder's name there for.
    /// Except under the sandbox, where a remembered location inside the home gives the default instead.
    /// </summary>
    public static string StartLocation(string? remembered)
        => StartLocation(remembered, AppSandbox.IsActive,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>
    /// The same rule against whatever the caller claims the sandbox and the home are, so the tests needn't
    /// set environment variables a running process can't unset.
    /// </summary>
    public static string StartLocation(string? remembered, bool sandboxed, string home)
        => string.IsNullOrEmpty(remembered)
           || (sandboxed && home.Length > 0 && Path.GetFullPath(remembered).StartsWith(
                   $"{Path.TrimEndingDirectorySeparator(Path.GetFullPath(home))}{Path.DirectorySeparatorChar}",
                   StringComparison.Ordinal))
            ? DefaultLocation(sandboxed)
            : remembered;

    /// <summary>As <see cref="DefaultLocation()"/>, for the tests that show both cases.</summary>
    public static string DefaultLocation(bool sandboxed)
        => sandboxed
            ? ""
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                OperatingSystem.IsWindows() ? "source" : "Projects",
                OperatingSystem.IsWindows() ? "repos" : "");
}
