namespace TordaTia.Plugin.Cache;

/// <summary>
/// A key as read: its type, time to live and size, and its value — a collection as columns and (up to a limit)
/// rows, a string as text.
/// </summary>
internal sealed record CacheValue(string Key, string Type, TimeSpan? TimeToLive, long Length,
    IReadOnlyList<string> Columns, IReadOnlyList<string[]> Rows, string? Text)
{
    /// <summary>Why the value itself can't be changed here, when it can't.</summary>
    public string? NotEditable { get; init; }
}
