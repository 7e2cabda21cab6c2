namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// A definition / reference target resolved from an LSP response: a file path
/// plus a range within it. Converted at the service boundary so the IDE layer
/// never sees raw LSP JSON.
/// </summary>
internal sealed record LspLocation(string Path, LspRange Range);
