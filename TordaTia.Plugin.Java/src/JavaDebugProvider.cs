using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Debugs a Java program through the Java language server: jdtls, with java-debug loaded,
/// resolves the main class, builds the workspace, resolves the class path and starts a debug
/// session whose socket the adapter connects to.
/// </summary>
internal sealed class JavaDebugProvider(IPluginContext context, JavaDebugBundle bundle) : IDebugProvider
{
    private const string Server = "jdtls";

    public string Id => "java-debug";
    public string DisplayName => "Java (java-debug)";

    /// <summary>
    /// The scores are 120 for a startup build file, 100 for an active .java file, 50 for a
    /// workspace root with a POM or Gradle build, and 0 otherwise.
    /// </summary>
    public int GetAffinity(BuildContext context)
    {
        // A Java build file as the startup project outranks an open .java file, which outranks
        // a workspace that merely holds a build.
        if (StartupBuildFile(context) is not null) return 120;
        var root = context.WorkspaceRoot;
        return IsJava(context.ActiveFile) ? 100
             : root is not null && (File.Exists(Path.Combine(root, "pom.xml")) || GradleBuild.IsBuildRoot(root)) ? 50
             : 0;
    }

    public async Task<DebugLaunch?> PrepareAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        // Without java-debug the server can't start a debug session, so it's installed first.
        if (!await bundle.EnsureInstalledAsync(output, cancellationToken)) return null;

        // Only a .java active file serves as the anchor; any other file leaves it null for every
        // request.
        var anchor = buildContext.ActiveFile is { } active && IsJava(active) ? active : null;
        try
        {
            context.Shell.SetStatus("Asking the Java language server for the main class…");
            var main = await ChooseMainClassAsync(buildContext, anchor, output, cancellationToken);
            if (main is null) return null;

            var configuration = JsonSerializer.Serialize(new { mainClass = main.Name, projectName = main.Project, isFullBuild = false });
            var built = await CommandAsync("vscode.java.buildWorkspace", [configuration], anchor, cancellationToken);
            // A numeric answer of 0 or 2 is treated as compile errors. Any other answer, including
            // a non-number, lets debugging continue.
            if (built is { ValueKind: JsonValueKind.Number } result && (result.GetInt32() is 0 or 2))
            {
                output.WriteLine($"{main.Project} has compile errors (see the Error List), so debugging didn't start.");
                return null;
            }

            var classpath = await CommandAsync("vscode.java.resolveClasspath", [main.Name, main.Project], anchor, cancellationToken);
            var javaExec = await CommandAsync("vscode.java.resolveJavaExecutable", [main.Name, main.Project], anchor, cancellationToken);
            // This port is the server's socket for the adapter to connect to, not the program's.
            var port = await CommandAsync("vscode.java.startDebugSession", [], anchor, cancellationToken);
            if (port is not { ValueKind: JsonValueKind.Number } socket)
            {
                output.WriteLine("The Java language server didn't start a debug session. Is java-debug loaded? Try Tools › Restart Language Servers.");
                return null;
            }

            var environment = new JsonObject();
            foreach (var (name, value) in buildContext.Run.Environment) environment[name] = value;

            var launch = new JsonObject
            {
                ["name"] = main.Name,
                ["type"] = "java",
                ["request"] = "launch",
                ["mainClass"] = main.Name,
                ["projectName"] = main.Project,
                ["modulePaths"] = Paths(classpath, 0),
                ["classPaths"] = Paths(classpath, 1),
                ["javaExec"] = javaExec is { ValueKind: JsonValueKind.String } e ? e.GetString() : null,
                ["args"] = buildContext.Run.Arguments,
                ["vmArgs"] = "",
                ["cwd"] = buildContext.Run.WorkingDirectory ?? WorkingDirectory(buildContext, main),
                ["env"] = environment,
                ["console"] = "internalConsole",
                ["stopOnEntry"] = false,
            };
            output.WriteLine($"Debugging {main.Name} ({main.Project}) with java-debug");
            // The session name is the simple class name: "com.example.App" gives "App". With no
            // dot, LastIndexOf returns -1 and the whole name is kept.
            return new DebugLaunch(DebugAdapter.Socket("127.0.0.1", socket.GetInt32()), "java", launch) { Name = main.Name[(main.Name.LastIndexOf('.') + 1)..] };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            output.WriteLine($"The Java language server couldn't prepare debugging: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Exposes the bundle install so it can run before AttachAsync, which doesn't check for
    /// java-debug itself.
    /// </summary>
    internal Task<bool> EnsureInstalledAsync(IOutputPane output, CancellationToken cancellationToken)
        => bundle.EnsureInstalledAsync(output, cancellationToken);

    /// <summary>
    /// Starts a java-debug session and attaches it to a JVM already listening on
    /// <c>port</c> on this machine.
    /// </summary>
    internal async Task<DebugLaunch?> AttachAsync(string name, int port, string? anchor, IOutputPane output, CancellationToken cancellationToken)
    {
        try
        {
            var socket = await CommandAsync("vscode.java.startDebugSession", [], anchor, cancellationToken);
            if (socket is not { ValueKind: JsonValueKind.Number } number)
            {
                output.WriteLine("The Java language server didn't start a debug session. Is java-debug loaded? Try Tools › Restart Language Servers.");
                return null;
            }
            var attach = new JsonObject
            {
                ["name"] = name,
                ["type"] = "java",
                ["request"] = "attach",
                ["hostName"] = "localhost",
                ["port"] = port,
                ["timeout"] = 30000,
            };
            output.WriteLine($"Attaching java-debug to {name}'s JVM on port {port}");
            return new DebugLaunch(DebugAdapter.Socket("127.0.0.1", number.GetInt32()), "java", attach) { Request = "attach", Name = name };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            output.WriteLine($"The Java language server couldn't start debugging: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The program to launch, asked of the server rather than guessed: without a startup build
    /// file, the foreground file's own main wins if there is one; otherwise the mains under the
    /// project are listed, narrowed to the build's configured main class when it is among them,
    /// and several are the user's to choose between.
    /// </summary>
    private async Task<MainClass?> ChooseMainClassAsync(BuildContext buildContext, string? anchor, IOutputPane output, CancellationToken cancellationToken)
    {
        var startup = StartupBuildFile(buildContext);
        var configured = startup is null ? null
                       : Path.GetFileName(startup).Equals("pom.xml", StringComparison.OrdinalIgnoreCase) ? MavenPom.Read(startup).MainClass
                       : GradleMainClass(buildContext.WorkspaceRoot, startup);

        // Asks for the foreground file's own main only when there is no startup build file and a
        // .java anchor. Otherwise the list starts empty.
        var candidates = Read(startup is null && anchor is not null
            ? await CommandAsync("vscode.java.resolveMainMethod", [new Uri(anchor).AbsoluteUri], anchor, cancellationToken)
            : null);
        if (candidates.Count is 0)
        {
            // The search scope is the startup file's folder, then the workspace root, then the
            // anchor's folder. The trailing separator makes the URI name a folder.
            var scope = startup is not null
                ? Path.GetDirectoryName(startup)
                : buildContext.WorkspaceRoot ?? Path.GetDirectoryName(anchor);
            candidates = Read(await CommandAsync("vscode.java.resolveMainClass", scope is not null ? [new Uri(scope + Path.DirectorySeparatorChar).AbsoluteUri] : [], anchor, cancellationToken));
            if (configured is not null)
            {
                // Only a main class that exists: a stale entry shouldn't beat an answer that's
                // actually there.
                candidates = candidates.FirstOrDefault(c => c.Name == configured) is { } chosen ? [chosen] : candidates;
            }
        }

        switch (candidates.Count)
        {
            case 0:
                output.WriteLine(configured is not null
                    ? $"The Java language server didn't find {configured}, the project's main class. If the project is still being imported, try again in a moment."
                    : "Nothing to debug: no class with a 'public static void main' method was found. If the project is still being imported, try again in a moment.");
                return null;
            case 1:
                return candidates[0];
        }
        var picked = await context.Shell.ChooseAsync("Main class to debug", [.. candidates.Select(c => new ChoiceItem(c.Name, c.Project))]);
        // Dismissing the choice returns null, and debugging stops.
        return picked is { } index ? candidates[index] : null;
    }

    private Task<JsonElement?> CommandAsync(string command, object?[] arguments, string? path, CancellationToken cancellationToken)
        => context.LanguageServers.RequestAsync(Server, "workspace/executeCommand", new { command, arguments }, path, cancellationToken);

    /// <summary>
    /// Entries without mainClass are skipped, and a missing projectName becomes "". Duplicates by
    /// name and project collapse to the first.
    /// </summary>
    internal static List<MainClass> Read(JsonElement? result)
        => result is { ValueKind: JsonValueKind.Array } entries
            ? entries.EnumerateArray()
                .Where(e => e.TryGetProperty("mainClass", out _))
                .Select(e => new MainClass(
                    Name: e.GetProperty("mainClass").GetString()!,
                    Project: e.TryGetProperty("projectName", out var project) ? project.GetString() ?? "" : "",
                    File: e.TryGetProperty("filePath", out var path) ? path.GetString() : null))
                .DistinctBy(c => (c.Name, c.Project))
                .ToList()
            : [];

    /// <summary>The module and class path lists out of a <c>[modulepaths, classpaths]</c> answer.</summary>
    internal static JsonArray Paths(JsonElement? classpath, int index)
        => classpath is { ValueKind: JsonValueKind.Array } projects && projects.GetArrayLength() > index && projects[index].ValueKind == JsonValueKind.Array
            ? new JsonArray([.. projects[index].EnumerateArray().Select(p => (JsonNode?)JsonValue.Create(p.GetString()))])
            : [];

    private static string? WorkingDirectory(BuildContext buildContext, MainClass main)
    {
        // The startup build file's folder first.
        if (StartupBuildFile(buildContext) is { } startup) return Path.GetDirectoryName(startup);
        // Otherwise the nearest folder above the program's file, within the workspace, that
        // holds a build file.
        if (main.File is { } file && buildContext.WorkspaceRoot is { } alsoRoot)
        {
            var directory = Path.GetDirectoryName(file);
            // Climbing stops once the folder leaves the workspace root, compared
            // case-insensitively, or at the file system root.
            while (directory is not null && directory.StartsWith(alsoRoot, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(Path.Combine(directory, "pom.xml"))
                    || GradleBuild.BuildFiles.Any(f => File.Exists(Path.Combine(directory, f))))
                    return directory;
                directory = Path.GetDirectoryName(directory);
            }
        }
        // Otherwise the workspace root, and with none, the program's own folder.
        return buildContext.WorkspaceRoot ?? Path.GetDirectoryName(main.File);
    }

    /// <summary>
    /// The startup project when it is a Java build entry — a POM or a Gradle build file that
    /// exists — and null otherwise.
    /// </summary>
    private static string? StartupBuildFile(BuildContext context)
        => context.StartupProject is { } project && File.Exists(project)
            && (Path.GetFileName(project).Equals("pom.xml", StringComparison.OrdinalIgnoreCase)
                || GradleBuild.BuildFiles.Contains(Path.GetFileName(project), StringComparer.OrdinalIgnoreCase))
            ? project : null;

    /// <summary>The main class of the Gradle module whose build file this is.</summary>
    private static string? GradleMainClass(string? root, string buildFile)
    {
        // Without a workspace root no Gradle build is read, so the configured main class stays
        // null.
        if (root is null) return null;
        var (_, rootModule, modules) = GradleBuild.Read(root);
        // The root module is matched alongside the submodules, comparing build file paths
        // case-insensitively.
        return modules.Prepend(rootModule).FirstOrDefault(m => string.Equals(m.BuildFile, buildFile, StringComparison.OrdinalIgnoreCase))?.MainClass;
    }

    private static bool IsJava(string? path) => path?.EndsWith(".java", StringComparison.OrdinalIgnoreCase) is true;

    /// <summary>A main class the server found: its project, and the file that declares it when known.</summary>
    internal sealed record MainClass(string Name, string Project, string? File);
}
