namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// One file from a `workspace/diagnostic` pull (CESR's shape — ADR-0049):
/// the absolute **Path** and its **Diagnostics**, resolved from the
/// `WorkspaceFullDocumentDiagnosticReport` item's `uri` (the client's
/// path-first resolution convention) plus the report's `resultId` for the
/// next per-file skip hint; the freshest report per file is what the
/// Problems panel shows as one unified list.
/// </summary>
internal sealed record LspWorkspaceDiagnostics(
    string Path,
    string Uri,
    string? ResultId,
    List<LspDiagnostic> Diagnostics);
