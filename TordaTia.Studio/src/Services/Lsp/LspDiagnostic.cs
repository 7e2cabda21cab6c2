namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// A diagnostic (warning / error underline) the language server reported
/// for a document, surfaced in the Problems view.
/// </summary>
internal sealed record LspDiagnostic(
    LspRange Range,
    DiagnosticSeverity Severity,
    string Message,
    string Code,
    string Source,
    string? Raw = null);
