namespace TordaTia.Sdk;

/// How the IDE starts a server for a file's project.
/// InitializationOptions are startup protocol data. Environment is applied to the server process,
/// not passed on the command line.
public sealed record LanguageServerLaunch(
    string Command,
    IReadOnlyList<string> Arguments)
{
    /// Startup protocol data.
    public object? InitializationOptions { get; set; }

    public IReadOnlyDictionary<string, string>? Environment { get; init; }

    public IReadOnlyDictionary<string, object?>? Settings { get; init; }

    public bool PushSettings { get; init; }
}

/// A language server: brings language intelligence (diagnostics, completion, navigation) over LSP
/// without any IDE changes.
public sealed class LanguageServerDefinition
{
    /// <summary>
    /// Adapts a launch that ignores the project path into the per-file form. The same launch is
    /// then called for every file, and the per-file constructor does all validation.
    /// </summary>
    public LanguageServerDefinition(
        string id,
        string displayName,
        IReadOnlyList<string> languageIds,
        Func<LanguageServerLaunch> launch) : this(id, displayName, languageIds, _ => launch())
    {
    }

    public IReadOnlyDictionary<string, string> ContentRequests { get; init; } = new Dictionary<string, string>();

    public IReadOnlyList<string> WorkspaceMarkers { get; init; } = [];

    /// Launch is passed the document's resolved project path. Per-file launch is how a server learns
    /// the workspace it lives in.
    public LanguageServerDefinition(
        string id,
        string displayName,
        IReadOnlyList<string> languageIds,
        Func<string, LanguageServerLaunch?> launch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentNullException.ThrowIfNull(launch);
        // An empty list is rejected; duplicate or blank ids are not checked.
        if (languageIds.Count == 0)
            throw new ArgumentException("A language server must serve at least one language.", nameof(languageIds));
        Id = id;
        DisplayName = displayName;
        LanguageIds = languageIds;
        Launch = launch;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public IReadOnlyList<string> LanguageIds { get; }

    /// <summary>
    /// Called with the document's resolved project path. A null result means no launch for that
    /// project.
    /// </summary>
    public Func<string, LanguageServerLaunch?> Launch { get; }

    /// What to install and why — shown when the server is absent.
    public string? InstallHint { get; init; }
}
