using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>Builds and runs Maven projects, through the project's own <c>mvnw</c> when it has one</summary>
internal sealed partial class MavenBuildProvider(IPluginSettings settings) : IBuildProvider
{
    public string Id => "maven";
    public string DisplayName => "Maven";

    /// <summary>
    /// Claims projects by a pom hierarchy - an active Java file beats a pom carried over from another project -
    /// and prefers the pom that owns the startup project, so a Maven application beside a Gradle or Ant ones isn't
    /// built with the wrong tool.
    /// </summary>
    public int GetAffinity(BuildContext context)
    {
        // 120 for the startup project's pom beats 110 for a pom found from an active Java or pom
        // file, and 50 when the active file says nothing. With no pom at all, the result is 0.
        if (StartupPom(context) is not null) return 120;
        if (FindProject(context) is null) return 0;
        var active = context.ActiveFile;
        return active is null || (!IsJava(active) && !Path.GetFileName(active).Equals("pom.xml", StringComparison.OrdinalIgnoreCase))
            ? 50
            : 110;
    }

    public Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
        => RunMavenAsync(context, ["clean", "compile"], output, cancellationToken);

    public Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
        => RunMavenAsync(context, ["clean"], output, cancellationToken);

    public Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        // Run the project being built (the startup project) - not a pom left over from another one.
        var startupPom = StartupPom(context);
        var pom = startupPom ?? FindProject(context);
        var desc = MavenPom.Read(pom);
        // The active file's main class is tried only when no startup pom decides the project;
        // otherwise the pom's declared main class is used.
        var main = (startupPom is null && context.ActiveFile is { } m && IsJava(m) ? MainClassIn(m) : null) ?? desc.MainClass;
        if (main is null)
        {
            output.WriteLine(desc.Packaging is "war" or "ear"
                ? $"{desc.DisplayName} is a web application ({desc.Packaging}). It runs in a server: build it with 'mvn package' and deploy target/*.{desc.Packaging}, or open a class with a main method and Run that."
                : "Nothing to run: open a class with a 'public static void main' method, or set the exec.mainClass property in pom.xml.");
            return Task.FromResult(1);
        }

        // exec:java runs in the Maven JVM itself, as any other build would, so it's pointed at the same JDK the
        // project builds with rather than whatever java the IDE happens to be running on.
        var arguments = new[] { "-q", "clean", "compile", "exec:java", "-Dexec.mainClass=" + main };
        // The run arguments travel as a single exec.args property, added only when there are any.
        if (context.Run.Arguments.Length > 0) arguments = [.. arguments, "-Dexec.args=" + context.Run.Arguments];
        var runFromPom = context.Run with { Environment = WebViewJdk.Environment(pom, context.Run.Environment, settings, output) };
        return RunMavenAsync(context, arguments, output, cancellationToken, pom, runFromPom);
    }

    /// <summary>The pom.xml the startup project is, so the loop builds and runs the right Maven project.</summary>
    internal static string? StartupPom(BuildContext context)
    {
        var project = context.StartupProject;
        return project is not null && Path.GetFileName(project).Equals("pom.xml", StringComparison.OrdinalIgnoreCase) && File.Exists(project)
            ? project : null;
    }

    /// <summary>The <c>-P</c> switch for a Maven configuration, which is exactly a profile's name: the
    /// Configuration box the IDE already offers becomes Maven's own way of telling projects apart, so any
    /// profiles defined in the poms are selectable with no more ceremony than typing a name. "Default" is
    /// what that box shows when nothing's been picked, and no switch keeps a project with its own profile
    /// defaults - one configured to activate release, say - from being forced into a different one.</summary>
    internal static string[] ProfileArguments(BuildContext context)
        => context.Configuration is { Length: > 0 } name and not "Default" ? ["-P", name] : [];

    public IBuildOutputParser? CreateOutputParser(BuildContext context) => new MavenOutputParser();

    // Batch mode: a build tool run never waits on input.
    internal async Task<int> RunMavenAsync(BuildContext context, string[] goals, IOutputPane output, CancellationToken cancellationToken, string? pomPath = null, RunSettings? run = null)
    {
        var pom = pomPath ?? FindProject(context);
        var projectDirectory = Path.GetDirectoryName(pom)!;
        var maven = FindMaven(projectDirectory);
        if (maven is null)
        {
            output.WriteLine("Maven wasn't found. Install it (https://maven.apache.org) or add a Maven wrapper (mvnw) to the project, or set its path in Tools › Options › Java.");
            return -1;
        }

        // -B always comes first, and the profile switch precedes the goals.
        string[] core = ["-B", .. ProfileArguments(context), .. goals];

        // Without a working directory, Maven runs in the project directory and finds its pom
        // there. Otherwise -f names the pom, because the current directory no longer does.
        if (run?.WorkingDirectory is not { } dir)
            return await ProcessRunner.RunAsync(maven, core, projectDirectory, run?.Environment, output, cancellationToken);

        // The environment is copied so the caller's settings stay unchanged. Started from another
        // directory, the wrapper gets its own directory through MAVEN_BASEDIR, unless a value is
        // already set.
        var environment = new Dictionary<string, string>(run.Environment);
        if (IsWrapper(maven)) environment.TryAdd("MAVEN_BASEDIR", Path.GetDirectoryName(maven)!);
        return await ProcessRunner.RunAsync(maven, ["-f", pom, .. core], dir, environment, output, cancellationToken);
    }

    /// <summary>Whether <paramref name="maven"/> is the project's own wrapper, which takes its install directory
    /// from this environment variable instead of working it out from its own path.</summary>
    private static bool IsWrapper(string maven)
        => Path.GetFileNameWithoutExtension(maven).Equals("mvnw", StringComparison.OrdinalIgnoreCase);

    internal static string? FindProject(BuildContext context)
    {
        // The file being edited decides which project this is.
        if (context.ActiveFile is { } active)
        {
            // Walks up from the active file to the nearest pom.xml. It stops at the workspace
            // root, compared without trailing separators and ignoring case, so a pom outside the
            // workspace isn't picked.
            for (var dir = Path.GetDirectoryName(active); dir is not null; dir = Path.GetDirectoryName(dir))
            {
                var pom = Path.Combine(dir, "pom.xml");
                if (File.Exists(pom)) return pom;
                if (context.WorkspaceRoot is { } root && string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    break;
            }
        }

        // With no pom found above the active file, only a pom at the workspace root counts.
        return context.WorkspaceRoot is { } r && File.Exists(Path.Combine(r, "pom.xml"))
            ? Path.Combine(r, "pom.xml")
            : null;
    }

    // The project's own wrapper first (so the build uses the version the project was written against), then the
    // configured path, and only then whatever the machine has: one inside MAVEN_HOME, one on the PATH, or the
    // Maven bundled with NetBeans or IntelliJ.
    internal string? FindMaven(string projectDirectory)
    {
        var unix = !OperatingSystem.IsWindows();
        // Climbs only while the directory holds a pom.xml, so a module in a multi-module tree
        // reaches the wrapper at its top. The first directory without a pom is still checked for a
        // wrapper before the search stops.
        for (var dir = projectDirectory; dir is not null; dir = Path.GetDirectoryName(dir))
        {
            var wrapper = Path.Combine(dir, unix ? "mvnw" : "mvnw.cmd");
            if (File.Exists(wrapper)) return wrapper;
            if (!File.Exists(Path.Combine(dir, "pom.xml"))) break;
        }

        // A configured path is returned as given, without checking that it exists.
        var configured = settings.GetString("mavenPath").Trim();
        return !string.IsNullOrEmpty(configured) ? configured : LocateMaven();
    }

    /// <summary>Finds Maven on this machine: in MAVEN_HOME, on the PATH, or in an installation of NetBeans or IntelliJ
    /// under the profile, Program Files, LocalAppData\Programs, /Applications, /opt or /usr/share.</summary>
    internal static string? LocateMaven()
    {
        var executable = OperatingSystem.IsWindows() ? "mvn.cmd" : "mvn";

        // MAVEN_HOME (and its old name, M2_HOME) says where an installation is outright; the PATH covers every
        // other machine.
        foreach (var name in new[] { "MAVEN_HOME", "M2_HOME" })
            if (Environment.GetEnvironmentVariable(name) is [_, ..] mavenHome && File.Exists(Path.Combine(mavenHome, "bin", executable)))
                return Path.Combine(mavenHome, "bin", executable);
        // Empty PATH entries are dropped, and quotes around an entry are trimmed before the check.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            if (File.Exists(Path.Combine(dir.Trim('"'), executable))) return Path.Combine(dir.Trim('"'), executable);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roots = new[] { home, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), "/Applications", "/opt", "/usr/share" }.Where(Directory.Exists);
        foreach (var root in roots)
        {
            IEnumerable<string> installations;
            // Descending ordinal name order tries, say, "netbeans-21" before "netbeans-20". A root
            // that can't be read is skipped.
            try { installations = Directory.EnumerateDirectories(root).Where(d => Path.GetFileName(d).Contains("NetBeans", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(d).Contains("IntelliJ", StringComparison.OrdinalIgnoreCase)).OrderDescending(StringComparer.OrdinalIgnoreCase); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var installation in installations)
            {
                // These are the bundled Maven layouts of NetBeans (two nestings) and of IntelliJ,
                // the last inside a macOS app bundle.
                var roots2 = new[] { Path.Combine(installation, "java", "maven"), Path.Combine(installation, "netbeans", "java", "maven"), Path.Combine(installation, "plugins", "maven", "lib", "maven3"), Path.Combine(installation, "Contents", "plugins", "maven", "lib", "maven3") };
                foreach (var maven in roots2)
                    if (File.Exists(Path.Combine(maven, "bin", executable))) return Path.Combine(maven, "bin", executable);
            }
        }

        return null;
    }

    internal static string? MainClassIn(string file)
    {
        string source;
        try { source = File.ReadAllText(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        // This is a textual test only, and the class is taken to be named after its file.
        if (!MainMethod().IsMatch(source)) return null;
        var name = Path.GetFileNameWithoutExtension(file);
        var package = PackageDeclaration().Match(source);
        // "package com.example;" in App.java gives com.example.App; with no package, just App.
        return package.Success ? package.Groups[1].Value + "." + name : name;
    }

    private static bool IsJava(string path) => path.EndsWith(".java", StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"\bstatic\s+void\s+main\s*\(")]
    private static partial Regex MainMethod();

    [GeneratedRegex(@"^\s*package\s+([\w.]+)\s*;", RegexOptions.Multiline)]
    private static partial Regex PackageDeclaration();
}

// Parses Maven's compiler diagnostics - "[ERROR] path:[line,column] message" and "[WARNING] ..." - so an error
// raised compiling a Maven project points at its file and line.
internal sealed partial class MavenOutputParser : IBuildOutputParser
{
    public IEnumerable<BuildProblem> ParseLine(string line)
    {
        var match = Problem().Match(line);
        if (!match.Success) yield break;
        var file = match.Groups["file"].Value;
        // A path like /C:/src/App.java loses its leading slash, giving C:/src/App.java.
        if (OperatingSystem.IsWindows() && file.Length > 3 && file[0] == '/' && file[2] == ':') file = file[1..];
        string? path;
        // A path that can't be resolved still yields a problem, just with no file.
        try { path = Path.GetFullPath(file); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { path = null; }
        // The column is 0 when only a line is given; WARNING maps to Warning, and ERROR to Error.
        yield return new(path, int.Parse(match.Groups["line"].Value),
            match.Groups["column"].Success ? int.Parse(match.Groups["column"].Value) : 0,
            match.Groups["severity"].Value == "WARNING" ? BuildProblemSeverity.Warning : BuildProblemSeverity.Error,
            match.Groups["message"].Value.Trim());
    }

    // Maven prefixes its compiler diagnostics with [ERROR] or [WARNING].
    [GeneratedRegex(@"^\[(?<severity>ERROR|WARNING)\]\s+(?<file>.+?\.(?:java|kt|groovy|scala)):\[(?<line>\d+)(?:,(?<column>\d+))?\]\s*(?<message>.*)$")]
    private static partial Regex Problem();
}

internal sealed record MavenDependency(string GroupId, string ArtifactId, string Version, string Scope);
