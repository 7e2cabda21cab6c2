namespace TordaTia.Sdk;

/// <summary>A language the IDE knows — the how-to plugins use to light up a stubbed language for real.
/// Name it and list its extensions, then attach one editor service. TextMateGrammar is the cheap path
/// (a TextMate grammar); HighlightingDefinition is the full one (an XSHD, for XML-based languages);
/// LineComment turns on toggle-comment (ctrl+/), FoldsByIndentation region folding, IndentSize and
/// TagCompletion typing help; AutoClosingPairs types the closer for a pair typed bare (Python adds
/// single and triple quotes). A definition with none of the services still gives the file an icon.
/// Viewers, designers, and form editors are the OpenWith path, not the language path.</summary>
public sealed class LanguageDefinition
{
    public LanguageDefinition(string id, string displayName, params string[] fileExtensions)
    {
        // Only id and display name are validated. An empty extension list is accepted, and such a
        // definition matches no file.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        Id = id;
        DisplayName = displayName;
        FileExtensions = fileExtensions;
    }

    public string Id { get; }

    public string DisplayName { get; }

    /// Dot-prefixed, or a file-name pattern for extension-less files (Makefile, *.csproj).
    public IReadOnlyList<string> FileExtensions { get; }

    public string? TextMateScope { get; init; }

    /// The grammar itself, not a path: plugins run under the load context that deletes their
    /// install, so handing the engine a path is how a grammar becomes readable once and then gone.
    public Func<Stream>? TextMateGrammar { get; init; }

    public string? Highlighting { get; init; }

    /// The definition itself, not a path: plugins run under the load context that deletes their
    /// install, so handing the editor a path is how a definition becomes visible once and then gone.
    public Func<Stream>? HighlightingDefinition { get; init; }

    public string? LineComment { get; init; }

    public bool FoldsByIndentation { get; init; }

    public int? IndentSize { get; init; }

    public TagCompletion? TagCompletion { get; init; }

    /// Openers whose closer is typed along with them when the opener is typed bare.
    public IReadOnlyList<string>? AutoClosingPairs { get; init; }

    /// The extension match both file models make, exposed because a name-based pattern is
    /// otherwise unreachable: a plugin fending off a host default must know what effect it has.
    public bool Matches(string filePath)
    {
        // Only the file name takes part, so the directory never affects a match.
        var name = Path.GetFileName(filePath);
        var extension = Path.GetExtension(filePath);
        // A dot-prefixed entry is compared with Path.GetExtension, which returns only the last
        // extension: ".cs" matches "a.CS", but ".tar.gz" never matches "x.tar.gz", whose extension
        // is ".gz". An entry containing * or ? is a case-insensitive wildcard over the whole name,
        // so "*.csproj" matches "App.CSPROJ". Any other entry must equal the whole name, ignoring
        // case.
        return FileExtensions.Any(e => e.StartsWith('.')
            ? string.Equals(e, extension, StringComparison.OrdinalIgnoreCase)
            : e.AsSpan().IndexOfAny('*', '?') >= 0
                ? System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(e, name)
                : string.Equals(e, name, StringComparison.OrdinalIgnoreCase));
    }
}
