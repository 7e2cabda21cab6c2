using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Wraps the .NET SDK CLI: builds, cleans and runs .NET projects (DEV-62).
/// A solution builds on its own; a single project runs as itself. Affinity: a project
/// chosen for Run/Debug wins, then a code or project file of the .NET stack in the editor,
/// then any build target in the workspace.
/// </summary>
internal sealed partial class DotNetBuildProvider : IBuildProvider
{
    public string Id => "dotnet";

    public string DisplayName => ".NET SDK";

    private static readonly string[] ProjectExtensions = [".csproj", ".vbproj", ".fsproj"];

    /// <summary>
    /// Extensions the .NET stack works with — its fingerprint beyond the project files,
    /// which carry no code. Razor components and XAML name the runtime too; solution files,
    /// too, when the project file is not at hand.
    /// </summary>
    internal static readonly string[] SourceExtensions =
        [".cs", ".vb", ".fs", ".razor", ".xaml", ".axaml", ".csproj", ".vbproj", ".fsproj", ".sln", ".slnx", ".props", ".targets"];

    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", ".git", ".vs", "node_modules",
    };

    public int GetAffinity(BuildContext context)
    {
        // A chosen project claims 120 without checking that a build target exists, which is above
        // the 100 and 50 of the probe.
        if (context.StartupProject is { } chosen && IsProjectFile(chosen))
            return 120; // um projeto escolhido no Run/Debug manda

        var target = FindBuildTarget(context);
        if (target is null) return 0;

        // A language file is what most clearly names the runtime; without it, a build
        // target in the workspace is enough for a lower claim.
        return context.ActiveFile is { } f && SourceExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)
            ? 100
            : 50;
    }

    public Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken) =>
        WithoutIosAsync("build", context, output, cancellationToken);

    public Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken) =>
        WithoutIosAsync("clean", context, output, cancellationToken);

    /// <summary>
    /// MSBuild resolves the SDK for the OS — an iOS target fails outside macOS, and a mixed
    /// solution would fail as a whole. Build/clean, then: a mixed solution builds as a
    /// filtered solution (.slnf) with the supported projects, and the exit code is the
    /// filtered build's; iOS‑only projects are skipped with a note. Run keeps the projects
    /// full: the error stands.
    /// </summary>
    private async Task<int> WithoutIosAsync(
        string command, BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var target = FindBuildTarget(context)!;
        // Only build checks keypad problems; clean does not.
        if (command == "build") CheckKeypadApps(target, output);
        string? filter = null;

        if (!OperatingSystem.IsMacOS())
        {
            if (IsProjectFile(target) && IsIosOnly(target))
            {
                output.WriteLine($"{Path.GetFileNameWithoutExtension(target)} is an iOS project: it builds on a Mac (with Xcode), so it was skipped.");
                // Returns 0 so a skipped iOS project counts as a successful build.
                return 0;
            }
            if (SolutionFile.IsSolution(target))
            {
                var ios = IosOnlyProjects(target);
                if (ios is { Count: > 0 })
                {
                    output.WriteLine($"Skipping {string.Join(", ", ios.Select(Path.GetFileNameWithoutExtension))}: iOS projects build on a Mac (with Xcode).");
                    // When every project in the solution is iOS-only, nothing is left to build, so
                    // it reports success without running dotnet.
                    if (SolutionFile.Projects(SolutionFile.Read(target)).Count() == ios.Count) return 0;
                    filter = WriteFilter(target, ios);
                    target = filter;
                }
            }
        }

        try
        {
            var arguments = new List<string> { command, target, "-nologo" };
            arguments.AddRange(ConfigurationArguments(context));
            return await DotNetAsync(arguments.ToArray(), context, output, cancellationToken);
        }
        finally
        {
            // Deletes the whole temp folder made by CreateTempSubdirectory, even when the build
            // throws or is cancelled.
            if (filter is not null) Directory.Delete(Path.GetDirectoryName(filter)!, true);
        }
    }

    /// <summary>
    /// Before a build, reports the keypad problems of the projects (the solution's, or the
    /// single project) that declare an Android target framework (DEV-281/282).
    /// </summary>
    internal static void CheckKeypadApps(string target, IOutputPane output)
    {
        IEnumerable<string> projects;
        try
        {
            projects = SolutionFile.IsSolution(target)
                ? SolutionFile.Projects(SolutionFile.Read(target)).Select(p => p.Path).ToList()
                : [target];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
        {
            // Returning here still lets the build run; the keypad report is simply left out.
            return; // a solution the scan cannot read leaves the build to report it.
        }

        // A project counts as Android when any declared framework contains "-android", and its
        // problems are checked from its own folder.
        foreach (var project in projects.Where(p => File.Exists(p)
            && DeclaredFrameworks(p).Any(f => f.Contains("-android", StringComparison.OrdinalIgnoreCase))))
        foreach (var problem in AndroidKeypad.Check(Path.GetDirectoryName(project)!))
            output.WriteLine(AndroidKeypad.Format(problem));
    }

    /// <summary>
    /// Whether every framework the project declares is iOS.
    /// </summary>
    internal static bool IsIosOnly(string project)
    {
        var frameworks = DeclaredFrameworks(project);
        // An empty list is not iOS-only, so a project that cannot be read or declares only $(…)
        // frameworks is never skipped.
        return frameworks is { Count: > 0 } && frameworks.All(f => f.Contains("-ios", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The solution's projects that are iOS‑only (read defensively — a solution the scan
    /// cannot read just loses the skip, and the build decides).
    /// </summary>
    private static List<string>? IosOnlyProjects(string solution)
    {
        try
        {
            return SolutionFile.Projects(SolutionFile.Read(solution))
                .Select(p => p.Path)
                .Where(p => File.Exists(p) && IsIosOnly(p))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
        {
            return [];
        }
    }

    /// <summary>
    /// The supported projects' filtered solution (.slnf) in the temp folder — its project
    /// paths are relative to the solution's folder, and it names the solution by its full
    /// path.
    /// </summary>
    internal static string WriteFilter(string solution, IReadOnlyCollection<string> without)
    {
        var folder = Path.GetDirectoryName(solution)!;
        // The comparison ignores case, so paths from IosOnlyProjects match the solution's paths
        // even when their casing differs.
        var keep = SolutionFile.Projects(SolutionFile.Read(solution))
            .Select(p => p.Path)
            .Where(p => !without.Contains(p, StringComparer.OrdinalIgnoreCase))
            .Select(p => Path.GetRelativePath(folder, p))
            .ToList();
        var filter = new JsonObject
        {
            ["solution"] = new JsonObject
            {
                ["path"] = solution,
                ["projects"] = new JsonArray([.. keep.Select(p => (JsonNode)p)]),
            },
        };
        var file = Path.Combine(Directory.CreateTempSubdirectory("tordatia-filter-").FullName,
            Path.GetFileNameWithoutExtension(solution) + ".slnf");
        File.WriteAllText(file, filter.ToJsonString());
        return file;
    }

    public Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        // A project chosen in the Run/Debug Properties dialog wins over the probe.
        var project = context.StartupProject is { } chosen && IsProjectFile(chosen) && File.Exists(chosen)
            ? chosen
            : FindStartupProject(context);
        if (project is null)
        {
            output.WriteLine("No runnable project found (an ASP.NET Core or worker project, or one with <OutputType>Exe</OutputType> or WinExe).");
            return Task.FromResult(1);
        }

        var arguments = context.Run.ArgumentList;
        // (DEV-84): when the project's single-targeted, the SDK's own resolution is right and
        // stays out of the command. Multi-targeted projects (MAUI) get a concrete TFM.
        var framework = Framework(context, project);
        string[] frameworkArguments = framework is not null ? ["-f", framework] : [];
        // "--" separates the program's own arguments from those of dotnet run.
        string[] passthrough = arguments.Count > 0 ? ["--", .. arguments] : [];
        return ProcessRunner.RunAsync(
            "dotnet",
            ["run", "--project", project, .. frameworkArguments, .. ConfigurationArguments(context), .. passthrough],
            context.Run.WorkingDirectory ?? context.WorkspaceRoot ?? Path.GetDirectoryName(context.ActiveFile),
            context.Run.Environment, output, cancellationToken);
    }

    /// <summary>
    /// Configuration and Platform as the SDK wants them. The common "Any CPU" is no
    /// platform at all — single-project apps reject an explicit Platform=AnyCPU back.
    /// Platform-less configuration names ("MyStaging") go as the name alone.
    /// </summary>
    internal static string[] ConfigurationArguments(BuildContext context)
    {
        var configuration = context.Configuration;
        if (configuration is not { Length: > 0 }) return [];

        // Split into at most two parts, so anything after the first '|' is the platform.
        // "Release|x64" gives -c Release -p:Platform=x64, "Debug|Any CPU" gives -c Debug, and
        // "MyStaging" gives -c MyStaging.
        var parts = configuration.Split('|', 2);
        if (parts.Length == 2 && !parts[1].Replace(" ", "").Equals("AnyCPU", StringComparison.OrdinalIgnoreCase))
            return ["-c", parts[0], "-p:Platform=" + parts[1]];
        return ["-c", parts[0]];
    }

    /// <summary>The output parser for MSBuild/compiler diagnostics and Run stack traces.</summary>
    public IBuildOutputParser CreateOutputParser(BuildContext context) =>
        new MsBuildOutputParser(context.WorkspaceRoot ?? Path.GetDirectoryName(context.ActiveFile));

    private static Task<int> DotNetAsync(string[] arguments, BuildContext context, IOutputPane output, CancellationToken cancellationToken) =>
        ProcessRunner.RunAsync(
            "dotnet", arguments, context.WorkspaceRoot ?? Path.GetDirectoryName(context.ActiveFile), output, cancellationToken);

    /// <summary>
    /// What a build of this context acts on: prefers the solution over a single project
    /// (solutions orchestrate the project build orders), then the project owning the active
    /// file, then the first project in the workspace.
    /// </summary>
    private static string? FindBuildTarget(BuildContext context)
    {
        if (context.WorkspaceRoot is { } root && Directory.Exists(root))
        {
            // .slnx orders after .sln by name, so a workspace mid-migration builds the .sln.
            var solution = Directory.EnumerateFiles(root)
                .Where(f => f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
                .Order()
                .FirstOrDefault();
            if (solution is not null) return solution;
        }

        if (context.ActiveFile is { } file && FindOwningProject(file) is { } owning)
            return owning;

        return context.WorkspaceRoot is { } scanRoot && Directory.Exists(scanRoot)
            ? FindProjects(scanRoot).FirstOrDefault()
            : null;
    }

    /// <summary>
    /// What a Run should execute: one whose output is a runnable program — web and worker
    /// projects and <c>OutputType</c> Exe/WinExe. Prefers the project containing the active
    /// file, then the first runnable project in the workspace.
    /// </summary>
    internal static string? FindStartupProject(BuildContext context)
    {
        if (context.ActiveFile is { } file && FindOwningProject(file) is { } owning && IsExecutable(owning))
            return owning;

        return context.WorkspaceRoot is { } root && Directory.Exists(root)
            ? FindProjects(root).FirstOrDefault(IsExecutable)
            : null;
    }

    private static string? FindOwningProject(string file)
    {
        if (ProjectExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
            return file;

        // Walks up to the filesystem root. In a folder with several project files, the first one
        // GetFiles returns wins.
        for (var directory = Path.GetDirectoryName(file); directory is not null; directory = Path.GetDirectoryName(directory))
            if (TryGetFiles(directory).FirstOrDefault(IsProjectFile) is { } project)
                return project;

        return null;
    }

    /// <summary>
    /// Up to <paramref name="maxDepth"/> levels below the root (root counts as 0, so 4 covers
    /// the deepest layout in practice): <c>src/Cat/Apps.Maui.Android/Cat.Apps.Maui.Android.csproj</c>
    /// sits at depth 3.
    /// </summary>
    internal static List<string> FindProjects(string root, int maxDepth = 4)
    {
        var projects = new List<string>();

        void Collect(string directory, int depth)
        {
            // Depth first: a folder's own projects, sorted, come before those of its subfolders,
            // so a parent project precedes nested ones.
            projects.AddRange(TryGetFiles(directory).Where(IsProjectFile).Order());
            if (depth == maxDepth) return;

            string[] subdirectories;
            try { subdirectories = Directory.GetDirectories(directory); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }

            // Skipped names match at every depth, ignoring case; an unreadable folder just ends
            // that branch.
            foreach (var subdirectory in subdirectories.Where(d => !SkippedDirectories.Contains(Path.GetFileName(d))).Order())
                Collect(subdirectory, depth + 1);
        }

        Collect(root, 0);
        return projects;
    }

    private static string[] TryGetFiles(string directory)
    {
        try { return Directory.GetFiles(directory); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// The project's declared target frameworks — element text (<c>TargetFramework</c>/
    /// <c>TargetFrameworks</c>, multi-targeting split on <c>;</c>). MSBuild property
    /// references (<c>$(…)</c>) stay out. A project that cannot be read declares nothing.
    /// </summary>
    internal static List<string> DeclaredFrameworks(string project)
    {
        string text;
        try { text = File.ReadAllText(project); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }

        // Matches both TargetFramework and TargetFrameworks, including conditioned elements, and
        // case-sensitively. "net10.0; net10.0-android" yields two entries; duplicates across
        // elements collapse.
        return TargetFrameworkElement().Matches(text).SelectMany(m => m.Groups[1].Value
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(f => !f.StartsWith("$(", StringComparison.Ordinal))
            .Distinct().ToList();
    }

    /// <summary>The framework the command acts on: the per-user choice (DEV-75) or, for a multi-targeted project, its first runnable one (DEV-84); single-targeted projects leave it to the SDK.</summary>
    internal static string? Framework(BuildContext context, string project)
    {
        if (context.TargetFramework is { } chosen) return chosen;
        var declared = DeclaredFrameworks(project);
        // A null result leaves -f out, so the SDK resolves a single-targeted project itself.
        return declared.Count > 1
            ? DotNetProjectSystem.RunnableFrameworks(declared, null, null).FirstOrDefault()
            : null;
    }

    [GeneratedRegex("<TargetFrameworks?\\b[^>]*>([^<]+)</TargetFrameworks?>")]
    private static partial Regex TargetFrameworkElement();

    internal static bool IsProjectFile(string path) =>
        ProjectExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The workspace's apps, as the build finds them: executable projects that <paramref name="targets"/> takes.</summary>
    internal static List<string> FindApps(string? root, Func<string, bool> targets) =>
        root is not null && Directory.Exists(root) ? FindProjects(root).Where(p => targets(p) && IsExecutable(p)).ToList() : [];

    /// <summary>The app to publish: the only one, or the one the user chooses (null when the choice is cancelled).</summary>
    internal static async Task<string?> ChooseAppAsync(IPluginContext context, IReadOnlyList<string> apps)
    {
        if (apps.Count == 1) return apps[0];
        var choice = await context.Shell.ChooseAsync(
            "App to publish",
            apps.Select(a => new ChoiceItem(Path.GetFileNameWithoutExtension(a),
                Path.GetRelativePath(context.Workspace.RootPath!, a))).ToList());
        return choice is null ? null : apps[choice.Value];
    }

    internal static bool IsExecutable(string project)
    {
        try
        {
            var text = File.ReadAllText(project);
            // && binds tighter than ||: an explicit Exe/WinExe always counts, and a Web, Worker or
            // BlazorWebAssembly SDK counts unless OutputType says Library.
            return OutputTypeExe().IsMatch(text)
                || ExecutableSdk().IsMatch(text) && !OutputTypeLibrary().IsMatch(text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    [GeneratedRegex("<OutputType>\\s*(Win)?Exe\\s*</OutputType>", RegexOptions.IgnoreCase)]
    private static partial Regex OutputTypeExe();

    [GeneratedRegex("<OutputType>\\s*Library\\s*</OutputType>", RegexOptions.IgnoreCase)]
    private static partial Regex OutputTypeLibrary();

    /// <summary>
    /// The optional "/…" part accepts an SDK reference that carries a version.
    /// </summary>
    [GeneratedRegex("Sdk\\s*=\\s*\"Microsoft\\.NET\\.Sdk\\.(Web|Worker|BlazorWebAssembly)(/[^\"]*)?\"", RegexOptions.IgnoreCase)]
    private static partial Regex ExecutableSdk();
}
