using TordaTia.Sdk;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Runs Maven/Gradle projects' unit tests, with Surefire's XML reports or the Gradle init script's events as
/// results — no extra test libraries are needed in the project. Test identity is <c>ClassName#method</c> (just
/// the method, without any parameter list or <c>[N]</c> / <c>(…)</c> suffix, so it stays the same whether the
/// test came from a source scan or from a result).
/// </summary>
internal sealed partial class JUnitProvider : ITestProvider
{
    /// <summary>An Android module's tests need the Android SDK in the environment; a plain module gets none.</summary>
    private static IReadOnlyDictionary<string, string>? AndroidSdk(Module module) =>
        module.IsAndroid ? AndroidGradleProvider.SdkEnvironment(module.GradleRoot, null, module.CompileSdk) : null;

    private MavenBuildProvider? maven;
    private GradleBuildProvider? gradle;
    private GradleProjectSystem? gradleProjects;
    private JavaDebugProvider? debugger;

    public JUnitProvider(MavenBuildProvider maven, GradleBuildProvider gradle, GradleProjectSystem? gradleProjects = null,
        JavaDebugProvider? debugger = null)
    {
        this.maven = maven;
        this.gradle = gradle;
        this.gradleProjects = gradleProjects;
        this.debugger = debugger;
    }

    public string Id => "junit";
    public string DisplayName => "Java (JUnit)";

    public Task<IReadOnlyList<TestCase>> DiscoverAsync(string workspaceRoot, IOutputPane output,
        CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<TestCase>>(() =>
        {
            var tests = new List<TestCase>();
            foreach (var module in Modules(workspaceRoot))
            {
                var testRoot = Path.Combine(module.Directory, "src", "test", "java");
                // Modules without src/test/java contribute no tests.
                if (!Directory.Exists(testRoot)) continue;

                // Scan the project's own test sources.
                foreach (var file in Directory.EnumerateFiles(testRoot, "*.java", SearchOption.AllDirectories))
                    tests.AddRange(ParseTestClass(File.ReadAllText(file), file, module.Name));
            }

            return tests;
        }, cancellationToken);

    /// <summary>
    /// The projects with a build manifest under <paramref name="root"/>: the whole Gradle build
    /// (subprojects included), or every Maven <c>pom.xml</c> project up to four levels below it.
    /// </summary>
    private List<Module> Modules(string root)
    {
        var modules = new List<Module>();
        if (GradleBuild.IsBuildRoot(root))
        {
            // A Gradle build: each subproject (the root included, for its own tests) — Android
            // modules' unit-test tasks are variant-suffixed: `testDebugUnitTest`.
            var (rootName, root1, subprojects) = gradleProjects?.Read(root) ?? GradleBuild.Read(root);
            // The root project comes first; its path is ":", so it takes the build's name.
            foreach (var project in new[] { root1 }.Concat(subprojects))
                modules.Add(new Module(project.Directory, project.Path == ":" ? rootName : project.Name,
                    IsGradle: true, GradlePath: project.Path, GradleRoot: root,
                    project.Android is { } android ? "test" + AndroidModule.Capitalize(android.DefaultVariant) + "UnitTest" : "test",
                    project.Android?.CompileSdk));
        }
        else
        {
            // Maven projects: a single pom.xml, or a repository that is just a folder of Maven projects.
            var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true };
            foreach (var pom in Directory.EnumerateFiles(root, "pom.xml", options))
            {
                var directory = Path.GetDirectoryName(pom)!;
                // Any path part named target, node_modules or .git excludes the pom.
                if (directory.Split(Path.DirectorySeparatorChar).Any(part =>
                        part is "target" or "node_modules" or ".git")) continue; // generated poms and interiors
                modules.Add(new Module(directory, MavenPom.Read(pom).DisplayName, IsGradle: false, GradlePath: null,
                    GradleRoot: root));
            }
        }

        return modules;
    }

    /// <summary>Pulls the test methods out of one Java test source.</summary>
    internal static List<TestCase> ParseTestClass(string source, string file, string module)
    {
        var packageName = PackageDeclaration().Match(source);
        // The class name comes from the file name, not from a class declaration, so methods of
        // nested classes get the outer class's id.
        var full = (packageName.Success ? packageName.Groups[1].Value + "." : "") + Path.GetFileNameWithoutExtension(file);

        var found = new List<TestCase>();
        var pending = false;
        var lines = source.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            // An annotation sets pending until the next line with a method declaration, so an
            // annotation on its own line or on the declaration's line both work. Overloaded test
            // methods produce entries with the same id.
            if (TestAnnotation().IsMatch(line)) pending = true;
            if (!pending) continue;
            var declaration = MethodDeclaration().Match(line);
            if (!declaration.Success) continue;

            var method = declaration.Groups[1].Value;
            // Group[0] is the module name, which RunAsync uses to find the module again; Line is
            // 1-based.
            found.Add(new TestCase(full + "#" + method, method, [module, full]) { File = file, Line = index + 1 });
            pending = false;
        }

        return found;
    }

    public async Task RunAsync(string workspaceRoot, IReadOnlyList<TestCase> tests, ITestRunSink sink,
        IOutputPane output, CancellationToken cancellationToken)
    {
        var modules = Modules(workspaceRoot);
        foreach (var group in tests.GroupBy(t => t.Group[0]))
        {
            var module = modules.FirstOrDefault(m => m.Name == group.Key);
            // Tests whose module is no longer found get no result.
            if (module is null) continue;

            // Keys are class names such as "a.BTest". They name the report files and are matched
            // against Surefire's summary lines.
            var byClass = group.GroupBy(t => t.Id.Split('#')[0]).ToDictionary(g => g.Key, g => g.ToList());
            var reports = module.IsGradle
                ? Path.Combine(module.Directory, "build", "test-results", module.TestTask)
                : Path.Combine(module.Directory, "target", "surefire-reports");
            if (Directory.Exists(reports)) // otherwise an earlier run's results replay as this run's
                foreach (var className in byClass.Keys)
                    File.Delete(Path.Combine(reports, "TEST-" + className + ".xml"));

            // There is one build per module, covering all of its selected tests.
            var command = await CommandAsync(module, [.. group], debugPort: null, output, cancellationToken);
            if (command is null) continue;
            var (tool, arguments, directory, initScripts) = command.Value;

            output.WriteLine("> " + tool + " " + string.Join(' ', arguments));

            var reported = new HashSet<string>(StringComparer.Ordinal);
            var events = new GradleEvents(sink, module.Directory);
            try
            {
                await RunAsync(tool, arguments, directory, AndroidSdk(module), line =>
                {
                    if (line.StartsWith(GradleEventPrefix, StringComparison.Ordinal))
                    {
                        // Event lines are neither shown in the pane nor matched as Surefire
                        // summary lines.
                        events.Read(line[GradleEventPrefix.Length..]);
                        return;
                    }

                    output.WriteLine(line);
                    // A class's own results land in its XML report the moment it finishes - nothing need
                    // wait for the whole build to end.
                    var done = ClassFinished().Match(line);
                    if (done.Success && byClass.ContainsKey(done.Groups[1].Value))
                    {
                        Thread.Sleep(50); // give the report's write a moment to land
                        ReportClassResults(done.Groups[1].Value);
                    }
                }, cancellationToken);
            }
            finally
            {
                // The last merged test is flushed even when the build failed or was cancelled.
                events.Complete();
                try { initScripts?.Delete(true); } catch (IOException) { /* read-only leftovers */ }
            }

            if (!events.Any) // no init-script events: read the reports instead
                foreach (var className in byClass.Keys)
                    ReportClassResults(className);

            // This is called from the output handler as soon as a class's summary line appears,
            // and again for every class after the build. The reported set keeps each class to one
            // report.
            void ReportClassResults(string className)
            {
                var file = Path.Combine(reports!, "TEST-" + className + ".xml");
                if (!reported.Add(className) || !File.Exists(file)) return; // reported already, or no XML

                foreach (var result in ParseReport(File.ReadAllText(file), module.Directory))
                    sink.Finished(result);
            }
        }
    }

    /// <summary>
    /// Debug Test: starts the test's JVM waiting for a debugger on a free port and attaches to it; the run is
    /// stopped if the attach fails.
    /// </summary>
    public async Task<DebugLaunch?> PrepareDebugAsync(string workspaceRoot, TestCase test, BuildContext context,
        IOutputPane output, CancellationToken cancellationToken)
    {
        // Without a debugger, or when its install fails, there is no debug launch.
        if (debugger is null || !await debugger.EnsureInstalledAsync(output, cancellationToken)) return null;

        var port = FreePort();
        var waiting = await StartWaitingForDebuggerAsync(workspaceRoot, test, port, output, cancellationToken);
        if (waiting is null) return null;
        // The port returned is the one that was passed in.
        var (run, _) = waiting.Value;

        var launch = await debugger.AttachAsync(test.Name, port, test.File, output, cancellationToken);
        // Without this the test JVM would stay suspended, holding the port, with no debugger
        // coming.
        if (launch is null) run.Cancel();

        return launch;
    }

    /// <summary>
    /// Starts the test JVM with <c>address=localhost:<paramref name="port"/>,suspend=y</c> and settles once it's
    /// listening; cancelling the returned source stops the build.
    /// </summary>
    internal async Task<(CancellationTokenSource Stop, int Port)?> StartWaitingForDebuggerAsync(string workspaceRoot,
        TestCase test, int port, IOutputPane output, CancellationToken cancellationToken)
    {
        var module = Modules(workspaceRoot).FirstOrDefault(m => m.Name == test.Group[0]);
        if (module is null)
        {
            output.WriteLine("The project " + test.Group[0] + " wasn't found in the folder.");
            return null;
        }

        var command = await CommandAsync(module, [test], port, output, cancellationToken);
        if (command is null) return null;
        var (tool, arguments, directory, initScripts) = command.Value;

        output.WriteLine("> " + tool + " " + string.Join(' ', arguments));

        // Continuations run off the completing thread, so the awaiting code never runs inline on
        // the process output reader or on the port poller.
        var listening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stop = new CancellationTokenSource();
        // The build is not awaited here. It keeps running after this method returns, until the
        // caller cancels the returned source.
        var build = RunAsync(tool, arguments, directory, AndroidSdk(module), line =>
        {
            if (line.StartsWith(GradleEventPrefix, StringComparison.Ordinal))
            {
                if (DescribeEvent(line[GradleEventPrefix.Length..]) is { } summary)
                    output.WriteLine(summary);
                return;
            }

            output.WriteLine(line);
            // The JDWP agent prints this line once it listens.
            if (line.Contains("Listening for transport dt_socket", StringComparison.Ordinal)) listening.TrySetResult();
        }, stop.Token);

        // Besides the agent's own line, watch for the port itself to be listened on.
        _ = Task.Run(async () =>
        {
            while (!listening.Task.IsCompleted)
            {
                if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port))
                    listening.TrySetResult();
                await Task.Delay(250);
            }
        });

        // Whenever the build ends, whether it exited, failed or was stopped, this releases the
        // wait below at once instead of letting it run to its five-minute limit. Once listening is
        // already set, the cancel does nothing. The init script folder is removed only here,
        // because Gradle reads it for the whole run.
        _ = build.ContinueWith(_ =>
        {
            listening.TrySetCanceled();
            try { initScripts?.Delete(true); }
            catch (IOException) { /* read-only leftovers */ }
        }, TaskScheduler.Default);

        try
        {
            // WaitAsync throws TimeoutException after five minutes. The TrySetCanceled from a
            // finished build surfaces as an OperationCanceledException, as does the caller's
            // token.
            await listening.Task.WaitAsync(TimeSpan.FromMinutes(5), cancellationToken);
            return (stop, port);
        }
        catch (Exception error) when (error is OperationCanceledException or TimeoutException)
        {
            // Cancelling stop makes RunAsync kill the whole process tree.
            stop.Cancel();
            if (!cancellationToken.IsCancellationRequested)
                output.WriteLine("The test's JVM didn't start waiting for the debugger (did the tests compile?), so there's nothing to attach to.");
            return null;
        }
    }

    /// <summary>A human-readable line for one <see cref="GradleInitScript"/> event, or null for "no output".</summary>
    private static string? DescribeEvent(string json)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // Started events produce no line.
            if (root.GetProperty("event").GetString() != "finished") return null;

            // SKIPPED and any other outcome pass through unchanged.
            var outcome = root.GetProperty("outcome").GetString() switch
            {
                "SUCCESS" => "PASSED",
                "FAILURE" => "FAILED",
                var other => other,
            };
            // Example: "a.BTest > add(): PASSED", followed by the output on the next line when it
            // isn't blank.
            var result = root.GetProperty("className").GetString() + " > " + root.GetProperty("name").GetString() + ": " + outcome;

            return root.TryGetProperty("output", out var text) && text.GetString()?.TrimEnd() is { Length: > 0 } output
                ? result + Environment.NewLine + output
                : result;
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null; // forward compatibility: an event from a newer init script is just not understood
        }
    }

    /// <summary>
    /// An unused local TCP port for the debugged run's JDWP agent (bind-then-release — no fixed range to
    /// collide with unrelated software).
    /// </summary>
    internal static int FreePort()
    {
        // Port 0 lets the operating system choose a port; the listener is disposed on return,
        // which releases the port for the JVM.
        using var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>The test run's tool command: Gradle (through the init script) or Maven, or null when no runner
    /// is found. <paramref name="debugPort"/> (Debug Test) parks the test JVM at that port behind a
    /// <c>suspend=y</c> JDWP agent until the debugger attaches.</summary>
    private async Task<(string Tool, string[] Arguments, string Directory, DirectoryInfo? InitScripts)?> CommandAsync(
        Module module, IReadOnlyList<TestCase> tests, int? debugPort, IOutputPane output, CancellationToken cancellationToken)
    {
        var jdwp = $"-agentlib:jdwp=transport=dt_socket,server=y,suspend=y,address=localhost:{debugPort}";

        if (module.IsGradle)
        {
            if (await gradle!.EnsureGradleAsync(module.GradleRoot, output, cancellationToken) is not { } gradleCommand)
                return null;

            // Each run gets a fresh folder; the caller deletes it once the build has ended.
            var scripts = Directory.CreateTempSubdirectory("tordatia-junit-");
            var initScript = Path.Combine(scripts.FullName, "tordatia-tests.gradle");
            await File.WriteAllTextAsync(initScript, GradleInitScript, cancellationToken);

            // Example: GradlePath ":app" with TestTask "testDebugUnitTest" gives
            // ":app:testDebugUnitTest"; the root project gives the bare task name.
            var path = module.GradlePath == ":" ? module.TestTask : module.GradlePath + ":" + module.TestTask;
            var arguments = new List<string>
            {
                // Plain text only: no color escapes in the pane.
                "--console=plain",
                "--no-configuration-cache",
                "--init-script", initScript,
                "-PtordaTiaTests=true", // the init script's trigger — see its head comment
            };
            // Only a debugged run's test JVM carries the agent that makes it wait.
            arguments.AddRange(debugPort is null ? [] : new[] { "-PtordaTiaDebugAgent=" + jdwp });
            arguments.Add(path);
            arguments.Add("--rerun"); // --tests clauses don't re-run an UP-TO-DATE test task
            // Gradle's filter takes dots: "a.BTest#add" becomes "a.BTest.add".
            arguments.AddRange(tests.SelectMany(t => new[] { "--tests", t.Id.Replace('#', '.') }));
            return (gradleCommand, arguments.ToArray(), module.GradleRoot, scripts);
        }
        else
        {
            var tool = maven!.FindMaven(module.Directory);
            if (tool is null)
            {
                output.WriteLine("Maven wasn't found: install it or add a Maven wrapper (mvnw), or set its path in Tools › Options › Java.");
                return null;
            }

            // Surefire's filter: one Class#method+method clause per class.
            var filter = string.Join(',',
                tests.GroupBy(t => t.Id.Split('#')[0]).Select(c => c.Key + "#" +
                    string.Join('+', c.Select(t => t.Name))));
            var arguments = new List<string>
            {
                "-B", "test", "-Dtest=" + filter,
                "-Dsurefire.failIfNoSpecifiedTests=false", "-DfailIfNoTests=false",
            };
            // A debugged run forks a single test JVM, waiting behind the agent.
            arguments.AddRange(debugPort is null ? [] : new[] { "-DforkCount=1", "-Dmaven.surefire.debug=" + jdwp });
            // Maven runs in the module's folder, Gradle in the build root.
            return (tool, arguments.ToArray(), module.Directory, null);
        }
    }

    /// <summary>Merges two results for the same test id (overloads or repeats): a failure wins, durations add up
    /// and outputs are joined.</summary>
    private static TestResult Combine(TestResult earlier, TestResult result) => earlier with
    {
        Outcome = earlier.Outcome == TestOutcome.Failed || result.Outcome == TestOutcome.Failed ? TestOutcome.Failed : result.Outcome,
        Duration = earlier.Duration + result.Duration,
        Message = earlier.Message ?? result.Message,
        StackTrace = earlier.StackTrace ?? result.StackTrace,
        File = earlier.File ?? result.File,
        Line = earlier.File is null ? result.Line : earlier.Line,
        Output = earlier.Output is null ? result.Output : result.Output is null ? earlier.Output : earlier.Output + "\n" + result.Output,
    };

    /// <summary>Reads one JUnit XML report (Surefire's or Gradle's) into a result per test.</summary>
    internal static List<TestResult> ParseReport(string xml, string moduleDirectory)
    {
        var results = new Dictionary<string, TestResult>(StringComparer.Ordinal);
        foreach (var testCase in XDocument.Parse(xml).Descendants("testcase"))
        {
            var className = (string?)testCase.Attribute("classname");
            var name = (string?)testCase.Attribute("name");
            if (className is null || name is null) continue;

            var methodPart = MethodPart().Match(name);
            // "add(int)[2]" and "add()" both give the id "a.BTest#add", matching the id from the
            // source scan. A name that doesn't start with a word character is used whole.
            var id = className + "#" + (methodPart.Success ? methodPart.Groups[1].Value : name);
            // Both failure and error elements count as failed.
            var failure = testCase.Element("failure") ?? testCase.Element("error");
            var skipped = testCase.Element("skipped");
            var outcome = failure is not null ? TestOutcome.Failed : skipped is not null ? TestOutcome.Skipped : TestOutcome.Passed;
            var trace = failure?.Value.Trim();
            var (file, line) = FailureLocation(trace, className, moduleDirectory);

            var result = new TestResult(id, outcome)
            {
                Duration = double.TryParse((string?)testCase.Attribute("time"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                    ? TimeSpan.FromSeconds(seconds)
                    : TimeSpan.Zero,
                Message = (string?)failure?.Attribute("message") ?? (string?)skipped?.Attribute("message"),
                StackTrace = trace,
                File = file,
                Line = line,
                Output = testCase.Element("system-out")?.Value.Trim(),
            };
            // Overloads and repeats share an id, so their entries are merged into one result.
            results[id] = results.TryGetValue(id, out var earlier) ? Combine(earlier, result) : result;
        }

        return results.Values.ToList();
    }

    /// <summary>The test source and line of the first stack frame inside the failing test class, or no location.</summary>
    private static (string? File, int Line) FailureLocation(string? trace, string className, string moduleDirectory)
    {
        if (trace is null) return (null, 0);

        foreach (Match frame in StackFrame().Matches(trace))
        {
            // The first frame whose type starts with the class name wins, so frames of its nested
            // classes and lambdas (with "$") count too.
            if (!frame.Groups["type"].Value.StartsWith(className, StringComparison.Ordinal)) continue;

            // The path comes from the class name rather than from the frame's file name, and
            // points into src/test/java only; otherwise no location is given.
            var source = Path.Combine(moduleDirectory, "src", "test", "java",
                className.Replace('.', Path.DirectorySeparatorChar) + ".java");
            if (File.Exists(source))
                return (source, int.Parse(frame.Groups["line"].Value, CultureInfo.InvariantCulture));
        }

        return (null, 0);
    }

    /// <summary>Runs the build tool, handing each output line (stdout and stderr) to <paramref name="onLine"/>.</summary>
    private static async Task RunAsync(string tool, string[] arguments, string directory,
        IReadOnlyDictionary<string, string>? environment, Action<string> onLine, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
            WorkingDirectory = directory,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // These values override the inherited environment for the child process only.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;

        using var process = new Process { StartInfo = start };
        // Data is null once a stream closes; that call carries no line.
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) onLine(line); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is { } line) onLine(line); };
        // Output handlers run on thread-pool threads, and stdout and stderr can deliver lines at
        // the same time, which is why GradleEvents takes a lock.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException)
        {
            // The token only stops waiting — the test JVMs the tool started would otherwise outlive it with
            // the JDWP port still bound. Kill the whole tree on cancellation, then let the cancellation propagate.
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* already gone */ }
            // Rethrowing lets callers see the cancellation.
            throw;
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*package\s+([\w.]+)\s*;", System.Text.RegularExpressions.RegexOptions.Multiline)]
    private static partial System.Text.RegularExpressions.Regex PackageDeclaration();

    [System.Text.RegularExpressions.GeneratedRegex(@"@(Test|ParameterizedTest|RepeatedTest|TestFactory|TestTemplate)\b")]
    private static partial System.Text.RegularExpressions.Regex TestAnnotation();

    /// <summary>
    /// This is applied only after a test annotation. It takes the first identifier followed by "("
    /// after a return type, so "void add(" gives "add".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:void|[\w<>\[\],.? ]+)\s+(\w+)\s*\(")]
    private static partial System.Text.RegularExpressions.Regex MethodDeclaration();

    /// <summary>Reports name a method "name()" or "name(Type)", "name()[N]" and the like — the id keeps only the
    /// method name.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(\w+)")]
    private static partial System.Text.RegularExpressions.Regex MethodPart();

    /// <summary>maven-surefire-plugin's per-class summary line: "Tests run: …, Time elapsed: … in &lt;class&gt;" —
    /// written once the class is done, so its XML report is on disk too.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"Tests run:.*\bin\s+([\w.$]+)\s*$")]
    private static partial System.Text.RegularExpressions.Regex ClassFinished();

    /// <summary>One Java stack frame: "at [module/]type.method(File.java:line)".</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"at (?:[^\s/()]*/+)?(?<type>[\w.$]+)\.\w+\((?<file>\w+\.java):(?<line>\d+)\)")]
    private static partial System.Text.RegularExpressions.Regex StackFrame();

    /// <summary>The start of the init script's event lines.</summary>
    private const string GradleEventPrefix = "##tordatia-test ";

    /// <summary>The init script prints each test's start and result as a <c>##tordatia-test {json}</c>
    /// line, with the test's method (not its display name) and its output, for Test Explorer.
    /// <c>-PtordaTiaDebugAgent=-agentlib:jdwp=…</c> adds that agent to every <c>Test</c> task's JVM and runs a
    /// single fork — which is how Debug Test parks the JVM until the debugger attaches.</summary>
    private const string GradleInitScript = """
        // TordaTia Studio: prints each test's start and result as a "##tordatia-test {json}" line, with the
        // test's method (not its display name) and its output, for Test Explorer.
        // -PtordaTiaDebugAgent=-agentlib:jdwp=…: the test JVM waits for a debugger (Debug Test).
        def debugAgent = gradle.startParameter.projectProperties['tordaTiaDebugAgent']
        if (gradle.startParameter.projectProperties['tordaTiaTests']) {
            allprojects {
                tasks.withType(Test).configureEach { task ->
                    if (debugAgent) {
                        task.jvmArgs(debugAgent)
                        task.maxParallelForks = 1
                    }
                    def output = [:].withDefault { new StringBuilder() }
                    def emit = { Map event -> println('##tordatia-test ' + groovy.json.JsonOutput.toJson(event)) }
                    task.addTestOutputListener({ descriptor, event -> output[descriptor] << event.message } as TestOutputListener)
                    task.addTestListener(new TestListener() {
                        void beforeSuite(TestDescriptor suite) { }
                        void afterSuite(TestDescriptor suite, TestResult result) { }
                        void beforeTest(TestDescriptor test) {
                            emit([event: 'started', className: test.className, name: test.name])
                        }
                        void afterTest(TestDescriptor test, TestResult result) {
                            def failure = result.exception
                            def trace = null
                            if (failure != null) {
                                def writer = new StringWriter()
                                failure.printStackTrace(new PrintWriter(writer))
                                trace = writer.toString()
                            }
                            emit([
                                event: 'finished',
                                className: test.className,
                                name: test.name,
                                outcome: result.resultType.name(),
                                milliseconds: result.endTime - result.startTime,
                                message: failure?.message,
                                stackTrace: trace,
                                output: output.remove(test)?.toString(),
                            ])
                        }
                    })
                }
            }
        }
        """;

    /// <summary>
    /// GradleRoot holds the workspace root for Maven modules as well; it is read only on the Gradle
    /// and Android paths.
    /// </summary>
    private sealed record Module(string Directory, string Name, bool IsGradle, string? GradlePath, string GradleRoot,
        string TestTask = "test", int? CompileSdk = null)
    {
        /// <summary>Android modules run a variant's unit-test task instead of plain <c>test</c>.</summary>
        public bool IsAndroid => TestTask != "test";
    }

    /// <summary>Turns the init script's event lines into started/finished notifications; a test's results
    /// (repeats, parameterized runs) are merged until another test's event arrives.</summary>
    internal sealed class GradleEvents
    {
        private ITestRunSink sink;
        private string moduleDirectory;
        private readonly Lock _gate = new();
        private readonly HashSet<string> _started = new(StringComparer.Ordinal);
        private TestResult? _pending;

        public GradleEvents(ITestRunSink sink, string moduleDirectory)
        {
            this.sink = sink;
            this.moduleDirectory = moduleDirectory;
        }

        /// <summary>Whether any event was read at all.</summary>
        public bool Any { get; private set; }

        public void Read(string json)
        {
            JsonDocument document;
            // A line that isn't JSON is dropped and doesn't set Any.
            try { document = JsonDocument.Parse(json); }
            catch (JsonException) { return; }

            using (document)
            {
                var root = document.RootElement;
                // Events without a string className and name are ignored.
                if (String(root, "className") is not { } className || String(root, "name") is not { } name) return;

                var methodPart = MethodPart().Match(name);
                var id = className + "#" + (methodPart.Success ? methodPart.Groups[1].Value : name);
                lock (_gate)
                {
                    Any = true;
                    // An event for a different id closes the merged result. Repeats and
                    // parameterized invocations of one method arrive back to back, so they are
                    // reported as a single result. The sink is called inside the lock, so
                    // notifications keep the order of the lines.
                    if (_pending is not null && _pending.Id != id) Flush();

                    if (String(root, "event") == "started")
                    {
                        // A repeated or parameterized method sends a started event per invocation;
                        // only the first one reaches the sink.
                        if (_started.Add(id)) sink.Started(id);
                        return;
                    }

                    var trace = String(root, "stackTrace")?.Trim();
                    var (file, line) = FailureLocation(trace, className, moduleDirectory);
                    // Any other outcome, or none at all, counts as passed.
                    var outcome = String(root, "outcome") switch
                    {
                        "FAILURE" => TestOutcome.Failed,
                        "SKIPPED" => TestOutcome.Skipped,
                        _ => TestOutcome.Passed,
                    };
                    var result = new TestResult(id, outcome)
                    {
                        Duration = root.TryGetProperty("milliseconds", out var elapsed) && elapsed.TryGetDouble(out var milliseconds)
                            ? TimeSpan.FromMilliseconds(milliseconds)
                            : TimeSpan.Zero,
                        Message = String(root, "message"),
                        StackTrace = trace,
                        File = file,
                        Line = line,
                    };
                    // Blank output becomes null, so Combine doesn't join in empty lines.
                    result.Output = String(root, "output")?.Trim() is { Length: > 0 } output ? output : null;
                    _pending = _pending is null ? result : Combine(_pending, result);
                }
            }
        }

        /// <summary>Reports the last test still being merged.</summary>
        public void Complete()
        {
            // This is called after the build ends, also on failure or cancellation, so the last
            // merged test is still reported.
            lock (_gate) Flush();
        }

        private void Flush()
        {
            if (_pending is not null) sink.Finished(_pending);
            _pending = null;
        }

        private static string? String(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
