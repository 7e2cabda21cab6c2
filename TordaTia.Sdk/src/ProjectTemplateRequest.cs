namespace TordaTia.Sdk;

/// <summary>
/// What the New Project dialog hands a template: the project's name and folder, and the solution
/// it goes into (SolutionName is null when the template makes no solution).
/// </summary>
public sealed record ProjectTemplateRequest(
    string Name,
    string ProjectDirectory,
    string? SolutionName,
    string SolutionDirectory)
{
    /// <summary>An existing solution file the project is added to, or null to make a new one.</summary>
    public string? SolutionFile { get; init; }
}
