namespace TordaTia.Sdk;

/// <summary>
/// NotRun is 0, so a result with no outcome set reads as not run.
/// </summary>
public enum TestOutcome
{
    /// <summary>Known from its signature alone, not run yet, or its run left no verdict.</summary>
    NotRun,
    Running,
    Passed,
    Failed,
    Skipped
}
