namespace TordaTia.Sdk;

/// <summary>
/// How creating a project went, and the file to open afterwards, if any.
/// </summary>
public sealed record ProjectTemplateResult(bool Succeeded, string? FileToOpen = null)
{
    /// <summary>The project file made, for wiring it into a solution.</summary>
    public string? ProjectFile { get; init; }
}
