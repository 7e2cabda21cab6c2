namespace TordaTia.Studio.Services;

/// <summary>One program's run settings as the Run Settings dialog edits them and the build targets keep them.</summary>
internal sealed class RunConfiguration
{
    public string Arguments { get; init; } = "";
    /// <summary>Absolute, or relative to the open folder; empty for the project's usual directory.</summary>
    public string WorkingDirectory { get; init; } = "";
    public Dictionary<string, string> Environment { get; init; } = [];
    /// <summary>Empty for the default.</summary>
    public string ContextPath { get; init; } = "";
}
