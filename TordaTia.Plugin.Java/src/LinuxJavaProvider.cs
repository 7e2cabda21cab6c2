using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Runs a Java project on a Linux device: the project is built by its own provider (Maven, Gradle or javac), staged with what the device needs, and
/// started there.
/// </summary>
internal sealed partial class LinuxJavaProvider(
    IPluginContext context,
    MavenBuildProvider maven,
    GradleBuildProvider gradle,
    IBuildProvider javac,
    JavaDebugProvider debugger,
    Func<BuildContext, bool> isAndroidApp) : IBuildProvider, IDebugProvider
{
    private const string Platform = "linux";

    /// <inheritdoc/>
    public string Id => "java-linux";

    /// <inheritdoc/>
    public string DisplayName => "Java on Linux device";

    /// <inheritdoc/>
    public int GetAffinity(BuildContext buildContext) =>
        context.Devices.TargetFor(Platform) != null
        && Inner(buildContext) is { } inner
        && !isAndroidApp(buildContext)
            ? 140
            : 0;

    /// <summary>
    /// Picks the provider with the highest positive affinity, or null when none has one. MaxBy
    /// keeps the first of equal maxima, so ties go to maven, then gradle, then javac.
    /// </summary>
    private IBuildProvider? Inner(BuildContext buildContext) =>
        new[] { maven, gradle, javac }.Where(p => p.GetAffinity(buildContext) > 0).MaxBy(p => p.GetAffinity(buildContext));

    /// <inheritdoc/>
    public Task<int> BuildAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken) =>
        Inner(buildContext)!.BuildAsync(buildContext, output, cancellationToken);

    /// <inheritdoc/>
    public Task<int> CleanAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken) =>
        Inner(buildContext)!.CleanAsync(buildContext, output, cancellationToken);

    /// <inheritdoc/>
    public IBuildOutputParser? CreateOutputParser(BuildContext buildContext) => Inner(buildContext)!.CreateOutputParser(buildContext);

    /// <inheritdoc/>
    public async Task<int> RunAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        // A null result becomes (null, null), so a failed start reads as no run.
        var (run, _) = await StartAsync(buildContext, debug: false, output, cancellationToken) ?? default;
        if (run is null)
        {
            return 1;
        }

        // Cancelling stops the program on the device. The result is 0 whatever the program's exit
        // status.
        using var registration = cancellationToken.Register(() => run.StopAsync());
        await run.Completion;
        return 0;
    }

    /// <inheritdoc/>
    public async Task<DebugLaunch?> PrepareAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        // The debugger is checked before building, so a missing one costs no build.
        if (!await debugger.EnsureInstalledAsync(output, cancellationToken))
        {
            return null;
        }

        var (run, app) = await StartAsync(buildContext, debug: true, output, cancellationToken) ?? default;
        if (run?.DebugPort is not { } port)
        {
            return null;
        }

        // An open .java file is preferred as the debug source over the main class's file.
        var source = buildContext.ActiveFile is { } active && active.EndsWith(".java", StringComparison.OrdinalIgnoreCase) ? active : app!.Source;
        var launch = await debugger.AttachAsync(app!.MainClass, port, source, output, cancellationToken);
        if (launch is null)
        {
            // Stops the program, which would otherwise wait for a debugger that never attaches.
            await run.StopAsync();
            return null;
        }

        // Ending the debug session stops the program on the device.
        return launch with { Ended = run.StopAsync };
    }

    /// The Java versions Linux devices have, the oldest first.
    internal static readonly int[] DeviceJavas = [21, 25];

    /// <summary>The port the program's JDWP agent listens on when it's debugged.</summary>
    internal const int DebugPort = 5005;

    /// <summary>What's on the device after staging: its classpath, its main class, and what the launch script needs to say about Java.</summary>
    internal sealed record StagedApp(string Folder, string MainClass, string Source)
    {
        /// <summary>The Java release the app's bytecode wants, the program launches that release.</summary>
        public int Java { get; set; } = DeviceJavas[0];

        /// <summary>The OpenJFX modules it uses.</summary>
        public List<string> JavaFxModules { get; } = [];

        /// <summary>Whether it uses JavaFX but the jars aren't here, so the device's SDK has to provide them.</summary>
        public bool DeviceJavaFx { get; set; }
    }

    /// <summary>
    /// Builds and stages the project, then runs it on the Linux device target. <paramref name="debug"/> has the program wait for a JDWP debugger.
    /// </summary>
    private async Task<(DeviceRun? Run, StagedApp? App)?> StartAsync(
        BuildContext buildContext,
        bool debug,
        IOutputPane output,
        CancellationToken cancellationToken)
    {
        if (context.Devices.TargetFor(Platform) is not { } target)
        {
            return default;
        }

        if (buildContext.Run.WorkingDirectory is not null)
        {
            output.WriteLine("Note: on a Linux device the program starts in its own folder there; the working directory in Run Settings isn't used.");
        }

        if (await StageAsync(buildContext, output, cancellationToken) is not { } app)
        {
            return default;
        }

        // The device script: the run settings, and a wait for a JDWP connection when the program is debugged.
        var script = Path.Combine(app.Folder, "run.sh");
        // Written without a byte order mark, which would put bytes ahead of the script's first
        // line.
        await File.WriteAllTextAsync(script, LaunchScript.Text(app, buildContext.Run, debug ? DebugPort : null), new UTF8Encoding(false), cancellationToken);

        try
        {
            output.WriteLine($"Running {app.MainClass} on {target.Device.Name}{(debug ? ", waiting for the debugger" : "")}.");
            var settings = new Dictionary<string, string>
            {
                ["executable"] = "run.sh"
            };
            if (debug)
            {
                // The same port the launch script was given.
                settings["debugPort"] = $"{DebugPort}";
            }

            var request = new DeviceRunRequest(app.Folder)
            {
                Debug = debug,
                Output = output,
                Settings = settings
            };

            return (await target.Provider.RunAsync(target.Device, request, cancellationToken), app);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException or UnauthorizedAccessException)
        {
            output.WriteLine($"{app.MainClass} couldn't run on {target.Device.Name}: {exception.Message}");
            return default;
        }
    }

    /// <summary>
    /// Builds the project with its provider and stages its classes, dependencies and JavaFX jars in a folder of its own; null when that fails.
    /// </summary>
    private async Task<StagedApp?> StageAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        var inner = Inner(buildContext)!;
        string? libs = null;
        var staging = Path.Combine(context.DataDirectory, "linux-runs");
        string mainClass;
        string? source, classes, own;

        if (inner == maven)
        {
            var startup = MavenBuildProvider.StartupPom(buildContext);
            var pomPath = startup ?? MavenBuildProvider.FindProject(buildContext);
            var pom = MavenPom.Read(pomPath);
            // The active file's main class is used only when no startup pom is set.
            var fromFile = startup is null && buildContext.ActiveFile is { } active && active.EndsWith(".java", StringComparison.OrdinalIgnoreCase)
                ? MavenBuildProvider.MainClassIn(active)
                : null;
            if ((fromFile ?? pom.MainClass) is not { } named)
            {
                output.WriteLine("Nothing to run: open a class with a 'public static void main' method, or set the exec.mainClass property in pom.xml.");
                return null;
            }

            mainClass = named;
            libs = Path.Combine(staging, "maven-lib");
            // Cleared so dependencies from an earlier build don't end up in lib.
            Reset(libs);
            // Only runtime-scope dependencies are copied into libs; clean drops stale classes from
            // target.
            if (await maven.RunMavenAsync(
                    buildContext, ["clean", "compile", "dependency:copy-dependencies", "-DincludeScope=runtime", $"-DoutputDirectory={libs}"], output, cancellationToken, pomPath)
                != 0)
            {
                output.WriteLine($"{pom.DisplayName} didn't build, so it wasn't run.");
                return null;
            }

            // For Maven, the compiled classes are both staged and checked for their Java release.
            own = classes = Path.Combine(Path.GetDirectoryName(pomPath)!, "target", "classes");
            source = SourceOf(Path.Combine(Path.GetDirectoryName(pomPath)!, "src", "main", "java"), mainClass);
        }
        else if (inner == gradle)
        {
            if (GradleBuildProvider.RunModule(buildContext, output) is not { } module)
            {
                return null;
            }

            if (module.MainClass is not { } named)
            {
                output.WriteLine($"{module.Name} has no mainClass set for the application plugin, so there's nothing to run.");
                return null;
            }

            mainClass = named;
            // The root module ":" runs plain installDist; a module ":app" runs ":app:installDist".
            if (await gradle.RunGradleAsync(buildContext, [module.Path == ":" ? "installDist" : $"{module.Path}:installDist"], output, cancellationToken)
                != 0)
            {
                output.WriteLine($"{module.Name} didn't build, so it wasn't run.");
                return null;
            }

            // installDist lays the run out in build/install/<module>: the program's jar and its dependencies in its lib folder, exactly what the device's
            // java has to see.
            var install = Path.Combine(module.Directory, "build", "install");
            // When several folders under install have a lib folder, whichever is enumerated first
            // is used.
            libs = Directory.Exists(install) ? Directory.EnumerateDirectories(install).Select(d => Path.Combine(d, "lib")).FirstOrDefault(Directory.Exists) : null;
            if (libs is null)
            {
                output.WriteLine($"installDist made no lib folder under {install}.");
                return null;
            }

            // No classes folder is staged, because installDist already put the program's own jar
            // in lib. Own still points at the compiled classes for the version check.
            classes = null;
            own = Path.Combine(module.Directory, "build", "classes", "java", "main");
            source = SourceOf(Path.Combine(module.Directory, "src", "main", "java"), mainClass);
        }
        else
        {
            // javac: the active file, compiled on its own.
            var file = buildContext.ActiveFile!;
            if (MavenBuildProvider.MainClassIn(file) is not { } named)
            {
                output.WriteLine($"{Path.GetFileName(file)} has no 'public static void main' method to run.");
                return null;
            }

            mainClass = named;
            source = file;
            own = classes = Path.Combine(staging, "javac-classes");
            // Cleared so classes from an earlier file don't get staged with this one.
            Reset(classes);
            // --release at the oldest device Java makes the classes run on every device. -g keeps
            // debug info for the debugger. The file is named relative to its folder, which is the
            // working directory.
            if (await ProcessRunner.RunAsync("javac", ["-g", "--release", DeviceJavas[0].ToString(), "-d", classes, Path.GetFileName(file)], Path.GetDirectoryName(file), output, cancellationToken)
                != 0)
            {
                output.WriteLine($"{Path.GetFileName(file)} didn't compile, so it wasn't run.");
                return null;
            }
        }

        // The app folder that goes to the device: the classes, the dependencies, and the JavaFX modules for the device's platforms.
        var folder = Path.Combine(staging, AppName(mainClass));
        // The folder is named after the main class's simple name, so main classes sharing that
        // name share and replace one folder.
        Reset(folder);
        var app = new StagedApp(folder, mainClass, source!);
        if (classes is not null && Directory.Exists(classes))
        {
            CopyFolder(classes, Path.Combine(folder, "classes"));
        }

        Directory.CreateDirectory(Path.Combine(folder, "lib"));
        var javaFx = new List<(string Module, string Version)>();
        foreach (var jar in libs is null ? [] : Directory.EnumerateFiles(libs, "*.jar"))
        {
            // Every JavaFX jar is left out of lib. Only a jar with a platform classifier brings
            // its module in, and its device jars are fetched instead.
            if (JavaFxJar(Path.GetFileName(jar)) is { } fx)
            {
                // A platform jar (javafx-<module>-<version>-win) is replaced by the jars for the device's platforms.
                if (fx.Classifier is not null)
                {
                    javaFx.Add((fx.Module, fx.Version));
                }

                continue;
            }

            File.Copy(jar, Path.Combine(folder, "lib", Path.GetFileName(jar)));
        }

        // The Java the program's own classes were compiled for, at least the oldest one the device has.
        app.Java = Math.Max(DeviceJavas[0], RequiredJava(own!) ?? 0);

        if (javaFx.Count > 0)
        {
            // Distinct, because the win and mac jars of one module and version give the same pair.
            if (!await StageJavaFxAsync(javaFx.Distinct().ToList(), folder, output, cancellationToken))
            {
                return null;
            }

            // Distinct, because one module can appear in several versions and would otherwise be
            // named twice.
            app.JavaFxModules.AddRange(javaFx.Select(f => $"javafx.{f.Module}").Distinct());
        }
        else if (own is not null && Directory.Exists(own) && UsesJavaFx(own))
        {
            // JavaFX is used without its jars being brought along, so the device's own JavaFX is used.
            app.DeviceJavaFx = true;
            // A fixed pair of modules, since the classes aren't examined for which ones they use.
            app.JavaFxModules.AddRange(["javafx.controls", "javafx.fxml"]);
        }

        // Checked against the newest device Java. For example, classes compiled for 26 exceed 25
        // and are refused.
        if (app.Java > DeviceJavas[^1])
        {
            output.WriteLine($"{mainClass} is compiled for Java {app.Java}; Linux devices have Java {string.Join(" and ", DeviceJavas)}. Set the project's Java release to {DeviceJavas[^1]} or lower to run it there.");
            return null;
        }

        return app;
    }

    /// <summary>
    /// Deletes everything first, so nothing from an earlier run lingers.
    /// </summary>
    private static void Reset(string folder)
    {
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }

        Directory.CreateDirectory(folder);
    }

    private static void CopyFolder(string from, string to)
    {
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        }

        // Ensures the target exists even when the source has no subfolders or files.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: true);
        }
    }

    /// <summary>
    /// "com.example.Main" gives "Main". With no dot, LastIndexOf gives -1, so the whole name is
    /// kept.
    /// </summary>
    internal static string AppName(string mainClass) => mainClass[(mainClass.LastIndexOf('.') + 1)..];

    private static string? SourceOf(string sourceRoot, string mainClass)
    {
        // "com.example.Main" maps to com/example/Main.java under the root; null when no such file
        // exists.
        var file = Path.Combine(sourceRoot, mainClass.Replace('.', Path.DirectorySeparatorChar) + ".java");
        return File.Exists(file) ? file : null;
    }

    /// <summary>A JavaFX jar's module, version and classifier, the pieces the download URL and the staged module name are.</summary>
    internal static (string Module, string Version, string? Classifier)? JavaFxJar(string fileName)
    {
        if (JavaFxJarName().Match(fileName) is not { Success: true } match)
        {
            return null;
        }

        return (match.Groups["module"].Value, match.Groups["version"].Value,
            match.Groups["classifier"].Success ? match.Groups["classifier"].Value : null);
    }

    /// <summary>
    /// Splits "javafx-controls-21.0.2-linux.jar" into controls, 21.0.2 and linux;
    /// "javafx-controls-21.0.2.jar" has no classifier. \w excludes '-', so the version never takes
    /// in the classifier.
    /// </summary>
    [GeneratedRegex(@"^javafx-(?<module>base|controls|fxml|graphics|media|swing|web)-(?<version>\d[\w.]*?)(?:-(?<classifier>win|mac|mac-aarch64|linux|linux-aarch64|win-x86))?\.jar$")]
    private static partial Regex JavaFxJarName();

    /// <summary>The Maven Central path of one platform's jar of a module.</summary>
    internal static Uri JavaFxUri(string module, string version, string classifier) =>
        new($"https://repo1.maven.org/maven2/org/openjfx/javafx-{module}/{version}/javafx-{module}-{version}-{classifier}.jar");

    private async Task<bool> StageJavaFxAsync(IReadOnlyList<(string Module, string Version)> modules, string folder, IOutputPane output, CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // Jars are staged for both x86_64 and aarch64, each in its own subfolder of javafx.
        foreach (var (classifier, arch) in new[] { ("linux", "x86_64"), ("linux-aarch64", "aarch64") })
        {
            var target = Path.Combine(folder, "javafx", arch);
            Directory.CreateDirectory(target);
            foreach (var (module, version) in modules)
            {
                var name = $"javafx-{module}-{version}-{classifier}.jar";
                var cached = Path.Combine(context.DataDirectory, "javafx", version, name);
                // Jars are cached by version and name, so later runs download nothing.
                if (!File.Exists(cached))
                {
                    var uri = JavaFxUri(module, version, classifier);
                    // A request that outruns the 5-minute timeout throws TaskCanceledException and
                    // is reported here. A requested cancellation is not caught and propagates.
                    try
                    {
                        output.WriteLine($"Downloading {uri}");
                        var bytes = await http.GetByteArrayAsync(uri, cancellationToken);
                        // The .sha1 file may hold "hash  filename", so only the first token is
                        // kept. It is lowercased to match the lowercased hex digest.
                        var checksum = (await http.GetStringAsync(new Uri($"{uri}.sha1"), cancellationToken)).Trim().Split(' ')[0].ToLowerInvariant();
                        if (Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant() != checksum)
                        {
                            // Thrown before the cache write, so a jar that fails the check is
                            // never cached and is fetched again next time.
                            throw new InvalidDataException($"{name} doesn't match Maven Central's SHA-1; it was discarded.");
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
                        await File.WriteAllBytesAsync(cached, bytes, cancellationToken);
                    }
                    catch (Exception exception) when ((exception is HttpRequestException or IOException or InvalidDataException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
                    {
                        output.WriteLine($"OpenJFX {version} for Linux couldn't be downloaded: {exception.Message}");
                        // One failed module stops the whole run; whatever was already copied stays
                        // until the folder is next reset.
                        return false;
                    }
                }

                File.Copy(cached, Path.Combine(target, name));
            }
        }

        return true;
    }

    /// <summary>
    /// The highest Java release the <c>.class</c> files of a folder were compiled for (their header's <c>major_version - 44</c>), or null when there are none.
    /// </summary>
    internal static int? RequiredJava(string classes)
    {
        int? required = null;
        if (Directory.Exists(classes))
        {
            foreach (var file in Directory.EnumerateFiles(classes, "*.class", SearchOption.AllDirectories))
            {
                // Files without the class header give null, which Max ignores. For example,
                // classes with major versions 61 and 65 give 17 and 21, so 21.
                required = Max(required, ClassFileJava(File.ReadAllBytes(file)));
            }
        }

        return required;
    }

    /// <summary>
    /// Null means "no version seen"; the result is null only when both are.
    /// </summary>
    private static int? Max(int? a, int? b) => a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);

    /// <summary>The version in one class file's header; null when the bytes are no class.</summary>
    internal static int? ClassFileJava(ReadOnlySpan<byte> bytes) =>
        bytes.Length < 8 || bytes[0] != 0xCA || bytes[1] != 0xFE || bytes[2] != 0xBA || bytes[3] != 0xBE
            ? null
            : ((bytes[6] << 8 | bytes[7]) - 44);

    /// <summary>
    /// Latin1 maps every byte to one char, so binary class files read without decoding errors.
    /// Class files name packages with slashes, so "javafx/" finds any JavaFX reference.
    /// </summary>
    private static bool UsesJavaFx(string classes) => Directory.EnumerateFiles(classes, "*.class", SearchOption.AllDirectories)
        .Any(file => File.ReadAllText(file, Encoding.Latin1).Contains("javafx/"));
}
