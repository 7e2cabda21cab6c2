using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>
/// Build provider for Node.js.
///
/// When the workspace has a <c>package.json</c>, "Build" runs its <c>build</c> script. A TypeScript
/// project without one is compiled with <c>tsc -b</c>. "Run" runs the project's dev server script,
/// then <c>start</c>, then its <c>main</c> entry point. Loose scripts are checked or run by node
/// directly, so the provider handles a single file as well as a project.
/// </summary>
internal sealed class NodeBuildProvider : IBuildProvider
{
    private readonly NodeVersions versions;

    /// <summary>Extensions of files node runs itself.</summary>
    internal static readonly string[] ScriptExtensions = [".js", ".mjs", ".cjs", ".ts", ".mts", ".cts"];
    private static readonly string[] SourceExtensions = [.. ScriptExtensions, ".jsx", ".tsx"];

    public NodeBuildProvider(NodeVersions versions) => this.versions = versions;

    public string Id => "node";
    public string DisplayName => "Node.js";

    /// <summary>
    /// 120 for a package.json startup project, 110 for a source file inside a package, 100 for a
    /// loose script, 50 for a package with no source file open. A loose .jsx or .tsx file gets 0
    /// because node doesn't run those.
    /// </summary>
    public int GetAffinity(BuildContext context)
    {
        if (IsPackageJson(context.StartupProject))
        {
            return 120;
        }

        NodePackage? package = FindPackage(context);
        string? active = context.ActiveFile;

        if (active is not null && HasExtension(active, SourceExtensions))
        {
            // A folder's project wins; open an individual package's file and it belongs with that package.
            return package is not null ? 110 : HasExtension(active, ScriptExtensions) ? 100 : 0;
        }

        return package is not null ? 50 : 0;
    }

    public async Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        NodePackage? package = FindPackage(context);
        if (package is not null)
        {
            if (package.Scripts.Any(s => s.Key == "build"))
            {
                return await RunScriptAsync(context, package, "build", [], output, cancellationToken);
            }

            // TypeScript without a build script: compile it, preferring the project's own tsc.
            if (File.Exists(Path.Combine(package.Directory, "tsconfig.json")))
            {
                // Lookup order is the project's node_modules/.bin, then the tsc found for the
                // current Node version, then the bare name.
                string? tsc = NodeTools.FindIn(Path.Combine(package.Directory, "node_modules", ".bin"), "tsc")
                    ?? NodeTools.Find("tsc", versions.Current)
                    ?? "tsc";
                return await ProcessRunner.RunAsync(
                    tsc, new[] { "-b" }, package.Directory,
                    NodeTools.Environment(versions.Current),
                    output, cancellationToken);
            }

            // Returns 0 so that a package with nothing to build doesn't count as a failed build.
            output.WriteLine("Nothing to build: " + Name(package) + " has no build script and no tsconfig.json.");
            return 0;
        }

        // --check only parses the script, so Build never executes it.
        string active = context.ActiveFile!; // GetAffinity guarantees one for a source file
        return await ProcessRunner.RunAsync(
            versions.Command, ["--check", active],
            Path.GetDirectoryName(active), NodeTools.Environment(versions.Current),
            output, cancellationToken);
    }

    public async Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        NodePackage? package = FindPackage(context);

        // A web project runs by starting its dev server; the IDE opens it once it's up.
        if (package?.DevServerScript is { } devServer)
        {
            return await RunScriptAsync(context, package, devServer,
                context.Run.ArgumentList, output, cancellationToken, context.Run.Environment);
        }

        // This branch is left empty on purpose: it skips the open-file branch so that start or
        // main below decide what runs.
        if (context.StartupProject is not null && IsPackageJson(context.StartupProject))
        {
            // With a package.json at the root, it - not whatever file is open - decides what runs.
        }
        else if (context.ActiveFile is { } active && HasExtension(active, ScriptExtensions))
        {
            // The configured working directory wins, then the package's folder, then the script's
            // own folder.
            string workingDirectory = context.Run.WorkingDirectory ?? package?.Directory ?? Path.GetDirectoryName(active)!;
            return await ProcessRunner.RunAsync(versions.Command, [active, .. context.Run.ArgumentList],
                workingDirectory, NodeTools.Environment(versions.Current, context.Run.Environment), output, cancellationToken);
        }

        if (package is null)
        {
            output.WriteLine("Nothing to run: open a JavaScript or TypeScript file, or a folder with a package.json.");
            // Run returns 1 when there's nothing to run, unlike Build and Clean, which return 0.
            return 1;
        }

        if (package.Scripts.Any(s => s.Key == "start"))
        {
            return await RunScriptAsync(context, package, "start", context.Run.ArgumentList, output, cancellationToken,
                context.Run.Environment);
        }

        if (package.Main is { } main)
        {
            return await ProcessRunner.RunAsync(
                versions.Command, [Path.Combine(package.Directory, main), .. context.Run.ArgumentList],
                context.Run.WorkingDirectory ?? package.Directory,
                NodeTools.Environment(versions.Current, context.Run.Environment),
                output, cancellationToken);
        }

        output.WriteLine($"Nothing to run: {Name(package)} has no start script and no main. Add one, open a script to run it, or run another script with Tools › Node.js › Run Script.");
        return 1;
    }

    public async Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        NodePackage? package = FindPackage(context);
        if (package is not null && package.Scripts.Any(s => s.Key == "clean"))
        {
            return await RunScriptAsync(context, package, "clean", [], output, cancellationToken);
        }

        output.WriteLine("Nothing to clean: package.json has no clean script.");
        return 0;
    }

    public IBuildOutputParser CreateOutputParser(BuildContext context)
    {
        // tsc (and eslint's default formatter) give paths relative to the project, not to the root.
        string? directory = FindPackage(context)?.Directory
            ?? context.WorkspaceRoot ?? Path.GetDirectoryName(context.ActiveFile)!;

        return new TypeScriptOutputParser(directory, context.WorkspaceRoot);
    }

    /// <summary>
    /// Returns -1 when the package manager can't be found, before any script's own exit code
    /// exists.
    /// </summary>
    private async Task<int> RunScriptAsync(BuildContext context, NodePackage package, string script,
        IReadOnlyList<string> arguments, IOutputPane output, CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        string manager = NodePackage.PackageManagerFor(package, context.WorkspaceRoot);
        string? executable = NodeTools.Find(manager, versions.Current);
        if (executable is null)
        {
            output.WriteLine($"{manager} wasn't found. {NodeTools.InstallHint(manager)}");
            return -1;
        }

        // The configured working directory applies only to "start". build, clean and the dev
        // server script always run in the package's folder.
        return await ProcessRunner.RunAsync(
            executable, NodeTools.RunScriptArguments(manager, script, arguments),
            context.Run.WorkingDirectory is { } cwd && script == "start" ? cwd : package.Directory,
            NodeTools.Environment(versions.Current, environment),
            output, cancellationToken);
    }

    /// <summary>
    /// Finds a project a build of this workspace compiles against: one at the project root, else
    /// the nearest one above the file being built, else the workspace's own package.json.
    /// </summary>
    internal static NodePackage? FindPackage(BuildContext context)
    {
        // An unreadable or malformed startup package.json falls through to the search below
        // instead of ending it.
        if (IsPackageJson(context.StartupProject))
        {
            if (Read(context.StartupProject!) is { } package)
            {
                return package;
            }
        }

        // File paths from the IDE aren't canonical: they can carry forward slashes or a plain drive
        // letter, which defeats the equality checks below and quietly picks up a package.json above
        // the workspace being opened.
        string? root = context.WorkspaceRoot is { } r
            ? Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar)
            : null;

        // An open script wins over a package.json at the root of the workspace - but not one in an
        // installed library: that's somebody else's project, and the workspace decides what it runs.
        string? active = context.ActiveFile;
        if (active is not null)
        {
            // Walks up from the file's folder and returns the first readable package.json. The
            // walk stops at a node_modules folder or at the root. If the file isn't under the
            // root, the walk only ends at the filesystem root.
            for (string? directory = Path.GetDirectoryName(Path.GetFullPath(active));
                directory is not null;
                directory = Path.GetDirectoryName(directory))
            {
                // Reaching a node_modules folder ends the walk without reading anything above it;
                // only the root's own package.json is still tried below.
                if (Path.GetFileName(directory) == "node_modules")
                {
                    break;
                }

                if (Read(Path.Combine(directory, "package.json")) is { } package)
                {
                    return package;
                }

                // The root check comes after the read, so the root's own package.json is found
                // inside the loop.
                if (root is null || string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
        }

        return root is null ? null : Read(Path.Combine(root, "package.json"));
    }

    /// <summary>
    /// Returns null for a missing file, an I/O or access error, or malformed JSON. Any other
    /// exception propagates.
    /// </summary>
    private static NodePackage? Read(string path)
    {
        try
        {
            return File.Exists(path) ? NodePackage.Read(path) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches by file name, case-insensitively. A null path is never a package.json.
    /// </summary>
    internal static bool IsPackageJson(string? path)
        => path is not null && Path.GetFileName(path).Equals("package.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GetExtension includes the dot and is empty for a path without one, so such a path never
    /// matches.
    /// </summary>
    internal static bool HasExtension(string path, string[] extensions)
        => extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static string Name(NodePackage package) => package.Name ?? Path.GetFileName(package.Directory);
}
