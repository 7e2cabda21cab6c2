namespace TordaTia.Core;

/// <summary>
/// One plugin a gallery feed offers (see <see cref="PluginGallery"/>): what it is, which SDK it needs, and where
/// its zip is, with the zip's SHA-256.
/// </summary>
public sealed class PluginFeedEntry
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public string? Version { get; init; }

    public string? Description { get; init; }

    public string? Author { get; init; }

    public string? MinSdkVersion { get; init; }

    /// <summary>The zip's address: https, a file, or in a feed a path relative to the feed.</summary>
    public string Download { get; init; } = "";

    public string? Sha256 { get; init; }
}
