namespace TordaTia.Plugin.Cpp;

using TordaTia.Sdk;
using System.Linq;

/// <summary>
/// CMake building and running via <see cref="CMake"/>. Running builds the startup project's executable target — else
/// the active document's, else the project's first — and starts its artifact.
/// </summary>
internal sealed class CMakeBuildProvider(CMake cmake) : IBuildProvider
{
    public string Id => "cmake";
    public string DisplayName => "CMake";

    public int GetAffinity(BuildContext context)
    {
        // 0 means this provider can't build the context. The startup project (120) outranks an
        // active C/C++ or CMake file (110), which outranks anything else in a CMake folder (50).
        if (FindRoot(context) is null)
            return 0;

        // Run (and Start Debugging) builds the project the tools chose to run — the startup project — whatever document is active.
        if (CMakeProjectSystem.TargetName(context.StartupProject) is not null)
            return 120;

        var file = context.ActiveFile;
        return file is not null && (SourceExtensions.Contains(Path.GetExtension(file)) || Path.GetFileName(file).Equals(CMake.ListsFile, StringComparison.OrdinalIgnoreCase))
            ? 110
            : 50;
    }

    /// <summary>A source/header extension set: every extension the C++ plugin claims, plus <c>.c</c> and <c>.cmake</c>.</summary>
    private static readonly HashSet<string> SourceExtensions = new(
        [".c", .. CppPlugin.CppExtensions, ".cmake"],
        StringComparer.OrdinalIgnoreCase);

    public Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var root = FindRoot(context)!;
        return cmake.BuildAsync(root, Configuration(context, root), null, output, cancellationToken);
    }

    public Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var root = FindRoot(context)!;
        return cmake.CleanAsync(root, Configuration(context, root), output, cancellationToken);
    }

    /// <summary>
    /// Builds the program and runs it with the context's arguments and environment, in the context's working directory
    /// or else the program's own folder.
    /// </summary>
    public async Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var (executable, exitCode) = await BuildProgramAsync(context, output, cancellationToken);
        if (executable is null)
            return exitCode;

        output.WriteLine("");
        // Without a stated working directory the program runs in its own folder. The blank line
        // separates build output from the program's.
        return await ProcessRunner.RunAsync(executable, context.Run.ArgumentList, context.Run.WorkingDirectory ?? Path.GetDirectoryName(executable)!, context.Run.Environment, output, cancellationToken);
    }

    /// <summary>
    /// Builds the project's executable target and names its program, for Run and Debug Start.
    /// </summary>
    /// <returns>The program's path, null with the configure's or build's — or a targetless project's — failing exit code.</returns>
    internal async Task<(string? Executable, int ExitCode)> BuildProgramAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var root = FindRoot(context)!;
        var configuration = Configuration(context, root);

        // No target list yet: configure first, since the target to build is read from it.
        if (CMake.CodeModel(root, configuration) is null)
        {
            var configureCode = await cmake.ConfigureAsync(root, configuration, output, cancellationToken);
            if (configureCode is not 0)
                return (null, configureCode);
        }
        var read = CMake.CodeModel(root, configuration);
        // A configure that succeeded without leaving a reply yields no model, hence an empty list,
        // reported below as nothing to run.
        var executables = read?.Targets.Where(t => t.IsExecutable).ToList() ?? [];

        // The startup project's executable target, else the active document's, else the project's first one.
        var startup = CMakeProjectSystem.TargetName(context.StartupProject);
        // Falls through to the first executable when the startup target isn't in the list or the
        // active file is in no target's sources. Sources match by exact path, ignoring case only.
        var target = startup is not null ? executables.FirstOrDefault(t => t.Name == startup)
            : context.ActiveFile is { } file ? executables.FirstOrDefault(t => t.Sources.Contains(file, StringComparer.OrdinalIgnoreCase))
            : null;
        target ??= executables.FirstOrDefault();
        if (target is null)
        {
            output.WriteLine("Nothing to run: the project has no executable target (add_executable).");
            // A project without an executable target fails with exit code 1.
            return (null, 1);
        }

        // Build that one target, so the program the export names below is what its build step produced.
        var exitCode = await cmake.BuildAsync(root, configuration, target.Name, output, cancellationToken);
        if (exitCode is not 0)
            return (null, exitCode);

        // Re-read: a changed CMakeLists.txt's edits land in the export this last build step rewrote.
        target = CMake.CodeModel(root, configuration)?.Targets.FirstOrDefault(t => t.Name == target.Name) ?? target;
        // Takes the first existing artifact that isn't a .pdb, in the order the export lists them.
        var executable = target.Artifacts.FirstOrDefault(a => File.Exists(a) && !a.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase));
        if (executable is null)
        {
            output.WriteLine($"{target.Name} was built, but its program wasn't found ({string.Join(", ", target.Artifacts)}).");
            return (null, 1);
        }
        return (executable, 0);
    }

    /// <summary>An output parser for this context, resolving paths against the project and its build directory.</summary>
    public IBuildOutputParser? CreateOutputParser(BuildContext context)
    {
        var root = FindRoot(context);
        // No CMake project means no parser.
        return root is null ? null : new CMakeOutputParser(root, CMake.BuildDirectory(root, Configuration(context, root)));
    }

    /// <summary>The configuration the context asks for when it's one of this project's configurations, else the project's current one.</summary>
    private string Configuration(BuildContext context, string root) =>
        context.Configuration is { } named && CMake.Configurations(root).Contains(named)
            ? named
            : cmake.CurrentConfiguration(root);

    /// <summary>
    /// The built folder — the workspace folder when it holds a CMakeLists.txt, else the outermost folder with one at or
    /// above the active file, up to the workspace folder (a subfolder's own CMakeLists.txt belongs to the enclosing project).
    /// </summary>
    private static string? FindRoot(BuildContext context)
    {
        // Normalized so this root is spelled the same on every call, since CMake keys its last
        // configuration by it and derives lock keys from it.
        if (context.WorkspaceRoot is { } folder && CMake.IsProject(folder))
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        string? found = null;
        // A null active file gives a null directory, so the loop never runs and the result is
        // null.
        for (var directory = Path.GetDirectoryName(context.ActiveFile); directory is not null; directory = Path.GetDirectoryName(directory))
        {
            // Not returning here is what makes the outermost folder win.
            if (CMake.IsProject(directory))
                found = directory;
            // The walk stops after checking the workspace folder; with no workspace folder it goes
            // up to the drive root. Example: with CMakeLists.txt in W/a and W/a/b, a file in W/a/b
            // gives W/a.
            if (context.WorkspaceRoot is { } top
                && string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(top).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                break;
        }
        return found;
    }
}
