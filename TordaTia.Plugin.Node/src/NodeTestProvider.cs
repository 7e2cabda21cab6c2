using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>
/// Finds and runs a Node.js workspace's tests with <b>Vitest</b>, <b>Jest</b>, <b>node --test</b>
/// or the Angular CLI. Vitest, Jest and Angular write a JSON report; <b>node --test</b> writes a
/// JUnit report.
/// </summary>
internal sealed partial class NodeTestProvider : ITestProvider
{
    /// <summary>
    /// A test's id is its file path relative to the workspace root, followed by its suite and
    /// test names, joined by this separator.
    /// </summary>
    private const string Separator = "::";

    private NodeVersions _versions;
    private NodeDebugProvider _debugger;

    public NodeTestProvider(NodeVersions versions, NodeDebugProvider? debugger = null)
    {
        _versions = versions;
        // Stays null when no debug provider is given; PrepareDebugAsync checks for that.
        _debugger = debugger!;
    }

    public string Id => "node";
    public string DisplayName => "Node.js (Vitest, Jest, node --test, Angular)";

    /// <summary>
    /// Lists the tests declared in every test file of every package.
    /// </summary>
    public Task<IReadOnlyList<TestCase>> DiscoverAsync(string workspaceRoot, IOutputPane output, CancellationToken cancellationToken)
    {
        List<TestPackage> packages = FindPackages(workspaceRoot);
        List<TestCase> tests = [];
        // Two tests declared with the same suite and test names share an id; only the first is
        // listed, since ids must be unique.
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (TestPackage package in packages)
        {
            foreach (string file in package.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string text;
                try
                {
                    text = File.ReadAllText(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable test file is skipped, and its tests are not listed.
                    continue;
                }
                // The id uses the workspace-relative path; the tree uses the package-relative one.
                string path = Relative(workspaceRoot, file);
                string local = Relative(package.Directory, file);
                foreach (NodeTestDeclaration test in NodeTestSource.Parse(text))
                {
                    string id = IdFor(path, test.Names);
                    if (!ids.Add(id))
                    {
                        continue;
                    }

                    // The tree reads package (when there are several), file, then the enclosing suites.
                    List<string> tree = [
                        .. packages.Count > 1 ? [package.Name] : Array.Empty<string>(),
                        local,
                        .. test.Names.SkipLast(1),
                    ];
                    tests.Add(new TestCase(id, test.Names[^1], tree) { File = file, Line = test.Line });
                }
            }
        }
        if (packages.Count > 0)
        {
            output.WriteLine($"Found {tests.Count} test(s) in {string.Join(", ", packages.Select(p => $"{p.Name} ({p.Framework})"))}.");
        }
        return Task.FromResult<IReadOnlyList<TestCase>>(tests);
    }

    /// <summary>
    /// For example, "src/a.test.ts" with names ["math", "adds"] gives "src/a.test.ts::math::adds".
    /// </summary>
    internal static string IdFor(string relativeFile, IEnumerable<string> names) => string.Join(Separator, [relativeFile, .. names]);

    /// <summary>
    /// The workspace root and each member folder it lists that has a <c>package.json</c> of its
    /// own. A package is kept when it has test files and a known test framework; a
    /// <c>package.json</c> that can't be read is skipped, and an unreadable root yields nothing.
    /// </summary>
    internal static List<TestPackage> FindPackages(string workspaceRoot)
    {
        List<TestPackage> packages = [];
        string packageJson = Path.Combine(workspaceRoot, "package.json");
        // Without a root package.json nothing is found, even if member folders exist.
        if (!File.Exists(packageJson)) { return packages; }
        NodePackage root;
        List<string> members;
        try
        {
            root = NodePackage.Read(packageJson);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return packages;
        }
        members = root.WorkspaceFolders();
        // The root comes first. A member whose package.json can't be read becomes null in TryRead
        // and is dropped by OfType.
        foreach (NodePackage package in members.Select(w => TryRead(Path.Combine(w, "package.json"))).OfType<NodePackage>().Prepend(root))
        {
            string directory = package.Directory;
            // Other member folders are excluded from this package's file search, so a member's
            // tests are never also listed under the root.
            List<string> others = [.. members.Where(w => !string.Equals(w, package.Directory, StringComparison.OrdinalIgnoreCase))];
            List<string> files = NodeTestSource.FindFiles(directory, others);
            // Packages without test files are dropped before framework detection reads any file.
            if (files.Count <= 0) { continue; }
            if (FrameworkFor(package, files, root) is { } framework)
            {
                packages.Add(new TestPackage(package.Directory, package.Name ?? Path.GetFileName(package.Directory), framework, files));
            }
        }
        return packages;
    }

    private static NodePackage? TryRead(string path)
    {
        try { return NodePackage.Read(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// How to run a package's tests: by its test script first, then by the package's or the
    /// root's dependencies, then by a <c>node:test</c> import near the top of a test file.
    /// </summary>
    internal static NodeTestFramework? FrameworkFor(NodePackage package, IReadOnlyList<string> files, NodePackage? root = null)
    {
        // With no "test" script, the default pair's Value is null, which becomes "".
        string script = package.Scripts.FirstOrDefault(s => s.Key == "test").Value ?? "";
        // The first match in this order wins, so a script naming several tools picks the earliest
        // check.
        if (Regex.IsMatch(script, @"\bng\s+test\b")) { return NodeTestFramework.Angular; }
        if (Regex.IsMatch(script, @"\bvitest\b")) { return NodeTestFramework.Vitest; }
        if (Regex.IsMatch(script, @"\bjest\b")) { return NodeTestFramework.Jest; }
        // node --test isn't a dependency — node itself runs it.
        if (script.Contains("--test", StringComparison.Ordinal) && Regex.IsMatch(script, @"\bnode\b")) { return NodeTestFramework.Node; }
        // The package's own dependencies are checked before the root's; a null root is skipped.
        foreach (NodePackage candidate in new[] { package, root }.OfType<NodePackage>())
        {
            if (candidate.Dependencies.Any(d => d.Name == "vitest")) { return NodeTestFramework.Vitest; }
            if (candidate.Dependencies.Any(d => d.Name == "jest")) { return NodeTestFramework.Jest; }
        }
        return files.Any(ImportsNodeTest) ? NodeTestFramework.Node : null;
    }

    private static bool ImportsNodeTest(string file)
    {
        try
        {
            // ReadLines is lazy, so only the first forty lines of each file are read.
            return File.ReadLines(file).Take(40).Any(l =>
                l.Contains("\"node:test\"", StringComparison.Ordinal) || l.Contains("'node:test'", StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Runs one package at a time. When every test of a package is requested it runs unfiltered;
    /// results for tests that weren't requested are not forwarded.
    /// </summary>
    public async Task RunAsync(string workspaceRoot, IReadOnlyList<TestCase> tests, ITestRunSink sink, IOutputPane output, CancellationToken cancellationToken)
    {
        List<TestPackage> packages = FindPackages(workspaceRoot);
        // Ids must be unique; ToDictionary throws on a duplicate key.
        Dictionary<string, TestCase> requested = tests.ToDictionary(t => t.Id, StringComparer.Ordinal);
        foreach (TestPackage package in packages)
        {
            // A test with no File is never run; a test belongs to the package whose file list
            // contains its file.
            List<TestCase> mine = [.. tests.Where(t => t.File is { } f && package.Files.Contains(f, StringComparer.OrdinalIgnoreCase))];
            if (mine.Count == 0) { continue; }
            // Every test is marked started up front, because results arrive only after the whole
            // package's process ends.
            foreach (TestCase test in mine) { sink.Started(test.Id); }
            // Compares against a fresh parse of every file, so asking for every test in a package
            // runs it unfiltered.
            bool all = mine.Count == CountTests(package);
            foreach (TestResult result in await RunPackageAsync(workspaceRoot, package, mine, all, output, cancellationToken))
            {
                // An unfiltered run, or a name filter that also matches same-named tests
                // elsewhere, reports tests nobody asked for; only requested ids are forwarded.
                if (requested.ContainsKey(result.Id)) { sink.Finished(result); }
            }
        }
    }

    private static int CountTests(TestPackage package) => package.Files.Sum(file =>
    {
        try { return NodeTestSource.Parse(File.ReadAllText(file)).Count; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    });

    private async Task<List<TestResult>> RunPackageAsync(string root, TestPackage package,
        List<TestCase> tests, bool all, IOutputPane output, CancellationToken cancellationToken)
    {
        // The Guid keeps concurrent runs from sharing a report. node --test writes JUnit XML, the
        // others JSON.
        string report = Path.Combine(Path.GetTempPath(), $"tordatia-{package.Framework.ToString().ToLowerInvariant()}-{Guid.NewGuid():N}" + (package.Framework == NodeTestFramework.Node ? ".xml" : ".json"));
        List<string> requestedFiles = tests.Select(t => t.File!).Distinct(StringComparer.OrdinalIgnoreCase).Select(f => Relative(package.Directory, f!)).ToList();
        string executable;
        List<string> arguments;
        Dictionary<string, string> environment;
        if (package.Framework == NodeTestFramework.Node)
        {
            // The node command of the selected Node.js version.
            executable = _versions.Command;
            // Each --test-reporter pairs with the destination that follows it: spec goes to the
            // output pane, junit to the report file.
            arguments = ["--test", "--test-reporter=spec", "--test-reporter-destination=stdout",
                "--test-reporter=junit", "--test-reporter-destination=" + report];
            // This filter matches leaf names only, so same-named tests in the requested files run
            // too.
            if (!all) { arguments.Add("--test-name-pattern=" + NamePattern(tests.Select(t => t.Name))); }
            // The test files go last, after the flags.
            arguments.AddRange(all ? package.Files.Select(f => Relative(package.Directory, f)) : requestedFiles);
        }
        else if (package.Framework == NodeTestFramework.Angular)
        {
            // ng from the package's node_modules/.bin or one above it, up to the workspace root.
            // --watch=false makes the builder run the tests once.
            if (FindBin(package.Directory, root, "ng") is not { } ng)
            {
                output.WriteLine("The Angular CLI isn't installed in " + package.Name + ": install its dependencies (Tools › Node.js › Install Dependencies), then run the tests again.");
                // Returns no results, so nothing is forwarded for this package.
                return [];
            }
            executable = ng;
            arguments = ["test", "--watch=false", "--reporters=json", "--reporters=default",
                "--output-file=" + report];
            if (!all)
            {
                // One --include per requested file.
                arguments.AddRange(requestedFiles.Select(f => "--include=" + f));
                arguments.Add("--filter=" + FullNamePattern(tests));
            }
        }
        else
        {
            string tool = package.Framework == NodeTestFramework.Vitest ? "vitest" : "jest";
            if (FindBin(package.Directory, root, tool) is not { } bin)
            {
                output.WriteLine(tool + " isn't installed in " + package.Name + ": install its dependencies (Tools › Node.js › Install Dependencies), then run the tests again.");
                return [];
            }
            executable = bin;
            // Vitest's "run" makes it run once instead of watching.
            arguments = package.Framework != NodeTestFramework.Vitest
                ? ["--json", "--outputFile=" + report]
                : ["run", "--reporter=default", "--reporter=json", "--outputFile.json=" + report];
            if (!all) { arguments.AddRange(requestedFiles); arguments.AddRange(["-t", FullNamePattern(tests)]); }
        }
        // The colour variables keep escape codes out of the output; StripAnsi still removes any
        // that reach failure messages.
        environment = NodeTools.Environment(_versions.Current, new Dictionary<string, string> { ["NO_COLOR"] = "1", ["FORCE_COLOR"] = "0", ["CI"] = "1" });
        try
        {
            await ProcessRunner.RunAsync(executable, arguments, package.Directory, environment, output, cancellationToken);
            // The exit code is ignored, because failing tests end the process with an error too;
            // only a missing report counts as a failed run.
            if (!File.Exists(report))
            {
                output.WriteLine($"{package.Framework} wrote no report; see the output above.");
                return [];
            }
            string text = await File.ReadAllTextAsync(report, cancellationToken);
            return package.Framework == NodeTestFramework.Node ? ParseJUnit(text, root, tests) : ParseJson(text, root, tests);
        }
        finally
        {
            // Runs on cancellation and failure as well. Only IOException is swallowed.
            try { File.Delete(report); } catch (IOException) { }
        }
    }

    private static string? FindBin(string directory, string root, string name)
    {
        for (string? d = directory; d is not null; d = Path.GetDirectoryName(d))
        {
            if (NodeTools.FindIn(Path.Combine(d, "node_modules", ".bin"), name) is { } file) { return file; }
            // Stops after checking the root's own node_modules/.bin. A directory outside the root
            // is searched up to the filesystem root.
            if (string.Equals(d.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) { break; }
        }
        return null;
    }

    /// <summary>
    /// An anchored JavaScript regular expression that matches any of the given names literally.
    /// </summary>
    internal static string NamePattern(IEnumerable<string> names) => "^(?:"
        + string.Join('|', names.Distinct().Select(Escape)) + ")$";

    /// <summary>
    /// An anchored JavaScript regular expression that matches each test's full name: its suite
    /// and test names, escaped and joined by <c>" > "</c> or a space.
    /// </summary>
    internal static string FullNamePattern(IEnumerable<TestCase> tests)
        => "^(?:" + string.Join('|', tests.Select(t => string.Join("(?: > | )", NamesOf(t.Id).Select(Escape))).Distinct()) + ")$";

    /// <summary>
    /// "$0" inserts the whole match after a backslash, so "sum(1)" becomes "sum\(1\)".
    /// </summary>
    private static string Escape(string name) => JsRegexSpecial().Replace(name, @"\$0");

    /// <summary>
    /// The first element is the file path, so only suite and test names remain.
    /// </summary>
    private static IEnumerable<string> NamesOf(string id) => id.Split(Separator, StringSplitOptions.None).Skip(1);

    /// <summary>
    /// A debug launch for the test through the debug provider, or <c>null</c> when there is no
    /// provider or the test's file belongs to no package.
    /// </summary>
    public async Task<DebugLaunch?> PrepareDebugAsync(string workspaceRoot, TestCase test, BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        if (_debugger is not null
            && test.File is { } file
            && FindPackages(workspaceRoot).FirstOrDefault(p => p.Files.Contains(file, StringComparer.OrdinalIgnoreCase)) is { } package)
        {
            return await _debugger.PrepareTestAsync(package, workspaceRoot, test, context, output, cancellationToken);
        }
        return null;
    }

    /// <summary>
    /// A JSON report (Vitest's, Jest's or Angular's, all of the same shape): every file, every
    /// assertion and its outcome, with failure messages stripped of colour codes. A file that
    /// failed to load has no assertions and a message instead; every requested test from that
    /// file then fails with it.
    /// </summary>
    internal static List<TestResult> ParseJson(string json, string root, IReadOnlyList<TestCase> requested)
    {
        List<TestResult> results = [];
        // The report's paths may spell the root differently from the workspace; map them back.
        Func<string, string> local = InFolder(root);
        using JsonDocument document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("testResults", out JsonElement files)) { return results; }
        foreach (JsonElement file in files.EnumerateArray())
        {
            string path = local((file.GetProperty("name").GetString() ?? "").Replace('/', Path.DirectorySeparatorChar));
            string relative = Relative(root, path);
            // A missing assertionResults counts as none, so the load-error branch below can apply.
            List<JsonElement> assertions = file.TryGetProperty("assertionResults", out var a) ? [.. a.EnumerateArray()] : [];
            foreach (JsonElement assertion in assertions)
            {
                string[] names = [.. assertion.GetProperty("ancestorTitles").EnumerateArray().Select(a => a.GetString() ?? ""), assertion.GetProperty("title").GetString() ?? ""];
                List<string> failures = assertion.TryGetProperty("failureMessages", out var messages)
                    ? [.. messages.EnumerateArray().Select(m => StripAnsi(m.GetString() ?? ""))]
                    : [];
                string? status = assertion.GetProperty("status").GetString();
                // Any status other than "passed" or "failed" counts as skipped.
                TestOutcome outcome = status switch { "passed" => TestOutcome.Passed, "failed" => TestOutcome.Failed, _ => TestOutcome.Skipped };
                // Several failure messages are joined with a blank line between them.
                string? message = failures.Count > 0 ? string.Join("\n\n", failures) : null;
                (string? failureFile, int failureLine) = FailureLocation(message, root, path, local);
                // Duration is in milliseconds; a missing or non-numeric value gives zero.
                results.Add(new TestResult(IdFor(relative, names), outcome) {
                    Duration = assertion.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? TimeSpan.FromMilliseconds(d.GetDouble()) : TimeSpan.Zero,
                    Message = message is null ? null : FirstLines(message), StackTrace = message,
                    File = failureFile, Line = failureLine,
                });
            }
            // A file that failed to load — no assertions, result.message carrying the error.
            if (assertions.Count == 0 && file.TryGetProperty("message", out var loadError)
                && loadError.GetString() is { Length: > 0 } reason)
            {
                string text = StripAnsi(reason);
                // Matches on full paths. Every requested test in the broken file fails with the
                // same load error.
                results.AddRange(requested
                    .Where(t => t.File is { } f && string.Equals(Path.GetFullPath(f), path, StringComparison.OrdinalIgnoreCase))
                    .Select(t => new TestResult(t.Id, TestOutcome.Failed) { Message = FirstLines(text), StackTrace = text.Trim() }));
            }
        }
        return results;
    }

    /// <summary>
    /// Where an assertion failed: the stack's first frame in the test file itself, else its first
    /// frame inside the workspace and outside node_modules, else none.
    /// </summary>
    private static (string? File, int Line) FailureLocation(string? trace, string root, string testFile, Func<string, string> local)
    {
        // Without a trace there is no location.
        if (trace is null) { return (null, 0); }
        (string? File, int Line) fallback = default;
        foreach (Match frame in StackFrame().Matches(trace))
        {
            string path = frame.Groups["path"].Value;
            if (path.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            {
                path = Uri.UnescapeDataString(path[(OperatingSystem.IsWindows() ? 8 : 7)..]);
            }
            string file;
            try { file = local(path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            // The line group holds digits only, so it parses without culture concerns.
            int line = int.Parse(frame.Groups["line"].Value, CultureInfo.InvariantCulture);
            // The first frame in the test file wins at once. Otherwise only the first qualifying
            // frame is kept as the fallback.
            if (string.Equals(file, testFile, StringComparison.OrdinalIgnoreCase)) { return (file, line); }
            if (fallback.File is null && file.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && !file.Contains("node_modules", StringComparison.OrdinalIgnoreCase))
            {
                fallback = (file, line);
            }
        }
        return fallback;
    }

    private static string FirstLines(string trace)
    {
        // Keeps the lines before the first "at " frame. For example, "Expected 1\nReceived 2\n
        // at f (a.js:3:1)" gives "Expected 1\nReceived 2".
        IEnumerable<string> lines = trace.Split('\n').TakeWhile(l => !l.TrimStart().StartsWith("at ", StringComparison.Ordinal)).Select(l => l.TrimEnd());
        return string.Join('\n', lines).Trim();
    }

    private static string StripAnsi(string text) => Ansi().Replace(text, "");

    /// <summary>
    /// Maps a full path under the root's resolved real path back under the root as given, so
    /// report paths match the workspace's; when the root resolves to itself it's plain
    /// <see cref="Path.GetFullPath(string)"/>.
    /// </summary>
    internal static Func<string, string> InFolder(string root)
    {
        // Trims the trailing separator so the prefix test below can append exactly one.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string real = RealPath(root);
        // With no links on the root's path, report paths only need normalising.
        return string.Equals(real, root, StringComparison.Ordinal)
            ? Path.GetFullPath
            : path =>
            {
                string full = Path.GetFullPath(path);
                // Appending the separator keeps a sibling such as "/data/app2" from matching
                // "/data/app". For example, with root "/work/app" linked to "/data/app",
                // "/data/app/src/a.test.ts" becomes "/work/app/src/a.test.ts".
                return full.StartsWith(real + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    ? Path.Join(root, full[real.Length..]) : full;
            };
    }

    /// <summary>
    /// A path with its links resolved component by component, at most forty links deep; the
    /// given full path when resolving fails.
    /// </summary>
    internal static string RealPath(string path) => RealPath(path, 0);

    private static string RealPath(string path, int depth)
    {
        string full = Path.GetFullPath(path);
        // Caps recursion at forty links so a link cycle can't recurse forever; past that the path
        // is returned unresolved.
        if (depth > 40) { return full; }
        // Starts from the drive or "/" root, then adds one component at a time.
        string result = Path.GetPathRoot(full) ?? "";
        try
        {
            foreach (string name in full[result.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                result = Path.Join(result, name);
                DirectoryInfo? info = new(result);
                // A link answers for its target.
                if (info is not null && info.LinkTarget is not null
                    && info.ResolveLinkTarget(returnFinalTarget: true) is { } target)
                {
                    // Recurses because the target's own parent folders may be links too; the
                    // result replaces everything built so far.
                    result = Path.TrimEndingDirectorySeparator(RealPath(target.FullName, depth + 1));
                }
            }
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return full; }
    }

    /// <summary>
    /// A path relative to the given root, with '/' as its separator.
    /// </summary>
    private static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');

    /// <summary>
    /// Covers JavaScript's regex specials plus '/', so names match literally.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[.*+?^${}()|[\]\\/]")]
    private static partial Regex JsRegexSpecial();

    /// <summary>
    /// A stack frame's path, line and column; the path may carry a file:// prefix.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<path>(?:file://(?=/))?(?:/?[A-Za-z]:[\\/]|/)[^():\n]+?\.[cm]?[jt]sx?):(?<line>\d+):(?<column>\d+)")]
    private static partial Regex StackFrame();

    /// <summary>
    /// Matches only colour and style sequences such as ESC[31m.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\x1B\[[0-9;]*m")]
    private static partial Regex Ansi();

    /// <summary>
    /// node --test's JUnit report: suites nest, and from Node 24 on each testcase element carries
    /// the file the test is declared in. Node 20's and 22's name no file: a testcase then belongs to
    /// the one requested test with its suite and test names.
    /// </summary>
    internal static List<TestResult> ParseJUnit(string xml, string root, IReadOnlyList<TestCase> requested)
    {
        List<TestResult> results = [];
        // The runner resolves links in its paths; map them back under the root as given.
        Func<string, string> local = InFolder(root);
        Walk(XDocument.Parse(xml).Root!, [], results, local, root, requested);
        return results;

        static void Walk(XElement element, IReadOnlyList<string> suites, List<TestResult> results, Func<string, string> local, string root, IReadOnlyList<TestCase> requested)
        {
            foreach (XElement child in element.Elements())
            {
                string name = (string?)child.Attribute("name") ?? "";
                // Elements that are neither testsuite nor testcase, and testcases with no file
                // attribute whose names fit no requested test, or tests in two files, are passed over.
                if (child.Name.LocalName == "testsuite")
                {
                    // Nested suites add their names in order, outermost first.
                    Walk(child, [.. suites, name], results, local, root, requested);
                }
                else if (child.Name.LocalName == "testcase" && ((string?)child.Attribute("file")
                    ?? (requested.Where(t => NamesOf(t.Id).SequenceEqual([.. suites, name])).Select(t => t.File).Distinct().ToList() is [{ } only] ? only : null)) is { } file)
                {
                    string path = local(file);
                    XElement? failure = child.Element("failure");
                    string? message = failure?.Value.Trim();
                    (string? failureFile, int failureLine) = FailureLocation(message, root, path, local);
                    // A failure element outranks skipped; a testcase with neither passed.
                    results.Add(new TestResult(IdFor(Relative(root, path), [.. suites, name]),
                        failure is not null ? TestOutcome.Failed
                        : child.Element("skipped") is not null ? TestOutcome.Skipped : TestOutcome.Passed) {
                        // Time is in seconds with invariant culture, so "0.0123" becomes 12.3 ms;
                        // a missing or unparseable value gives zero.
                        Duration = double.TryParse((string?)child.Attribute("time"), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) ? TimeSpan.FromSeconds(s) : TimeSpan.Zero,
                        Message = failure?.Attribute("message")?.Value ?? child.Element("skipped")?.Attribute("message")?.Value,
                        StackTrace = message,
                        File = failureFile,
                        Line = failureLine,
                    });
                }
            }
        }
    }

    internal sealed record TestPackage(string Directory, string Name, NodeTestFramework Framework, IReadOnlyList<string> Files);
}
