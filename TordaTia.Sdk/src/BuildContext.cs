namespace TordaTia.Sdk;

// What the host tells a build provider about the user's request: the opened
// workspace, the file in focus, and — when the host knows them — which
// configuration, startup project and target framework, plus how to run it.
public sealed record BuildContext(string WorkspaceRoot, string ActiveFile)
{
    // The configuration the user selected; null means unknown / not applicable.
    public string? Configuration { get; init; }

    // The host's startup project — the project to build and run.
    public string? StartupProject { get; init; }

    public string? TargetFramework { get; init; }
    /// <summary>
    /// Defaults to the shared Empty settings, so a context made without run settings still has
    /// some.
    /// </summary>
    public RunSettings Run { get; init; } = RunSettings.Empty;
}
