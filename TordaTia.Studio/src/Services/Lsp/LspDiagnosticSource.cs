namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// A diagnostic source the server advertised from registration
/// `textDocument/diagnostic` (ADR-0048): an LSP text `documentSelector`
/// reduced to language ids (empty = covers every language) plus the
/// `workspace/diagnostic` option. The host pulls from a server only for
/// languages its sources cover, so a non-AL `textDocument/diagnostic`
/// registration absorbed by the transport isn't pulled as AL.
/// </summary>
/// <param name="RegistrationId">LSP registration id, for unregister.</param>
/// <param name="Identifier">`DiagnosticRegistrationOptions.identifier` — tags the pulled diagnostics.</param>
/// <param name="WorkspaceDiagnostics">The `workspaceDiagnostics` capability option.</param>
/// <param name="Languages">Language ids from the `documentSelector` (empty = all).</param>
internal sealed record LspDiagnosticSource(
    string RegistrationId,
    string? Identifier,
    bool WorkspaceDiagnostics,
    IReadOnlyList<string> Languages)
{
    /// <summary>True when the selector covers the language (empty = every language).</summary>
    public bool Covers(string languageId) =>
        Languages.Count == 0 || Languages.Contains(languageId);
}
