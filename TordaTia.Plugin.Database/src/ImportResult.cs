namespace TordaTia.Plugin.Database;

/// What an import settled: the entries it wrote and the entries it skipped.
internal sealed record ImportResult(IReadOnlyList<string> Written, IReadOnlyList<string> Skipped)
{
    /// <summary>Whether the import ran to its end.</summary>
    public bool Completed { get; init; } = true;
}
