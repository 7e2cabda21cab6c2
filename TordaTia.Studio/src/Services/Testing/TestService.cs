using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Services.Debugging;
using RiverBirch;

namespace TordaTia.Studio.Services.Testing;

// Finds tests and records how they went, for the Tests tool window to show. A test belongs to whichever
// provider found it, so the window can show it, run it, re-run the failures and debug the one under the
// cursor without knowing which language or framework it is in.
//
// A run's result is kept against a test that is found again by a later discovery, so the list does not
// throw away a result merely because the tests were looked for again.
internal sealed class TestService
{
    public const string PaneName = "Tests";

    /// <summary>Raised whenever discovery, a run or a result changes something the window shows.</summary>
    public event Action? Changed;

    private readonly TestProviderRegistry _providers;
    private readonly OutputService _output;
    private readonly DocumentService _documents;
    private readonly IShell _shell;
    private readonly Workspace _workspace;
    private readonly BuildService _build;
    private readonly DebugService _debug;
    private readonly IUiThread _ui;
    /// <summary>
    /// Replaced whole after a discovery rather than edited, so anyone holding Tests keeps a list
    /// that does not change under them.
    /// </summary>
    private List<TestItem> _tests = [];
    private CancellationTokenSource? _cancellation;

    public TestService(
        TestProviderRegistry providers,
        OutputService output,
        DocumentService documents,
        IShell shell,
        Workspace workspace,
        BuildService build,
        DebugService debug)
    {
        _providers = providers;
        _output = output;
        _documents = documents;
        _shell = shell;
        _workspace = workspace;
        _build = build;
        _debug = debug;
        _ui = shell.Ui.Thread;
    }

    /// <summary>Every test found, in its provider's order.</summary>
    public IReadOnlyList<TestItem> Tests => _tests;

    /// <summary>True while a search or a run is under way.</summary>
    public bool IsBusy => _cancellation is not null;

    /// <summary>True once a search has been made, so the window says there is nothing to show rather than searching.</summary>
    public bool HasDiscovered { get; private set; }

    // Records that the project on disk has changed since these tests were looked for: whatever is under way is
    // cancelled and the list is emptied.
    public void Reset()
    {
        _cancellation?.Cancel();
        _tests = [];
        HasDiscovered = false;
        Changed?.Invoke();
    }

    public async Task DiscoverAsync()
    {
        // Refused while busy, and with no folder open there is nothing to search.
        if (IsBusy || _workspace.RootPath is not { } root) return;

        IOutputPane pane = _output.GetPane(PaneName);
        pane.Clear();

        await RunExclusiveAsync("Finding tests", async cancellationToken =>
        {
            // Keys must be unique across the list, because ToDictionary throws on a duplicate.
            var previous = _tests.ToDictionary(t => t.Key);
            var found = new List<TestItem>();

            foreach (ITestProvider provider in _providers.Providers)
            {
                try
                {
                    // One provider's failure is logged and the next one tried, but cancelling
                    // stops the whole search.
                    IReadOnlyList<TestCase> cases = await provider.DiscoverAsync(root, pane, cancellationToken);
                    foreach (TestCase test in cases)
                    {
                        var item = new TestItem(provider, test);
                        // A test that has finished before is shown as it finished: it can still be selected and run
                        // again, but the list does not go blank with every discovery, and a test current when its
                        // run is interrupted goes back to not started rather than to an outcome it never had.
                        if (previous.TryGetValue(item.Key, out TestItem? seen))
                        {
                            item.Outcome = seen.Outcome == TestOutcome.Running ? TestOutcome.NotRun : seen.Outcome;
                            item.Result = seen.Result;
                        }
                        found.Add(item);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Write($"{provider.DisplayName} test discovery failed: {ex}");
                    pane.WriteLine($"{provider.DisplayName}: finding tests failed: {ex.Message}");
                }
            }

            // Reached only when the search was not cancelled, so a cancelled search keeps the
            // previous list and results.
            _tests = found;
            HasDiscovered = true;
            _shell.SetStatus($"Found {found.Count} test(s)");
        });
    }

    /// <summary>
    /// Runs every known test, or just [selection] where one is given, grouped by the provider that found each
    /// one.
    /// </summary>
    public async Task RunAsync(IReadOnlyCollection<TestItem>? selection = null)
    {
        if (IsBusy || _workspace.RootPath is not { } root) return;

        // Saved rather than asked about: a test's source is on disk, the build is about to read the files
        // rather than the editor, and stopping to prompt because a *test* changed would be the wrong moment.
        await _documents.SaveAllAsync();

        // Running before searching is allowed, because it is the natural shortcut from the Test menu, but a
        // project cannot be run from a list that has never been filled.
        if (!HasDiscovered) await DiscoverAsync();
        if (IsBusy) return;

        // A copy, because a discovery replaces _tests and the selection must not change during the
        // run.
        List<TestItem> tests = (selection ?? _tests).ToList();
        if (tests.Count == 0)
        {
            _shell.SetStatus(HasDiscovered ? "No tests to run" : "Open a project folder with tests");
            return;
        }

        IOutputPane pane = _output.GetPane(PaneName);
        pane.Clear();

        // Marked as running up front rather than as each is reached, so the window is of one mind about what
        // is going on and a result already there is not shown as if the run were replacing it.
        foreach (TestItem test in tests) test.Outcome = TestOutcome.Running;

        await RunExclusiveAsync("Running tests", async cancellationToken =>
        {
            foreach (IGrouping<ITestProvider, TestItem> group in tests.GroupBy(t => t.Provider))
            {
                // Keyed by the case id alone, because ids only need to be unique within one
                // provider, and this sink serves one provider.
                var sink = new Sink(group.ToDictionary(t => t.Case.Id), _ui);
                try
                {
                    await group.Key.RunAsync(root, [.. group.Select(t => t.Case)], sink, pane, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A crashed run is this provider's problem, not every provider's, and the tests are still in
                    // the window to retry.
                    Log.Write($"{group.Key.DisplayName} test run failed: {ex}");
                    pane.WriteLine($"{group.Key.DisplayName}: running tests failed: {ex.Message}");
                }
            }
        });

        // A cancelled or crashed run leaves the tests that never got an answer as still running. They are put
        // back to not started rather than left claiming an outcome, because nothing in here knows what became
        // of them.
        await _ui.YieldAsync();
        // Anything still marked running here got no result from its provider.
        foreach (TestItem test in tests.Where(t => t.Outcome == TestOutcome.Running)) test.Outcome = TestOutcome.NotRun;

        int passed = tests.Count(t => t.Outcome == TestOutcome.Passed);
        int failed = tests.Count(t => t.Outcome == TestOutcome.Failed);
        // Skipped and any other outcome count as other: 10 tests with 7 passed and 2 failed report
        // 1 other.
        _shell.SetStatus($"Tests: {passed} passed, {failed} failed, {tests.Count - passed - failed} other");
        Changed?.Invoke();
    }

    /// <summary>Runs every test that [Failed], because fixing one thing rarely means running the rest again.</summary>
    public Task RunFailedAsync() => RunAsync([.. _tests.Where(t => t.Outcome == TestOutcome.Failed)]);

    // Stops the search or the run under way.
    public void Cancel() => _cancellation?.Cancel();

    // Debugs a single test with the launch settings its provider prepares for it.
    public async Task DebugAsync(TestItem test)
    {
        // Debugging does not go through RunExclusiveAsync, so it does not set IsBusy, and a search
        // or a run can start while it is going.
        if (IsBusy || _workspace.RootPath is not { } root) return;

        BuildContext context = _build.CreateContext();
        await _debug.StartAsync(
            test.Provider.DisplayName + ": " + test.Case.Name,
            async (pane, cancellationToken) =>
            {
                DebugLaunch? launch = await test.Provider.PrepareDebugAsync(root, test.Case, context, pane, cancellationToken);
                if (launch is null)
                {
                    // A provider is allowed to know that it can run a test and not yet how to debug one.
                    pane.WriteLine($"{test.Provider.DisplayName} can't debug a single test yet. Set a breakpoint in the code under test and debug the program instead.");
                }
                return launch;
            });
    }

    // A search and a run both replace the shared token, and callers start neither while one is going: two
    // runs interleaving results into the same list would leave each test showing whichever answer arrived last.
    private async Task RunExclusiveAsync(string what, Func<CancellationToken, Task> work)
    {
        // The previous source is overwritten, not disposed or cancelled. Callers check IsBusy
        // first so there is none.
        _cancellation = new CancellationTokenSource();
        Changed?.Invoke();
        _shell.SetStatus(what + "…");
        try
        {
            // Only cancellation is caught here. Any other exception still clears the token in
            // finally before it propagates.
            await work(_cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            _shell.SetStatus(what + ": cancelled");
        }
        finally
        {
            _cancellation.Dispose();
            // Cleared after disposal, so a later Reset or Cancel finds nothing rather than a
            // disposed source.
            _cancellation = null;
            Changed?.Invoke();
        }
    }

    // Results arrive from whatever process the provider ran its tests in, so the updates are posted onto the UI
    // thread. An id that is not one of this run's tests is left alone.
    private sealed class Sink : ITestRunSink
    {
        private readonly Dictionary<string, TestItem> _tests;
        private readonly IUiThread _ui;

        public Sink(Dictionary<string, TestItem> tests, IUiThread ui)
        {
            _tests = tests;
            _ui = ui;
        }

        public void Started(string id) => _ui.Post(() =>
        {
            // A late Started for an id outside this run is ignored.
            if (_tests.TryGetValue(id, out TestItem? item)) item.Outcome = TestOutcome.Running;
        });

        public void Finished(TestResult result) => _ui.Post(() =>
        {
            if (!_tests.TryGetValue(result.Id, out TestItem? item)) return;
            // Result is set before Outcome, so a window reacting to the outcome change already
            // sees the matching result.
            item.Result = result;
            item.Outcome = result.Outcome;
        });
    }
}
