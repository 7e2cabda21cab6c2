using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

internal sealed partial class GradleBuildProvider(IPluginSettings settings) : IBuildProvider
{
    private static readonly string[] SourceExtensions = [".java", ".kt", ".kts", ".gradle", ".groovy"];

    private readonly IPluginSettings _settings = settings;

    public string Id => "gradle";

    public string DisplayName => "Gradle";

    /// <summary>
    /// Scores 120 when the startup project is an existing Gradle build file, and 110 when a build
    /// root is found and the active file has one of the source or build extensions. A root alone
    /// scores 50, and no root scores 0.
    /// </summary>
    public int GetAffinity(BuildContext context)
    {
        if (StartupModule(context) is not null)
        {
            return 120;
        }

        if (FindRoot(context) is null)
        {
            return 0;
        }

        string? activeFile = context.ActiveFile;
        return activeFile is not null
            && SourceExtensions.Contains(Path.GetExtension(activeFile), StringComparer.OrdinalIgnoreCase)
                ? 110
                : 50;
    }

    public Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
        => RunGradleAsync(context, ["assemble"], output, cancellationToken);

    public Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
        => RunGradleAsync(context, ["clean"], output, cancellationToken);

    public Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        GradleModule? module = RunModule(context, output);
        if (module is null)
        {
            return Task.FromResult(1);
        }

        // The application's own run task: `:app:run`, or plain `run` at the root.
        string[] tasks = [module.Path == ":" ? "run" : module.Path + ":run"];
        // The whole argument string goes in as one --args= element, and it is added only when
        // non-empty.
        if (context.Run.Arguments.Length > 0)
        {
            tasks = [.. tasks, "--args=" + context.Run.Arguments];
        }

        if (context.Run.WorkingDirectory is not null)
        {
            // `run` starts the JVM in the module directory; the setting can't be forwarded without touching the build.
            output.WriteLine(
                "Note: Gradle's run task starts the program in " + module.Directory
                + "; set workingDir in its build file to change that. The working directory in Run Settings isn't used.");
        }

        IReadOnlyDictionary<string, string> environment = context.Run.Environment;
        // Only a module with a build file gets its environment adjusted; otherwise the run
        // settings' environment is passed unchanged.
        if (module.BuildFile is string buildFile)
        {
            environment = WebViewJdk.Environment(buildFile, environment, _settings, output);
        }

        return RunGradleAsync(context, tasks, output, cancellationToken, environment);
    }

    /// <summary>
    /// The startup build file comes first. Otherwise the deepest module holding the active file is
    /// used, or the root when there is no active file. If the choice isn't an application, the
    /// first application in root-then-modules order replaces it. Null means a message below was
    /// written.
    /// </summary>
    internal static GradleModule? RunModule(BuildContext context, IOutputPane output)
    {
        if (FindRoot(context) is not { } buildRoot)
        {
            output.WriteLine(NoBuildRoot);
            return null;
        }

        (string _, GradleModule root, IReadOnlyList<GradleModule> modules) = GradleBuild.Read(buildRoot);
        List<GradleModule> all = [root, .. modules];

        // The project the user explicitly chose wins.
        string? startup = StartupModule(context);
        GradleModule? module;
        if (startup is null)
        {
            // Otherwise the module the active file lives in, falling back to an
            // application somewhere in the build or to the root itself.
            string? activeFile = context.ActiveFile;
            // The trailing separator keeps /w/app from matching a file in /w/app2. With modules
            // /w/app and /w/app/lib, a file under /w/app/lib/src picks /w/app/lib for its longer
            // directory. No match gives null, which falls through to the application search.
            module = activeFile is null
                ? root
                : all
                    .Where(m => activeFile.StartsWith(
                        m.Directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    .MaxBy(m => m.Directory.Length);
        }
        else
        {
            module = all.FirstOrDefault(m => Same(m.BuildFile, startup));
        }

        if (module is null || !module.IsApplication)
        {
            module = all.FirstOrDefault(m => m.IsApplication);
        }

        if (module is null)
        {
            output.WriteLine(
                "Nothing to run: no project in this build applies the 'application' plugin (with a mainClass). Add it, or run a class from a single-file folder.");
        }

        return module;
    }

    public IBuildOutputParser CreateOutputParser(BuildContext context) => new GradleOutputParser(FindRoot(context));

    private const string NoBuildRoot = "No Gradle build root was found: there is no settings file above the active file, and the workspace isn't a Gradle build.";

    /// <summary>
    /// Returns -1 when no build root is found or no Gradle is available, otherwise the process
    /// result; Gradle always runs in the build root.
    /// </summary>
    internal async Task<int> RunGradleAsync(BuildContext context, string[] tasks, IOutputPane output, CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        string? root = FindRoot(context);
        if (root is null)
        {
            output.WriteLine(NoBuildRoot);
            return -1;
        }

        string? gradle = await EnsureGradleAsync(root, output, cancellationToken);
        if (gradle is null)
        {
            return -1;
        }

        // Block progress output instead of \r-updated lines, so it renders in the pane.
        return await ProcessRunner.RunAsync(gradle, ["--console=plain", .. tasks], root,
            environment: environment, output: output, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Walks up from the active file's folder and stops at the workspace root. Each settings file
    /// found overwrites root, so the outermost folder with one wins over a nested one.
    /// </summary>
    internal static string? FindRoot(BuildContext context)
    {
        string? root = null;
        string? activeFile = context.ActiveFile;
        if (activeFile is not null)
        {
            string? directory = Path.GetDirectoryName(activeFile);
            while (directory is not null)
            {
                if (GradleBuild.SettingsFiles.Any(name => File.Exists(Path.Combine(directory, name))))
                {
                    root = directory;
                }

                if (context.WorkspaceRoot is not null && Same(directory, context.WorkspaceRoot))
                {
                    break;
                }

                directory = Path.GetDirectoryName(directory);
            }
        }

        // The settings file is optional: the workspace may be a build root on its own.
        if (root is null && context.WorkspaceRoot is string workspace && GradleBuild.IsBuildRoot(workspace))
        {
            root = workspace;
        }

        return root;
    }

    /// <summary>
    /// Only an existing Gradle build file counts as a startup module; any other startup project
    /// yields null.
    /// </summary>
    internal static string? StartupModule(BuildContext context)
    {
        string? project = context.StartupProject;
        return project is not null
            && GradleBuild.BuildFiles.Contains(Path.GetFileName(project), StringComparer.OrdinalIgnoreCase)
            && File.Exists(project)
                ? project
                : null;
    }

    /// <summary>
    /// Search order is the wrapper, the gradlePath setting, GRADLE_HOME, PATH, the wrapper cache,
    /// then an earlier download.
    /// </summary>
    internal string? FindGradle(string root)
    {
        bool windows = OperatingSystem.IsWindows();

        // The wrapper pins the version, so it wins over anything else.
        string wrapper = Path.Combine(root, windows ? "gradlew.bat" : "gradlew");
        if (File.Exists(wrapper))
        {
            return wrapper;
        }

        string configured = _settings.GetString("gradlePath").Trim();
        if (configured.Length > 0)
        {
            return configured;
        }

        string executable = windows ? "gradle.bat" : "gradle";

        // An unpacked distribution named by GRADLE_HOME.
        string? gradleHome = Environment.GetEnvironmentVariable("GRADLE_HOME");
        if (gradleHome is not null && gradleHome.Length > 0 && File.Exists(Path.Combine(gradleHome, "bin", executable)))
        {
            return Path.Combine(gradleHome, "bin", executable);
        }

        // PATH entries may be quoted, so quotes are trimmed before combining. The first directory
        // in PATH order wins.
        string? path = ((Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(directory => Path.Combine(directory.Trim('"'), executable)))
            .FirstOrDefault(File.Exists);
        if (path is not null)
        {
            return path;
        }

        // Any distribution the wrapper has already downloaded into the per-user cache
        // is good enough. The newest complete one wins.
        path = WrapperGradle(GradleUserHome());
        if (path is not null)
        {
            return path;
        }

        // Nothing anywhere: one downloaded earlier into the user profile, if any.
        return Install?.Installed;
    }

    public GradleInstall? Install { get; init; }

    /// <summary>
    /// Null when nothing was found and no installer is set, or when the offer was declined or
    /// failed.
    /// </summary>
    internal async Task<string?> EnsureGradleAsync(string root, IOutputPane output, CancellationToken cancellationToken)
    {
        string? found = FindGradle(root);
        if (found is not null)
        {
            return found;
        }

        GradleInstall? install = Install;
        if (install is not null)
        {
            return await install.OfferAsync(output, cancellationToken);
        }

        output.WriteLine("Gradle wasn't found. Add the Gradle wrapper to the build (gradle wrapper), install Gradle (https://gradle.org), or set its path in Tools › Options › Java.");
        return null;
    }

    private static string GradleUserHome()
    {
        string? configured = Environment.GetEnvironmentVariable("GRADLE_USER_HOME");
        // An empty GRADLE_USER_HOME counts as unset.
        return configured is { Length: > 0 }
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gradle");
    }

    /// <summary>
    /// Expects dists/gradle-&lt;version&gt;-bin|all/&lt;hash&gt;/gradle-&lt;version&gt;/bin;
    /// folders named otherwise are skipped.
    /// </summary>
    internal static string? WrapperGradle(string gradleUserHome)
    {
        string distributions = Path.Combine(gradleUserHome, "wrapper", "dists");
        if (!Directory.Exists(distributions))
        {
            return null;
        }

        string executable = OperatingSystem.IsWindows() ? "gradle.bat" : "gradle";
        var found = new List<(Version Version, string Gradle)>();
        foreach (string distribution in Directory.EnumerateDirectories(distributions))
        {
            Match name = WrapperDistribution().Match(Path.GetFileName(distribution));
            if (!name.Success || !Version.TryParse(Normalise(name.Groups["version"].Value), out Version? version))
            {
                continue;
            }

            foreach (string hash in Directory.EnumerateDirectories(distribution))
            {
                // The wrapper marks a complete download with a .ok file; without one
                // the tree may be only half extracted.
                string gradle = Path.Combine(hash, "gradle-" + name.Groups["version"].Value, "bin", executable);
                if (Directory.EnumerateFiles(hash, "*.ok").Any() && File.Exists(gradle))
                {
                    found.Add((version, gradle));
                }
            }
        }

        // MaxBy keeps the first of equal versions, so a bin and an all copy of the same version
        // are decided by enumeration order.
        return found.Count == 0 ? null : found.MaxBy(found => found.Version).Gradle;
    }

    /// <summary>
    /// Version.TryParse needs at least two parts, so "8" becomes "8.0" while "8.14" stays. The raw
    /// text is still used for the folder name.
    /// </summary>
    private static string Normalise(string version) => version.Contains('.') ? version : version + ".0";

    [GeneratedRegex(@"^gradle-(?<version>\d+(?:\.\d+){0,3})-(?:bin|all)$")]
    private static partial Regex WrapperDistribution();

    /// <summary>
    /// Trailing separators are trimmed so "C:\w\" equals "C:\w". Case is ignored, and a null on
    /// either side is never equal.
    /// </summary>
    internal static bool Same(string? a, string? b)
        => a is not null
            && b is not null
            && string.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
}
