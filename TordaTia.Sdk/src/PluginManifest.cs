namespace TordaTia.Sdk;

/// <summary>
/// <c>plugin.json</c> at a plugin folder's root, describing the plugin.
/// </summary>
public sealed class PluginManifest
{
    /// <summary>The file's name.</summary>
    public const string FileName = "plugin.json";

    /// <summary>
    /// The plugin's id.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// What Settings calls it.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// These three aren't required and have no initializer, so they're null when the manifest
    /// leaves them out.
    /// </summary>
    public string Description { get; init; }

    public string Author { get; init; }

    /// <summary>
    /// A string only; it isn't compared with any version here.
    /// </summary>
    public string MinSdkVersion { get; init; }

    /// <summary>
    /// The DLL's name relative to the plugin folder.
    /// </summary>
    public required string Assembly { get; init; }

    /// <summary>
    /// The plugin's version; "0.0.0" where none is given.
    /// </summary>
    public string Version { get; init; } = "0.0.0";
}
