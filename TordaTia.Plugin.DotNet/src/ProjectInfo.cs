namespace TordaTia.Plugin.DotNet;

/// <summary>
/// A parsed SDK-style .csproj, reduced to what the UI and backend agent need:
/// targets, output kind, dependencies, and whether it looks runnable.
/// </summary>
internal sealed record ProjectInfo(
    IReadOnlyList<string> TargetFrameworks,
    string? OutputType,
    IReadOnlyList<(string Id, string? Version)> Packages,
    IReadOnlyList<string> ProjectReferences,
    IReadOnlyList<string> FrameworkReferences)
{
    public bool IsTestProject { get; init; }

    /// <summary>
    /// A test project is never runnable, even with Exe or WinExe output; a null OutputType is also
    /// not runnable. Matching ignores case.
    /// </summary>
    public bool IsRunnable =>
        !IsTestProject && OutputType is not null
        && (OutputType.Equals("Exe", StringComparison.OrdinalIgnoreCase)
            || OutputType.Equals("WinExe", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// With a null OutputType, IsRunnable is always false.
    /// </summary>
    public static readonly ProjectInfo Empty = new(
        Array.Empty<string>(), null, Array.Empty<(string, string?)>(),
        Array.Empty<string>(), Array.Empty<string>());
}
