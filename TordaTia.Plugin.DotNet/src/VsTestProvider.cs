using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Lists, runs and debugs the workspace's .NET tests through <c>dotnet test</c> (VSTest): <c>--list-tests</c> names
/// them, a run writes a TRX report that is read back into results, and a debugged test waits in its test host
/// (<c>VSTEST_HOST_DEBUG</c>) for netcoredbg to attach.
/// </summary>
internal sealed partial class VsTestProvider(NetCoreDbg netCoreDbg) : ITestProvider
{
    /// <summary>Joins a test's project and its listed name into the test's id.</summary>
    private const string Separator = "::";

    public string Id => "dotnet";

    public string DisplayName => "Unit tests";

    /// <summary>The workspace's test projects: those that reference the test SDK or MSTest, or say they're tests.</summary>
    internal static List<string> TestProjects(string root) =>
        Directory.Exists(root)
            ? DotNetBuildProvider.FindProjects(root).Where(p =>
            {
                try { return TestProjectMarker().IsMatch(File.ReadAllText(p)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
            }).ToList()
            : [];

    public async Task<IReadOnlyList<TestCase>> DiscoverAsync(string workspaceRoot, IOutputPane output, CancellationToken cancellationToken)
    {
        var tests = new List<TestCase>();
        foreach (var project in TestProjects(workspaceRoot))
        {
            var capture = new DotNetAndroidProvider.CapturePane();
            // Listing builds the project first, so a project that doesn't build lists nothing.
            var code = await ProcessRunner.RunAsync("dotnet", ["test", project, "--list-tests", "-nologo"], Path.GetDirectoryName(project), capture, cancellationToken);
            if (code != 0)
            {
                output.WriteLine(capture.Text);
                output.WriteLine($"The tests of {Path.GetFileNameWithoutExtension(project)} couldn't be listed; see above.");
                continue;
            }
            tests.AddRange(ListedTests(capture.Text).Select(name => Case(project, name)));
        }
        return tests;
    }

    /// <summary>The names <c>dotnet test --list-tests</c> prints, indented under its heading.</summary>
    internal static List<string> ListedTests(string listing)
    {
        var lines = listing.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var heading = lines.FindIndex(l => l.Contains("The following Tests are available:", StringComparison.Ordinal));
        return heading < 0
            ? []
            : lines.Skip(heading + 1).TakeWhile(l => l.StartsWith("    ", StringComparison.Ordinal)).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    }

    /// <summary>
    /// A listed test, grouped under its project and its class: "Shop.Tests.CartTests.Adds(count: 2)" is the test
    /// "Adds(count: 2)" of "Shop.Tests.CartTests".
    /// </summary>
    internal static TestCase Case(string project, string name)
    {
        var plain = name.Split('(')[0];
        var dot = plain.LastIndexOf('.');
        IReadOnlyList<string> group = dot > 0
            ? [Path.GetFileNameWithoutExtension(project), plain[..dot]]
            : [Path.GetFileNameWithoutExtension(project)];
        return new TestCase(project + Separator + name, dot > 0 ? name[(dot + 1)..] : name, group);
    }

    private static (string Project, string Name) Parts(string id)
    {
        var at = id.IndexOf(Separator, StringComparison.Ordinal);
        return (id[..at], id[(at + Separator.Length)..]);
    }

    /// <summary>
    /// The filter that runs just these tests: a qualified name by FullyQualifiedName (a theory's cases all run), a
    /// bare one by Name, with the filter language's special characters escaped.
    /// </summary>
    internal static string Filter(IEnumerable<string> names) => string.Join("|", names
        .Select(n => n.Split('(')[0]).Distinct()
        .Select(n => (n.Contains('.') ? "FullyQualifiedName=" : "Name=") + FilterSpecial().Replace(n, @"\$0")));

    public async Task RunAsync(string workspaceRoot, IReadOnlyList<TestCase> tests, ITestRunSink sink, IOutputPane output, CancellationToken cancellationToken)
    {
        foreach (var project in tests.GroupBy(t => Parts(t.Id).Project))
        {
            var byName = project.ToDictionary(t => Parts(t.Id).Name, t => t.Id);
            var results = Directory.CreateTempSubdirectory("tordatia-vstest-").FullName;
            try
            {
                foreach (var test in project)
                    sink.Started(test.Id);
                await ProcessRunner.RunAsync("dotnet",
                    ["test", project.Key, "-nologo", "--filter", Filter(byName.Keys), "--results-directory", results, "--logger", "trx;LogFileName=results.trx"],
                    Path.GetDirectoryName(project.Key), output, cancellationToken);
                var report = Path.Combine(results, "results.trx");
                // A run that ended before writing its report (it didn't build) reports no results.
                if (File.Exists(report))
                    foreach (var (name, result) in ReadReport(File.ReadAllText(report)))
                        if (byName.TryGetValue(name, out var id))
                            sink.Finished(result with { Id = id });
            }
            finally
            {
                Directory.Delete(results, true);
            }
        }
    }

    /// <summary>A TRX report's results, each with the name the test was listed under.</summary>
    internal static List<(string Name, TestResult Result)> ReadReport(string trx)
    {
        var document = XDocument.Parse(trx);
        XNamespace ns = document.Root!.Name.Namespace;
        return document.Descendants(ns + "UnitTestResult").Select(r =>
        {
            var outcome = (string?)r.Attribute("outcome") switch
            {
                "Passed" => TestOutcome.Passed,
                "Failed" or "Error" or "Timeout" or "Aborted" => TestOutcome.Failed,
                _ => TestOutcome.Skipped,
            };
            var output = r.Element(ns + "Output");
            var error = output?.Element(ns + "ErrorInfo");
            return ((string?)r.Attribute("testName") ?? "", new TestResult("", outcome)
            {
                Duration = TimeSpan.TryParse((string?)r.Attribute("duration"), CultureInfo.InvariantCulture, out var duration) ? duration : TimeSpan.Zero,
                Message = (string?)error?.Element(ns + "Message") ?? (outcome == TestOutcome.Skipped ? (string?)output?.Element(ns + "StdOut") : null),
                StackTrace = (string?)error?.Element(ns + "StackTrace"),
                Output = (string?)output?.Element(ns + "StdOut"),
            });
        }).ToList();
    }

    public async Task<DebugLaunch?> PrepareDebugAsync(string workspaceRoot, TestCase test, BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        if (await netCoreDbg.FindOrInstallAsync(output, cancellationToken) is not { } debugger)
            return null;

        var (project, name) = Parts(test.Id);
        // The test host stops before the tests and says which process to attach to.
        var start = new ProcessStartInfo("dotnet", ["test", project, "-nologo", "--filter", Filter([name])])
        {
            WorkingDirectory = Path.GetDirectoryName(project),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.Environment["VSTEST_HOST_DEBUG"] = "1";
        foreach (var (key, value) in context.Run.Environment)
            start.Environment[key] = value;
        Process process;
        try { process = Process.Start(start)!; }
        catch (System.ComponentModel.Win32Exception e)
        {
            output.WriteLine("Couldn't start dotnet test: " + e.Message);
            return null;
        }
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) output.WriteLine(e.Data); };
        process.BeginErrorReadLine();

        int? processId = null;
        while (await process.StandardOutput.ReadLineAsync(cancellationToken) is { } line)
        {
            output.WriteLine(line);
            if (ProcessIdLine().Match(line) is { Success: true } match)
            {
                processId = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                break;
            }
        }
        if (processId is null)
        {
            output.WriteLine($"{test.Name} didn't start a test host to debug; see above.");
            return null;
        }

        // The rest of the run's output still reaches the pane.
        _ = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
                output.WriteLine(line);
        });
        return new DebugLaunch(DebugAdapter.Process(debugger, ["--interpreter=vscode"]), "coreclr", new JsonObject
        {
            ["name"] = test.Name,
            ["type"] = "coreclr",
            ["request"] = "attach",
            ["processId"] = processId.Value,
            ["justMyCode"] = true,
        })
        {
            Request = "attach",
            Name = test.Name,
            Ended = () =>
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return Task.CompletedTask;
            },
        };
    }

    [GeneratedRegex("""Microsoft\.NET\.Test\.Sdk|MSTest\.Sdk|Include\s*=\s*"MSTest"|<IsTestProject>\s*true""", RegexOptions.IgnoreCase)]
    private static partial Regex TestProjectMarker();

    [GeneratedRegex(@"[\\()&|=!~]")]
    private static partial Regex FilterSpecial();

    [GeneratedRegex(@"Process Id:\s*(\d+)")]
    private static partial Regex ProcessIdLine();
}
