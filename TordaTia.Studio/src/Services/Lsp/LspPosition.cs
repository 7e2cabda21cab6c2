namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// A position in a document as LSP states it: a zero-based line and a zero-based
/// UTF-16 code-unit character offset.
/// </summary>
internal sealed record LspPosition(int Line, int Character);

/// <summary>A half-open span between two <see cref="LspPosition"/>s.</summary>
internal sealed record LspRange(LspPosition Start, LspPosition End);
