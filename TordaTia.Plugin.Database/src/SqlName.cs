namespace TordaTia.Plugin.Database;

/// <summary>
/// A possibly qualified, dot-joined name. Every part keeps its token so it can be seen
/// whether it arrived quoted.
/// </summary>
internal sealed record SqlName(IReadOnlyList<SqlToken> Parts)
{
    /// <summary>
    /// The name itself, unqualified; always the final part.
    /// </summary>
    public SqlToken Last => Parts[^1];

    /// <summary>
    /// The schema the name is qualified with, when it is.
    /// </summary>
    public string? Schema => Parts.Count > 1 ? Parts[^2].Value : null;

    /// <summary>
    /// The unqualified name.
    /// </summary>
    public string Name => Last.Value;

    /// <summary>
    /// The parts' values are joined with dots: a three-part db.s.t prints all three, while Schema
    /// gives only s.
    /// </summary>
    public override string ToString() => string.Join(".", Parts.Select(p => p.Value));
}
