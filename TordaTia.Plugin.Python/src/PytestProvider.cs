using System.Xml.Linq;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Python;

/// <summary>
/// Finds and runs pytest tests with the folder's interpreter: discovery from <c>pytest --collect-only -q</c>
/// (one node id a line, such as <c>tests/test_a.py::TestA::test_b</c>), results from the JUnit XML report a
/// run writes. Debugging a test runs pytest on it under debugpy.
/// </summary>
internal sealed class PytestProvider(IShell shell, PythonEnvironments environments, PythonDebugProvider debugger) : ITestProvider
{
    public string Id => "pytest";

    public string DisplayName => "Python (pytest)";

    public async Task<IReadOnlyList<TestCase>> DiscoverAsync(string workspaceRoot, IOutputPane output, CancellationToken cancellationToken)
    {
        if (!HasTests(workspaceRoot))
            return [];
        output.WriteLine("Finding pytest tests…");
        var listing = new Lines(output);
        var exit = await ProcessRunner.RunAsync(environments.Current, ["-m", "pytest", "--collect-only", "-q", "-p", "no:cacheprovider"],
            workspaceRoot, listing, cancellationToken);
        // 5 is pytest's "no tests collected"; -1 is an interpreter that couldn't start.
        if (exit == -1)
            output.WriteLine($"{environments.Current} couldn't be started: check Tools › Python › Select Interpreter.");
        return Cases(workspaceRoot, listing.Text);
    }

    public async Task RunAsync(string workspaceRoot, IReadOnlyList<TestCase> tests, ITestRunSink sink, IOutputPane output, CancellationToken cancellationToken)
    {
        foreach (var test in tests)
            sink.Started(test.Id);
        var report = Path.Combine(Path.GetTempPath(), $"tordatia-pytest-{Guid.NewGuid():N}.xml");
        try
        {
            await ProcessRunner.RunAsync(environments.Current,
                ["-m", "pytest", "-p", "no:cacheprovider", "--junitxml", report, .. tests.Select(t => t.Id)],
                workspaceRoot, output, cancellationToken);
            if (!File.Exists(report))
            {
                output.WriteLine("pytest wrote no results: is it installed for this interpreter?");
                return;
            }
            foreach (var result in Results(XDocument.Load(report), tests))
                sink.Finished(result);
        }
        finally
        {
            File.Delete(report);
        }
    }

    public Task<DebugLaunch?> PrepareDebugAsync(string workspaceRoot, TestCase test, BuildContext context, IOutputPane output, CancellationToken cancellationToken) =>
        Task.FromResult<DebugLaunch?>(debugger.PrepareModule("pytest", ["-p", "no:cacheprovider", test.Id], context, test.Name, output));

    /// <summary>
    /// A folder has tests when a test_*.py or *_test.py file sits in it or below, outside virtual environments.
    /// </summary>
    internal static bool HasTests(string root)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        return Directory.EnumerateFiles(root, "*.py", options)
            .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}site-packages{Path.DirectorySeparatorChar}"))
            .Select(Path.GetFileNameWithoutExtension)
            .Any(name => name!.StartsWith("test_", StringComparison.Ordinal) || name.EndsWith("_test", StringComparison.Ordinal));
    }

    /// <summary>
    /// The node ids of <c>--collect-only -q</c>: lines with "::" up to the summary, grouped by the file's folders,
    /// the file and its classes.
    /// </summary>
    internal static List<TestCase> Cases(string root, IEnumerable<string> listing) =>
        listing.Select(line => line.Trim())
            .Where(line => line.Contains("::") && !line.StartsWith('='))
            .Select(id =>
            {
                var parts = id.Split("::");
                var file = parts[0].Split('/');
                return new TestCase(id, parts[^1], [.. file, .. parts[1..^1]]) { File = Path.Combine(root, parts[0]) };
            })
            .ToList();

    /// <summary>
    /// The results of the requested tests in a JUnit XML report. pytest names a test there by its module path
    /// and classes (classname "tests.test_a.TestA") and its own name; each requested id is matched that way.
    /// </summary>
    internal static IEnumerable<TestResult> Results(XDocument report, IReadOnlyList<TestCase> tests)
    {
        var byName = tests.ToDictionary(t => JUnitName(t.Id), t => t.Id);
        foreach (var testcase in report.Descendants("testcase"))
        {
            var key = $"{(string?)testcase.Attribute("classname")}::{(string?)testcase.Attribute("name")}";
            if (!byName.TryGetValue(key, out var id))
                continue;
            var problem = testcase.Element("failure") ?? testcase.Element("error");
            var skipped = testcase.Element("skipped");
            var outcome = problem is not null ? TestOutcome.Failed : skipped is not null ? TestOutcome.Skipped : TestOutcome.Passed;
            yield return new TestResult(id, outcome)
            {
                Duration = TimeSpan.FromSeconds((double?)testcase.Attribute("time") ?? 0),
                Message = (string?)(problem ?? skipped)?.Attribute("message"),
                StackTrace = problem?.Value,
                Output = (string?)testcase.Element("system-out"),
            };
        }
    }

    /// <summary>"tests/test_a.py::TestA::test_b" is "tests.test_a.TestA::test_b" in the report.</summary>
    private static string JUnitName(string id)
    {
        var parts = id.Split("::");
        var module = Path.ChangeExtension(parts[0], null).Replace('/', '.');
        return string.Join('.', [module, .. parts[1..^1]]) + "::" + parts[^1];
    }

    /// <summary>
    /// Keeps what pytest prints for reading; the lines go on to the pane only when they aren't node ids.
    /// </summary>
    private sealed class Lines(IOutputPane inner) : IOutputPane
    {
        private readonly List<string> _lines = [];

        public IEnumerable<string> Text
        {
            get { lock (_lines) return _lines.ToList(); }
        }

        public string Name => inner.Name;

        public void Write(string text) => WriteLine(text);

        public void WriteLine(string text = "")
        {
            lock (_lines) _lines.Add(text);
            if (!text.Contains("::"))
                inner.WriteLine(text);
        }

        public void Clear() => inner.Clear();

        public void Activate() => inner.Activate();
    }
}
