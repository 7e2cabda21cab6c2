/*
 * Drives TestService through a fake test provider wired to the real document, output, build and
 * debug services it takes. The fake discovers three tests and, when run, reports a pass for "a", a
 * failure for "b" and nothing for "c", so outcomes, the status line and a re-run of failures can
 * be checked. Its optional Gate keeps a run's task pending, which lets the test show that a second
 * run requested meanwhile does not overlap the first.
 */
using Avalonia.Headless.XUnit;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Debugging;
using TordaTia.Studio.Services.Testing;
using Xunit;
using TestResult = TordaTia.Sdk.TestResult;

namespace TordaTia.Studio.Tests;

public sealed class TestingTests
{
    /// <summary>Three tests: one passes, one fails, and one its runner never reports on.</summary>
    private sealed class Provider : ITestProvider
    {
        public string Id => "fake";
        public string DisplayName => "Fake tests";
        /// <summary>
        /// Ids of tests handed to RunAsync, in order, so a test can see what each run asked for.
        /// </summary>
        public List<string> Asked { get; } = [];
        /// <summary>When set, a run stays under way until it completes.</summary>
        public TaskCompletionSource? Gate { get; set; }

        public Task<IReadOnlyList<TestCase>> DiscoverAsync(string workspaceRoot, IOutputPane output, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<TestCase>>(
            [
                new("a", "adds", ["Math"]) { File = Path.Combine(workspaceRoot, "math.test"), Line = 3 },
                new("b", "divides", ["Math"]),
                new("c", "hangs", ["Slow"]),
            ]);

        public Task RunAsync(string workspaceRoot, IReadOnlyList<TestCase> tests, ITestRunSink sink, IOutputPane output, CancellationToken cancellationToken)
        {
            foreach (var test in tests)
            {
                Asked.Add(test.Id);
                sink.Started(test.Id);
                // Reports only for "a" and "b"; "c" is started but never finished.
                if (test.Id == "a") sink.Finished(new TestResult("a", TestOutcome.Passed));
                if (test.Id == "b") sink.Finished(new TestResult("b", TestOutcome.Failed) { Message = "expected 2, got 3" });
            }
            // With a Gate set, the returned task stays pending until the test completes it.
            return Gate?.Task ?? Task.CompletedTask;
        }
    }

    [AvaloniaFact]
    public async Task ExplorerRunsTheProvidersTests()
    {
        // The shell from DebugTests collects status messages in Statuses, which are checked below.
        var shell = new DebugTests.Shell();
        var settings = new SettingsStore(Directory.CreateTempSubdirectory("studio-tests").FullName);
        var commands = new CommandRegistry();
        var documents = new DocumentService(new DockHost(commands), new LanguageRegistry(), new SyntaxHighlighting(), shell, settings);
        var output = new OutputService(((IShell)shell).Ui.Thread);
        var workspace = new Workspace();
        var build = new BuildService(new BuildProviderRegistry(), output, workspace, documents, shell, commands,
            new BuildProblems(), new BuildTargets(new ProjectService(new ProjectSystemRegistry(), null), settings));
        var debug = new DebugService(new DebugProviderRegistry(), build, output, documents, shell, settings, new BreakpointStore(settings));
        var registry = new TestProviderRegistry();
        var provider = new Provider();
        registry.Register(provider);
        var tests = new TestService(registry, output, documents, shell, workspace, build, debug);

        // Without a folder there is nothing to look in.
        await tests.DiscoverAsync();
        Assert.False(tests.HasDiscovered);

        var folder = Directory.CreateTempSubdirectory("studio-tests-folder").FullName;
        workspace.Open(folder);
        await tests.RunAsync(); // runs discover first
        Assert.True(tests.HasDiscovered);
        Assert.Equal(["a", "b", "c"], tests.Tests.Select(t => t.Case.Id));
        // "c" was never finished by the provider, so it stays NotRun and is counted as "other" in
        // the status line.
        Assert.Equal([TestOutcome.Passed, TestOutcome.Failed, TestOutcome.NotRun], tests.Tests.Select(t => t.Outcome));
        Assert.Equal("expected 2, got 3", tests.Tests[1].Result!.Message);
        Assert.Contains("Tests: 1 passed, 1 failed, 1 other", shell.Statuses);

        // Re-running the failures asks only for them; a new search keeps the results.
        provider.Asked.Clear();
        await tests.RunFailedAsync();
        // Only "b" failed, so only "b" was sent to the provider.
        Assert.Equal(["b"], provider.Asked);
        await tests.DiscoverAsync();
        // Discovering again keeps the earlier outcome of a test with the same id.
        Assert.Equal(TestOutcome.Failed, tests.Tests[1].Outcome);
        tests.Reset();
        Assert.Empty(tests.Tests);

        // A second run asked for while the first waits on saving an edit doesn't run alongside it.
        provider.Asked.Clear();
        provider.Gate = new TaskCompletionSource();
        File.WriteAllText(Path.Combine(folder, "math.test"), "");
        // The edit leaves math.test unsaved, and the first run waits on saving it.
        var document = Assert.IsType<EditorDocument>(await documents.OpenAsync(Path.Combine(folder, "math.test")));
        document.Editor.Document.Insert(0, "x");
        var first = tests.RunAsync();
        var second = tests.RunAsync();
        // Waits up to about 5 s. Six asks would mean two runs reached the provider, and stopping
        // at that point makes the assertion below fail instead of hanging.
        for (var waited = 0; !first.IsCompleted && !second.IsCompleted && provider.Asked.Count < 6 && waited < 500; waited++)
            await Task.Delay(10);
        provider.Gate.SetResult();
        await Task.WhenAll(first, second);
        // Only one run's three ids reached the provider, so the second request did not start
        // another run.
        Assert.Equal(["a", "b", "c"], provider.Asked);
        Assert.False(tests.IsBusy);
    }
}
