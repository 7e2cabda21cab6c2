namespace TordaTia.Sdk;

/// <summary>
/// One test, identified by the id its provider reports results under.
/// </summary>
public sealed record TestCase(
    string Id,
    string Name,
    IReadOnlyList<string> Group)
{
    /// <summary>
    /// Optional source location. It stays null and 0 when not set.
    /// </summary>
    public string? File { get; init; }
    public int Line { get; init; }
}

/// <summary>
/// Id matches the TestCase.Id the provider reported the test under.
/// </summary>
public sealed record TestResult(
    string Id,
    TestOutcome Outcome)
{
    public TimeSpan Duration { get; init; }
    public string? Message { get; init; }
    public string? StackTrace { get; init; }
    public string? File { get; init; }
    /// <summary>
    /// Stays 0 when the result has no source line.
    /// </summary>
    public int Line { get; init; }
    public string? Output { get; set; }
}

/// <summary>
/// Discovers and runs one kind of project's tests behind one interface.
/// </summary>
public interface ITestProvider
{
    string Id { get; }          // "dotnet"
    string DisplayName { get; } // "Unit tests"

    /// <summary>
    /// Prepares the selected test for a debugger, handing back what to launch and attach to.
    /// Null by default, when the provider has nothing attachable to give.
    /// </summary>
    Task<DebugLaunch?> PrepareDebugAsync(
        string workspaceRoot,
        TestCase test,
        BuildContext context,
        IOutputPane output,
        CancellationToken cancellationToken) => Task.FromResult<DebugLaunch?>(null);

    /// <summary>
    /// Lists the runnable tests.
    /// </summary>
    Task<IReadOnlyList<TestCase>> DiscoverAsync(
        string workspaceRoot, IOutputPane output, CancellationToken cancellationToken);

    /// <summary>
    /// Runs the given tests, reporting their results into the sink.
    /// </summary>
    Task RunAsync(
        string workspaceRoot,
        IReadOnlyList<TestCase> tests,
        ITestRunSink sink,
        IOutputPane output,
        CancellationToken cancellationToken);
}
