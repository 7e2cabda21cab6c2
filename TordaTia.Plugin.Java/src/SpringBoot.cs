/*
 * Picks a Spring Boot app from the build context and builds, runs or debugs it by handing off to
 * Maven's spring-boot:run or Gradle's bootRun. Target resolves the app on every call: a Maven
 * project takes precedence, and Gradle modules are searched only when no pom is found. Plain
 * builds, cleans and output parsing go to the matching inner provider, while run and debug start
 * the app through StartAsync with a StartedWatch wrapped around the output pane. StartedWatch
 * opens the browser on the first reported URL and signals when the JDWP agent is listening, which
 * PrepareAsync awaits before attaching the debugger.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// A non-null Pom marks a Maven app and a non-null Module marks a Gradle one; Target fills exactly
/// one of them.
/// </summary>
internal sealed record SpringBootApp(string Name, string Directory, string? Pom, GradleModule? Module, string? Version);

/// <summary>Runs and debugs Spring Boot apps through Maven's spring-boot:run or Gradle's bootRun.</summary>
internal sealed partial class SpringBootProvider : IBuildProvider, IDebugProvider
{
    private readonly MavenBuildProvider maven;
    private readonly GradleBuildProvider gradle;
    private readonly JavaDebugProvider debugger;

    public SpringBootProvider(MavenBuildProvider maven, GradleBuildProvider gradle, JavaDebugProvider debugger)
    {
        (this.maven, this.gradle, this.debugger) = (maven, gradle, debugger);
    }

    public string Id => "spring-boot";
    public string DisplayName => "Spring Boot";

    /// <summary>
    /// Nonzero only when Target resolves a Spring Boot app, so the same resolution decides both
    /// whether this provider applies and what it runs.
    /// </summary>
    public int GetAffinity(BuildContext buildContext) => Target(buildContext) is null ? 0 : 140;

    internal static SpringBootApp? Target(BuildContext buildContext)
    {
        // Once any pom is found, Gradle is never consulted; a pom that isn't Spring Boot yields
        // null even if a Gradle build sits beside it.
        var root = MavenBuildProvider.StartupPom(buildContext) ?? MavenBuildProvider.FindProject(buildContext);
        if (root is not null)
        {
            var pom = MavenPom.Read(root);
            return pom.IsSpringBoot
                ? new SpringBootApp(pom.DisplayName, pom.Directory, root, null, pom.SpringBootVersion)
                : null;
        }

        var gradleRoot = GradleBuildProvider.FindRoot(buildContext);
        if (gradleRoot is null)
            return null;
        var (name, top, modules) = GradleBuild.Read(gradleRoot);
        var all = modules.Prepend(top).ToList();

        var startup = GradleBuildProvider.StartupModule(buildContext);
        // Without a startup module, the deepest module containing the active file wins: with
        // modules C:\p\api and C:\p\api\web, a file under C:\p\api\web\src picks web. Appending
        // the separator keeps C:\p\api2\X.java from matching C:\p\api. Top is never in the
        // candidate list, so it is the fallback.
        var module = startup is null
            ? (buildContext.ActiveFile is { } file
                  ? modules.Where(m => file.StartsWith(m.Directory + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase)).MaxBy(m => m.Directory.Length)
                    ?? top
                  : top)
            : all.FirstOrDefault(m => GradleBuildProvider.Same(m.BuildFile, startup));
        // A startup module that isn't Spring Boot is not replaced, so Target then returns null.
        if (module is null || !module.IsSpringBoot)
        {
            // A selected startup module keeps its selection.
            if (GradleBuildProvider.StartupModule(buildContext) is null)
            {
                // An application or war module that isn't Spring Boot stays
                // as it is; otherwise take the first module that is.
                if (module is not { IsApplication: true } && module is not { IsWar: true })
                    module = all.FirstOrDefault(m => m.IsSpringBoot);
            }
        }

        if (module is null || !module.IsSpringBoot)
            return null;
        // Prefer the module's own version, then the one the top build file declares.
        var version = module.SpringBootVersion is { Length: > 0 } own
            ? own
            : top.BuildFile is { } f
              && GradleBuild.SpringBootDeclared(System.IO.File.ReadAllText(f)) is { Length: > 0 } declared
                ? declared
                : null;
        return new SpringBootApp(module.Name, module.Directory, null, module, version);
    }

    /// <summary>
    /// Chooses the inner provider by whether the app came from a pom.
    /// </summary>
    private IBuildProvider Inner(SpringBootApp app) => app.Pom is not null ? maven : gradle;

    /// <summary>
    /// Target is re-resolved here, and the null-forgiving operator means these members expect a
    /// context for which Target finds an app.
    /// </summary>
    public Task<int> BuildAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken) =>
        Inner(Target(buildContext)!).BuildAsync(buildContext, output, cancellationToken);

    public Task<int> CleanAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken) =>
        Inner(Target(buildContext)!).CleanAsync(buildContext, output, cancellationToken);

    public IBuildOutputParser? CreateOutputParser(BuildContext buildContext) =>
        Inner(Target(buildContext)!).CreateOutputParser(buildContext);

    public Task<int> RunAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        var app = Target(buildContext)!;
        // A null debug port adds no JDWP agent; the watch still opens the browser once the server
        // reports its port.
        return StartAsync(app, buildContext, null,
            new StartedWatch(output, WebAppProvider.OpenBrowser), cancellationToken);
    }

    public async Task<DebugLaunch?> PrepareAsync(BuildContext buildContext, IOutputPane output,
        CancellationToken cancellationToken)
    {
        // Returns null before starting anything if the Java debugger can't be installed.
        if (!await debugger.EnsureInstalledAsync(output, cancellationToken))
            return null;

        var app = Target(buildContext)!;
        var port = JUnitProvider.FreePort();
        // Cancelling this token stops the run; it is kept for the failure paths below and for the
        // launch's Ended callback.
        var stop = new CancellationTokenSource();
        var watching = new StartedWatch(output, WebAppProvider.OpenBrowser);
        var run = StartAsync(app, buildContext, port, watching, stop.Token);
        var listening = watching.Listening;
        // Poll the port instead of watching output alone: the app's own main
        // method (bootRun) may redirect its output away from us entirely.
        _ = Task.Run(async () =>
        {
            // Stops polling once the agent is known to be listening or the run has ended, e.g.
            // after a build failure.
            while (!listening.IsCompleted && !run.IsCompleted)
            {
                // Snapshot once per loop instead of per comparison.
                var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                if (listeners.Any(e => e.Port == port))
                    watching.SetListening();
                await Task.Delay(250);
            }
        });

        try
        {
            // Waits up to five minutes; timeouts and caller cancellation are swallowed so the
            // outcome is judged only by whether listening completed.
            await Task.WhenAny(listening, run).WaitAsync(TimeSpan.FromMinutes(5), cancellationToken);
        }
        catch (OperationCanceledException) { }
        catch (TimeoutException) { }
        if (!listening.IsCompleted)
        {
            stop.Cancel();
            // Stays quiet when the caller cancelled, since that isn't a startup failure.
            if (!cancellationToken.IsCancellationRequested)
                output.WriteLine(app.Name + " didn't start waiting for the debugger (did it build?), so there's nothing to attach to.");
            return null;
        }

        // Seed breakpoint routing with the active Java file or the first source file.
        var sourceFile = buildContext.ActiveFile is { } active && active.EndsWith(".java", StringComparison.OrdinalIgnoreCase)
            ? active
            : FirstSource(app.Directory);
        var debugLaunch = await debugger.AttachAsync(app.Name, port, sourceFile, output, cancellationToken);
        if (debugLaunch is null)
        {
            stop.Cancel();
            return null;
        }
        // Ending the debug session cancels the run, which is what stops the app process.
        return debugLaunch with { Ended = () => { stop.Cancel(); return Task.CompletedTask; } };
    }

    private async Task<int> StartAsync(SpringBootApp app, BuildContext buildContext, int? debugPort,
        IOutputPane output, CancellationToken cancellationToken)
    {
        // suspend=y makes the JVM wait for a debugger before running main, so the app only gets
        // going after AttachAsync connects.
        var jvmArgs = $"-agentlib:jdwp=transport=dt_socket,server=y,suspend=y,address=localhost:{debugPort}";
        var settings = buildContext.Run;
        if (app.Pom is not null)
        {
            // Maven always runs clean before spring-boot:run.
            var args = new[] { "clean", "spring-boot:run" };
            if (settings.Arguments.Length > 0)
                args = [.. args, $"-Dspring-boot.run.arguments={settings.Arguments}"];
            if (settings.WorkingDirectory is { } directory)
                args = [.. args, $"-Dspring-boot.run.workingDirectory={directory}"];
            if (debugPort is not null)
                args = [.. args, $"-Dspring-boot.run.jvmArguments={jvmArgs}"];
            // The working directory goes to the app, not to Maven.
            return await maven.RunMavenAsync(buildContext, args, output, cancellationToken, app.Pom,
                settings with { WorkingDirectory = null });
        }

        var module = app.Module!;
        // The root project path ":" gives bare "bootRun"; ":api" gives ":api:bootRun" so only that
        // module's app starts.
        var task = module.Path == ":" ? "bootRun" : module.Path + ":bootRun";
        var tasks = new[] { task };
        if (settings.Arguments.Length > 0)
            tasks = [.. tasks, $"--args={settings.Arguments}"];
        if (settings.WorkingDirectory is not null)
        {
            // bootRun starts the app in the project directory unless its
            // build file says otherwise.
            output.WriteLine("Note: bootRun starts the app in " + module.Directory +
                             "; set workingDir in its build file to change that. " +
                             "The working directory in Run Settings isn't used.");
        }
        // Without debugging, Gradle runs the task directly and no init script is written.
        if (debugPort is null)
            return await gradle.RunGradleAsync(buildContext, tasks, output, cancellationToken, settings.Environment);

        // bootRun forks a second JVM (the app) that the debug agent must be on.
        // Pass it to bootRun via a throwaway init script in its own
        // temporary directory.
        var scratch = Directory.CreateTempSubdirectory("tordatia-bootrun-");
        try
        {
            var init = Path.Combine(scratch.FullName, "tordatia-debug.gradle");
            await File.WriteAllTextAsync(init,
                "allprojects {\r\n" +
                "    tasks.matching { it.name == 'bootRun' }.configureEach { task ->\r\n" +
                "        task.jvmArgs(project.property('tordaTiaDebugAgent'))\r\n" +
                "    }\r\n" +
                "}", cancellationToken);
            // Options and the property come before the task list built above.
            return await gradle.RunGradleAsync(buildContext,
                [.. new[] { "--no-configuration-cache", "--init-script", init,
                    $"-PtordaTiaDebugAgent={jvmArgs}" }, .. tasks],
                output, cancellationToken, settings.Environment);
        }
        finally
        {
            try
            {
                // Deletes the directory recursively only after Gradle has finished with the
                // script; errors other than IOException still propagate.
                scratch.Delete(true);
            }
            catch (IOException)
            {
                // Cleanup is best effort.
            }
        }
    }

    private static string? FirstSource(string directory)
    {
        var main = Path.Combine(directory, "src", "main", "java");
        // Returns the first file in enumeration order, which isn't sorted.
        return Directory.Exists(main)
            ? Directory.EnumerateFiles(main, "*.java", SearchOption.AllDirectories).FirstOrDefault()
            : null;
    }

    /// <summary>
    /// Reads the app's URL from the line where the embedded web server reports
    /// its port, with any context path given on that same line.
    /// </summary>
    internal static string? StartedUrl(string line)
    {
        var match = Started().Match(line);
        if (match is not { Success: true })
            return null;
        var context = ContextPath().Match(line);
        // An empty or missing context path leaves just the trailing slash after the port.
        var path = context is { Success: true } ? context.Groups[1].Value.TrimEnd('/') : string.Empty;
        return "http://localhost:" + match.Groups[1].Value + path + "/";
    }

    /// <summary>
    /// Accepts "port", "ports" and "port(s)", with an optional colon before the number.
    /// </summary>
    [GeneratedRegex(@"\b(?:Tomcat|Jetty|Undertow|Netty)\s+started on ports?\s*(?:\(s\))?:?\s*(\d+)")]
    private static partial Regex Started();

    [GeneratedRegex(@"with context path '([^']*)'")]
    private static partial Regex ContextPath();

    /// <summary>
    /// Watches a spring-boot:run/bootRun for the debugger hand-shake and opens
    /// the app in the browser once it reports its URL.
    /// </summary>
    private sealed class StartedWatch : IOutputPane
    {
        private readonly IOutputPane inner;
        private readonly Action<string> openBrowser;
        /// <summary>
        /// Continuations run asynchronously so PrepareAsync doesn't resume inline on the thread
        /// writing output or polling.
        /// </summary>
        private readonly TaskCompletionSource _listening =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set to 1 by the first URL so the browser opens at most once even if several lines report
        /// ports.
        /// </summary>
        private int _opened;

        public StartedWatch(IOutputPane inner, Action<string> openBrowser)
        {
            this.inner = inner;
            this.openBrowser = openBrowser;
        }

        public Task Listening => _listening.Task;
        /// <summary>
        /// TrySetResult lets both the port poller and the output line signal without failing on the
        /// second call.
        /// </summary>
        public void SetListening() => _listening.TrySetResult();

        public string Name => inner.Name;
        /// <summary>
        /// Text passed to Write is forwarded only; just WriteLine text is checked for the agent and
        /// URL.
        /// </summary>
        public void Write(string text) => inner.Write(text);

        public void WriteLine(string text = "")
        {
            inner.WriteLine(text);
            // This text is what the JDWP agent prints once it listens, so it signals readiness
            // when the app's output reaches this pane.
            if (text.Contains("Listening for transport dt_socket", StringComparison.Ordinal))
                SetListening();
            var url = StartedUrl(text);
            if (url is not null && Interlocked.Exchange(ref _opened, 1) == 0)
                openBrowser(url);
        }

        public void Clear() => inner.Clear();
        public void Activate() => inner.Activate();
    }
}
