using System.Diagnostics;
using TordaTia.Core;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>
/// Build/run/clean actions that delegate to whichever <see cref="IBuildProvider"/> can
/// handle the current workspace. If nothing can, the user is told what to install.
/// </summary>
internal sealed class BuildService(
    BuildProviderRegistry providers,
    OutputService output,
    Workspace workspace,
    DocumentService documents,
    IShell shell,
    CommandRegistry commands,
    BuildProblems problems,
    BuildTargets targets)
{
    private readonly BuildProviderRegistry _providers = providers;
    private readonly OutputService _output = output;
    private readonly Workspace _workspace = workspace;
    private readonly DocumentService _documents = documents;
    private readonly IShell _shell = shell;
    private readonly CommandRegistry _commands = commands;
    private readonly BuildProblems _problems = problems;
    private readonly BuildTargets _targets = targets;
    /// <summary>
    /// Taken from the shell so that parser callbacks can post back to the UI thread.
    /// </summary>
    private readonly RiverBirch.IUiThread _ui = shell.Ui.Thread;
    private CancellationTokenSource? _cancellation;

    /// <summary>True while a build/run is in flight (there's only one at a time).</summary>
    public bool IsBusy => _cancellation is not null;

    /// <summary>
    /// The second argument names the output pane, so Clean shares the Build pane.
    /// </summary>
    public Task BuildAsync() => RunAsync("Build", "Build", (p, c, o, ct) => p.BuildAsync(c, o, ct));

    public Task CleanAsync() => RunAsync("Clean", "Build", (p, c, o, ct) => p.CleanAsync(c, o, ct));

    public Task StartAsync() => RunAsync("Run", "Run", (p, c, o, ct) => p.RunAsync(c, o, ct));

    /// <summary>
    /// Cancels the build or run in progress (used by the toolbar's Stop).
    /// </summary>
    public void Stop() => _cancellation?.Cancel();

    /// <summary>
    /// A stoppable action that isn't a build (tests, restoring), so it can be
    /// cancelled with the same Stop button. Returns <c>false</c> if something else
    /// is already running.
    /// </summary>
    public async Task<bool> RunStoppableAsync(Func<CancellationToken, Task> run)
    {
        // Shares _cancellation with builds, so only one stoppable action or build runs at a time.
        if (IsBusy)
        {
            return false;
        }

        // Set before awaiting so that IsBusy is true and Stop reaches this token.
        // InvalidateCanExecute refreshes commands that depend on IsBusy.
        _cancellation = new CancellationTokenSource();
        _commands.InvalidateCanExecute();
        // Cancellation is swallowed only when Stop requested it. An OperationCanceledException
        // from elsewhere propagates.
        try
        {
            await run(_cancellation.Token);
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            // Stopped by the user — not an error.
        }
        finally
        {
            // Once this is null, IsBusy is false again and a new action may start.
            _cancellation.Dispose();
            _cancellation = null;
            _commands.InvalidateCanExecute();
        }
        return true;
    }

    /// <summary>The context for the current workspace — what a building/running provider is pointed at.</summary>
    public BuildContext CreateContext() => new(_workspace.RootPath, _documents.Active?.FilePath)
    {
        Configuration = _targets.Configuration,
        StartupProject = _targets.StartupProject,
        TargetFramework = _targets.TargetFramework,
        Run = _targets.RunSettings
    };

    private async Task RunAsync(
        string verb,
        string paneName,
        Func<IBuildProvider, BuildContext, IOutputPane, CancellationToken, Task<int>> action)
    {
        if (IsBusy)
        {
            return;
        }

        await _documents.SaveAllAsync(false); // build what's on screen, not what's on disk

        // Another build/run may have started while the documents were being saved.
        if (IsBusy)
        {
            return;
        }

        var context = CreateContext();
        var pane = _output.GetPane(paneName);
        // The pane and problem list are reset before the provider lookup, so even "nothing to do"
        // starts clean.
        pane.Clear();
        pane.Activate();
        _problems.Clear();

        var provider = _providers.FindBest(context);
        // No token is created on this path, so IsBusy stays false.
        if (provider is null)
        {
            pane.WriteLine("No build provider can handle the open folder or the active file.");
            pane.WriteLine("Open a supported project, or install a plugin for this language (Tools › Plugins).");
            _shell.SetStatus(verb + ": nothing to do");
            return;
        }

        // Created only after the provider check, so the finally always has a token to dispose.
        _cancellation = new CancellationTokenSource();
        _commands.InvalidateCanExecute();
        _shell.SetStatus(verb + " started (" + provider.DisplayName + ")…");
        var stopwatch = Stopwatch.StartNew();
        ParsingOutputPane? parsing = null;

        try
        {
            // The parser is optional. Without one the raw pane gets the output and no problems are
            // collected.
            var parser = CreateParser(provider, context);
            if (parser is not null)
            {
                // Output may be written on any thread, so found problems are posted to the UI
                // thread before the list changes.
                parsing = new ParsingOutputPane(pane, parser,
                    found => _ui.Post(() => _problems.Add(found)));
            }

            var exitCode = await action(provider, context, parsing ?? pane, _cancellation.Token);

            parsing?.Complete();
            // Only exit code 0 counts as success.
            var outcome = exitCode == 0 ? "succeeded" : "failed";
            pane.WriteLine();
            pane.WriteLine($"========== {verb} {outcome} · {provider.DisplayName} · exit code {exitCode} · {stopwatch.Elapsed.TotalSeconds:0.0}s ==========");
            _shell.SetStatus(verb + " " + outcome);
            if (exitCode != 0)
            {
                ReportErrors(); // land on the first error in the Problems list
            }
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException is reported as a cancellation, whether it came from
            // Stop or from the provider.
            pane.WriteLine();
            pane.WriteLine("========== " + verb + " cancelled ==========");
            _shell.SetStatus(verb + " cancelled");
        }
        catch (Exception ex)
        {
            // Other failures are written to the pane rather than rethrown, and the finally still
            // clears the busy state.
            pane.WriteLine($"{provider.DisplayName} failed: {ex}");
            _shell.SetStatus(verb + " failed");
        }
        finally
        {
            _cancellation.Dispose();
            _cancellation = null;
            _commands.InvalidateCanExecute();
        }
    }

    /// <summary>
    /// Runs a short tool command and returns what it <em>found</em> (a DLL to run,
    /// a directory to package), parsing its errors — and a command that finds nothing
    /// is reported as a failure, so callers needn't check both.
    /// </summary>
    public async Task<T?> ParseProblemsAsync<T>(
        BuildContext context,
        IOutputPane pane,
        Func<IOutputPane, Task<T?>> prepare)
        where T : class
    {
        // Neither checks nor sets IsBusy; this only resets and collects problems around prepare.
        _problems.Clear();
        var provider = _providers.FindBest(context);
        // With no provider or parser, output goes straight to the pane and no problems are
        // gathered.
        var parser = provider is null ? null : CreateParser(provider, context);
        var parsing = parser is null ? null : new ParsingOutputPane(
            pane, parser, found => _ui.Post(() => _problems.Add(found)));

        T? result = null;
        try
        {
            result = await prepare(parsing ?? pane);
        }
        finally
        {
            parsing?.Complete(); // settle a half-written error line, even on failure
            // A null result is the failure signal, whether prepare returned null or threw. An
            // exception still propagates after this.
            if (result is null)
            {
                ReportErrors();
            }
        }

        return result;
    }

    /// <summary>Reports on the UI thread once a failed build has produced any errors.</summary>
    private void ReportErrors()
        => _ui.Post(() =>
        {
            // Only Error-severity problems raise ErrorsFound; warnings alone raise nothing.
            if (_problems.Problems.Any(p => p.Severity == BuildProblemSeverity.Error))
            {
                ErrorsFound?.Invoke();
            }
        });

    private static IBuildOutputParser? CreateParser(IBuildProvider provider, BuildContext context)
    {
        try
        {
            return provider.CreateOutputParser(context);
        }
        catch (Exception ex)
        {
            Log.Write($"{provider.DisplayName} couldn't create a build output parser: {ex}");
            return null; // collecting problems is a nicety, not something to fail a build over
        }
    }

    /// <summary>Raised — on the UI thread — when a build fails and left errors behind.</summary>
    public event Action? ErrorsFound;
}
