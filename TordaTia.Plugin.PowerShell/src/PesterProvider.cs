using System.Text.Json;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.PowerShell;

/// <summary>
/// Discovers and runs Pester 5+ tests through a PowerShell process, reading the results
/// from the JSON report that the script writes.
/// </summary>
internal sealed partial class PesterProvider : ITestProvider
{
    public PesterProvider(IShell shell, IPluginSettings settings, PowerShellDebugProvider debugger)
    {
        _shell = shell;
        _settings = settings;
        _debugger = debugger;
        // Starts empty, so a run before any discovery always filters by the requested ids.
        _discovered = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
    }

    public string Id => "pester";

    public string DisplayName => "PowerShell (Pester)";

    private IShell _shell;

    private IPluginSettings _settings;

    private PowerShellDebugProvider _debugger;

    /// <summary>
    /// Must equal the `exit 3` the script uses when no Pester 5 or later module is installed. That
    /// exit code is the only way the script signals that an install is needed.
    /// </summary>
    private const int NoPester = 3;

    /// <summary>
    /// All input arrives through TORDATIA_PESTER_* environment variables, and results come back as
    /// a JSON file, so nothing has to be quoted into the command line. Lists are joined with '\n'
    /// on the C# side and split on "`n" here. An empty line list sets no filter, so the given paths
    /// run whole.
    /// </summary>
    internal const string Script = """
        $pester = Get-Module Pester -ListAvailable | Where-Object Version -ge '5.0' | Sort-Object Version -Descending | Select-Object -First 1
        if (-not $pester) { exit 3 }
        Import-Module $pester
        $discover = $env:TORDATIA_PESTER_DISCOVER -eq '1'
        $configuration = New-PesterConfiguration
        $configuration.Run.Path = @($env:TORDATIA_PESTER_PATHS -split "`n")
        if ($env:TORDATIA_PESTER_LINES) { $configuration.Filter.Line = @($env:TORDATIA_PESTER_LINES -split "`n") }
        $configuration.Run.SkipRun = $discover
        $configuration.Run.PassThru = $true
        $configuration.Output.Verbosity = if ($discover) { 'None' } else { 'Normal' }
        $run = Invoke-Pester -Configuration $configuration
        $tests = @(foreach ($test in $run.Tests) {
            [ordered]@{
                name = $test.Name
                expanded = $test.ExpandedName
                file = $test.ScriptBlock.File
                line = $test.StartLine
                blocks = @($test.Block.Path)
                result = "$($test.Result)"
                milliseconds = [int]$test.Duration.TotalMilliseconds
                message = (@($test.ErrorRecord | ForEach-Object { $_.DisplayErrorMessage }) -join "`n")
                stack = (@($test.ErrorRecord | ForEach-Object { $_.DisplayStackTrace }) -join "`n")
            }
        })
        $broken = @(foreach ($container in $run.Containers | Where-Object Result -eq 'Failed') {
            [ordered]@{ file = "$($container.Item)"; message = (@($container.ErrorRecord | ForEach-Object { $_.DisplayErrorMessage }) -join "`n") }
        })
        ConvertTo-Json -InputObject ([ordered]@{ tests = $tests; broken = $broken }) -Depth 6 | Set-Content -LiteralPath $env:TORDATIA_PESTER_RESULTS -Encoding UTF8
        """;

    private bool _offeredInstall;

    private Dictionary<string, HashSet<string>> _discovered;

    /// <summary>
    /// Looked up on every access, with the powershellPath setting given first.
    /// </summary>
    private string? Host => PowerShellHost.Find(_settings.GetString("powershellPath"), PowerShellHost.IsOnPath);

    /// <summary>Asks Pester which tests it sees under the workspace root.</summary>
    public async Task<IReadOnlyList<TestCase>> DiscoverAsync(string workspaceRoot, IOutputPane output, CancellationToken cancellationToken)
    {
        if (!HasTests(workspaceRoot))
        {
            return Array.Empty<TestCase>();
        }
        output.WriteLine("Finding Pester tests…");
        var (report, installNeeded) = await RunPesterAsync(workspaceRoot, new[] { workspaceRoot }, [], true, output, cancellationToken);
        // The install prompt appears at most once per provider. Later discoveries that hit a
        // missing Pester just return no tests.
        installNeeded = installNeeded && !_offeredInstall;
        if (installNeeded)
        {
            installNeeded = await OfferInstallAsync(output, cancellationToken);
        }
        // Discovery is repeated only after an install that exited with 0.
        if (installNeeded)
        {
            (report, _) = await RunPesterAsync(workspaceRoot, new[] { workspaceRoot }, [], true, output, cancellationToken);
        }
        var cases = report is null ? [] : Cases(workspaceRoot, report.Value);
        // Replaced on every discovery. LineFilter compares selections against it.
        _discovered = cases
            .GroupBy(c => c.File, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        return cases;
    }

    /// <summary>
    /// Runs the selected tests in one Pester run over their files and reports the
    /// results of the tests that were asked for.
    /// </summary>
    public async Task RunAsync(string workspaceRoot, IReadOnlyList<TestCase> tests, ITestRunSink sink, IOutputPane output, CancellationToken cancellationToken)
    {
        // Every selected test is marked started before the run. When no report comes back, none of
        // them gets a Finished call here.
        foreach (var test in tests)
        {
            sink.Started(test.Id);
        }
        var files = tests.Select(t => t.File).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var filter = LineFilter(tests, _discovered);
        var (report, _) = await RunPesterAsync(workspaceRoot, files, filter, false, output, cancellationToken);
        if (report is null)
        {
            return;
        }
        var wanted = tests.Select(t => t.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without a filter Pester runs whole files, and its filter can reach other tests too, so
        // only the tests that were asked for are reported.
        foreach (var result in Results(report.Value).Where(r => wanted.Contains(r.Id)))
        {
            sink.Finished(result);
        }
    }

    public Task<DebugLaunch> PrepareDebugAsync(string workspaceRoot, TestCase test, BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        return _debugger.PrepareLaunchAsync(
            test.Name,
            DebugCall(test),
            context.Run.WorkingDirectory ?? workspaceRoot,
            context.Run.Environment,
            output);
    }

    /// <summary>
    /// The line filter for a run. When the selection takes in every test discovery found
    /// in its files, no filter is needed and the files run whole; otherwise the filter is
    /// the requested ids, which are file:line locations.
    /// </summary>
    internal static List<string> LineFilter(IReadOnlyList<TestCase> tests, IReadOnlyDictionary<string, HashSet<string>> discovered)
    {
        var requested = tests.Select(t => t.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = tests.Select(t => t.File).Distinct(StringComparer.OrdinalIgnoreCase);
        // Example: discovery found {a:3, a:9} in a.Tests.ps1. Requesting both gives [], so the
        // file runs whole; requesting only a:3 gives ["a:3"]. If any file is not fully covered, or
        // was never discovered, every requested id goes into the filter.
        return !files.All(file => discovered.TryGetValue(file, out var lines) && lines.IsSubsetOf(requested))
            ? requested.ToList()
            : [];
    }

    /// <summary>
    /// The call for a debug session: Pester runs the test's file, filtered to the test's
    /// own line, with detailed output. File and location are quoted for PowerShell.
    /// </summary>
    internal static string DebugCall(TestCase test)
    {
        Func<string, string> quote = PowerShellDebugProvider.Quote;
        // The $$ raw string keeps single braces as a literal PowerShell script block; only {{ }}
        // is interpolated.
        return $$"""
            & {
                Import-Module Pester -MinimumVersion 5.0
                $configuration = New-PesterConfiguration
                $configuration.Run.Path = {{quote(test.File!)}}
                $configuration.Filter.Line = {{quote(test.Id)}}
                $configuration.Output.Verbosity = 'Detailed'
                Invoke-Pester -Configuration $configuration
            }
            """;
    }

    /// <summary>
    /// An output pane that holds onto everything written to it instead of showing it,
    /// until <see cref="Flush"/> passes it on to the pane it wraps.
    /// </summary>
    private sealed class QuietPane : IOutputPane
    {
        public QuietPane(IOutputPane inner)
        {
            _inner = inner;
        }

        public string Name => _inner.Name;

        /// <summary>
        /// The lock keeps concurrent writes from interleaving inside the builder.
        /// </summary>
        public void Write(string text)
        {
            lock (_held)
            {
                _held.Append(text);
            }
        }

        public void WriteLine(string text = "") => Write(text + "\n");

        /// <summary>
        /// Held text is deliberately kept, so a later Flush still has everything.
        /// </summary>
        public void Clear()
        {
        }

        public void Activate() => _inner.Activate();

        /// <summary>
        /// Held text is not cleared, so a second call would write it again. The shown code flushes
        /// at most once per run.
        /// </summary>
        public void Flush()
        {
            lock (_held)
            {
                _inner.Write(_held.ToString());
            }
        }

        private IOutputPane _inner;

        private readonly System.Text.StringBuilder _held = new();
    }

    /// <summary>
    /// Runs the script against the given files, showing Pester's output as it goes unless
    /// discovering. Returns the report Pester wrote, <c>null</c> when a report can't be had,
    /// and whether the trouble was a missing or too-old Pester.
    /// </summary>
    private async Task<(JsonElement? Report, bool InstallNeeded)> RunPesterAsync(string root, IEnumerable<string> paths, IEnumerable<string> lines, bool discover, IOutputPane output, CancellationToken cancellationToken)
    {
        // A fresh name per run keeps concurrent runs from sharing a report. The finally block
        // deletes the file on success, failure and cancellation alike.
        var report = Path.Combine(Path.GetTempPath(), $"tordatia-pester-{Guid.NewGuid():N}.json");
        var environment = PowerShellHost.PlainOutput(new Dictionary<string, string>
        {
            ["TORDATIA_PESTER_PATHS"] = string.Join('\n', paths),
            ["TORDATIA_PESTER_LINES"] = string.Join('\n', lines),
            ["TORDATIA_PESTER_DISCOVER"] = discover ? "1" : "0",
            ["TORDATIA_PESTER_RESULTS"] = report,
        });
        try
        {
            // During discovery the output is held back and only shown if the run fails.
            var pane = discover ? new QuietPane(output) : output;
            var exit = await ProcessRunner.RunAsync(
                Host!, [.. PowerShellHost.CommonArguments, "-Command", Script], root, environment, pane, cancellationToken);
            if (exit == NoPester)
            {
                // Written to the real pane, not the holding one, so this message shows even during
                // discovery.
                output.WriteLine("Pester tests need Pester 5 or later (Windows PowerShell comes with Pester 3.4). Install it with: Install-Module Pester -Scope CurrentUser -SkipPublisherCheck");
                return (null, true);
            }
            // An exit code of 0 without a report file also counts as a failed run.
            if (exit != 0 || !File.Exists(report))
            {
                // Discovery's output went into a holding pane; show it after all.
                if (discover)
                {
                    ((QuietPane)pane).Flush();
                }
                output.WriteLine($"Pester didn't finish (exit code {exit}).");
                return (null, false);
            }
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(report, cancellationToken));
            // Cloned so the element is still usable after the document is disposed.
            var parsed = document.RootElement.Clone();
            // Files that failed to load are reported, but the rest of the report is still used.
            foreach (var broken in parsed.GetProperty("broken").EnumerateArray())
            {
                output.WriteLine($"{broken.GetProperty("file").GetString()} couldn't be loaded: {broken.GetProperty("message").GetString()}");
            }
            return (parsed, false);
        }
        finally
        {
            if (File.Exists(report))
            {
                File.Delete(report);
            }
        }
    }

    private async Task<bool> OfferInstallAsync(IOutputPane output, CancellationToken cancellationToken)
    {
        // Set before asking, so declining or a failed install is never asked about again.
        _offeredInstall = true;
        var choice = await _shell.ShowMessageAsync("Pester",
            "The tests in this folder are Pester tests, which need Pester 5 or later (Windows PowerShell comes with Pester 3.4, which TordaTia Studio can't use).\n\nInstall the latest Pester from the PowerShell Gallery for your user now?",
            ["_Install", "Not Now"]);
        if (choice != "Install")
        {
            return false;
        }
        output.WriteLine("Installing Pester…");
        var exit = await ProcessRunner.RunAsync(
            Host!,
            [
                .. PowerShellHost.CommonArguments,
                "-Command",
                """
                if (Get-Command Install-PSResource -ErrorAction SilentlyContinue) { Install-PSResource -Name Pester -Scope CurrentUser -TrustRepository -ErrorAction Stop }
                else { Install-Module -Name Pester -Scope CurrentUser -Force -SkipPublisherCheck -ErrorAction Stop }
                """,
            ],
            null,
            output,
            cancellationToken);
        return exit == 0;
    }

    /// <summary>
    /// Turns Pester's report into test cases: the file, and the path, block by block,
    /// down to the test itself. Tests sharing a location become a single case.
    /// </summary>
    internal static List<TestCase> Cases(string root, JsonElement report)
    {
        var cases = new List<TestCase>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var test in report.GetProperty("tests").EnumerateArray())
        {
            var file = test.GetProperty("file").GetString()!;
            var line = test.GetProperty("line").GetInt32();
            // The file:line form is also what Pester's line filter accepts and the key Results
            // groups by, so ids, filters and results line up. Example: C:\w\a.Tests.ps1:12.
            var id = $"{file}:{line}";
            // Table-driven examples share a line, so only the first row becomes a case.
            if (!seen.Add(id))
            {
                continue;
            }
            // Example: root C:\w and file C:\w\sub\a.Tests.ps1 give "sub/a.Tests.ps1", followed by
            // the Describe and Context names.
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            var group = new List<string> { relative };
            group.AddRange(test.GetProperty("blocks").EnumerateArray().Select(b => b.GetString()!));
            cases.Add(new TestCase(id, test.GetProperty("name").GetString()!, group)
            {
                File = file,
                Line = line,
            });
        }
        return cases;
    }

    /// <summary>
    /// Matches stack lines such as "at &lt;ScriptBlock&gt;, C:\w\a.Tests.ps1:12"; the digits at the
    /// end are the line.
    /// </summary>
    [GeneratedRegex(@"^at .*, (?<file>.+):(?<line>\d+)$")]
    private static partial Regex StackLine();

    /// <summary>
    /// Turns Pester's report into results, one per location. Rows sharing a location
    /// are examples of a table-driven test (<c>It</c> with <c>-TestCases</c>); they're
    /// folded into one outcome, with each example's expanded name in front of its
    /// failure message.
    /// </summary>
    internal static List<TestResult> Results(JsonElement report)
    {
        var results = new List<TestResult>();
        foreach (var group in report.GetProperty("tests").EnumerateArray()
            .GroupBy(t => $"{t.GetProperty("file").GetString()}:{t.GetProperty("line").GetInt32()}", StringComparer.OrdinalIgnoreCase))
        {
            var examples = group.ToList();
            // Examples: [Passed, Skipped] gives Passed, [Skipped, Skipped] gives Skipped, [NotRun,
            // Skipped] gives NotRun, and any Failed gives Failed.
            var outcomes = examples.Select(r => Outcome(r.GetProperty("result").GetString()!)).ToList();
            // A failing example fails the row; it's skipped only when all of it was.
            var outcome = outcomes.Contains(TestOutcome.Failed)
                ? TestOutcome.Failed
                : outcomes.All(o => o == TestOutcome.Skipped) ? TestOutcome.Skipped
                : outcomes.Contains(TestOutcome.Passed) ? TestOutcome.Passed
                : TestOutcome.NotRun;
            var failures = examples.Where(r => Outcome(r.GetProperty("result").GetString()!) == TestOutcome.Failed).ToList();
            // The expanded-name prefix is added only when there are several examples, e.g. "adds 1
            // and 2: Expected 3, but got 4".
            var many = examples.Count > 1;
            var message = string.Join('\n', failures.Select(r =>
                (many ? $"{r.GetProperty("expanded").GetString()}: " : "") + r.GetProperty("message").GetString()));
            var stack = string.Join('\n', failures.Select(r => r.GetProperty("stack").GetString()));
            // The first stack line naming a file and line gives the failure's position.
            var position = stack.Split('\n').Select(l => StackLine().Match(l.Trim())).FirstOrDefault(m => m.Success);
            results.Add(new TestResult(group.Key, outcome)
            {
                Duration = TimeSpan.FromMilliseconds(examples.Sum(r => r.GetProperty("milliseconds").GetInt32())),
                Message = message.Length > 0 ? message : null,
                StackTrace = stack.Length > 0 ? stack : null,
                File = position?.Groups["file"].Value,
                Line = position is null ? 0 : int.Parse(position.Groups["line"].Value),
            });
        }
        return results;
    }

    /// <summary>
    /// Inconclusive counts as skipped. Any other result string, NotRun included, maps to NotRun.
    /// </summary>
    private static TestOutcome Outcome(string result) => result switch
    {
        "Passed" => TestOutcome.Passed,
        "Failed" => TestOutcome.Failed,
        "Skipped" or "Inconclusive" => TestOutcome.Skipped,
        _ => TestOutcome.NotRun,
    };

    /// <summary>
    /// Whether a Pester test file (<c>*.Tests.ps1</c>) lies under the root, looking up to
    /// five folders deep and passing over source control, dependency and build folders.
    /// </summary>
    internal static bool HasTests(string root)
    {
        var pending = new Stack<(string Path, int Depth)>();
        // The root is depth 0, so folders down to five levels below it are searched. The root
        // itself is never skipped by name.
        pending.Push((root, 0));
        while (pending.Count > 0)
        {
            var (path, depth) = pending.Pop();
            try
            {
                // Only a folder's own files are checked; the search stops at the first match.
                if (Directory.EnumerateFiles(path, "*.Tests.ps1").Any())
                {
                    return true;
                }
                if (depth < 5)
                {
                    foreach (var subdirectory in Directory.EnumerateDirectories(path)
                        .Where(d => !SkippedFolders.Contains(Path.GetFileName(d))))
                    {
                        pending.Push((subdirectory, depth + 1));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unreadable folders are passed over.
            }
        }
        return false;
    }

    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "bin", "obj", "out",
    };
}
