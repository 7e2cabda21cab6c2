using System.Collections.Generic;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// A workspace operation carried by an LSP <c>WorkspaceEdit</c>. The shape
/// mirrors LSP's file-resource operations (<c>CreateFile</c> / <c>RenameFile</c>
/// / <c>DeleteFile</c>).
/// </summary>
internal sealed record LspFileOperation(
    LspFileOperationKind Kind,
    string Path,
    string? NewPath = null,
    bool Overwrite = false,
    bool IgnoreIfExists = false,
    bool Recursive = false);

/// <summary>
/// An executable LSP command (<c>Command</c> in <c>textDocument/codeAction</c>)
/// with its name and arguments. The title is the human-readable label;
/// arguments are the raw, server-defined JSON values.
/// </summary>
internal sealed record LspCommand(string Title, string Command, string Arguments)
{
    /// <summary>
    /// The server instance this command was issued from; <c>null</c> when the
    /// command is unattributed.
    /// </summary>
    public object? Server { get; init; }
}

/// <summary>
/// A unified code action — LSP can answer a <c>textDocument/codeAction</c>
/// request with either a <c>Command</c> or a <c>CodeAction</c> that may carry an
/// embedded <c>WorkspaceEdit</c>, an embedded <c>Command</c>, both, or neither —
/// in the last case the entry is a <i>placeholder</i> that needs a follow-up
/// <c>codeAction/resolve</c> round-trip before it is meaningful. Nested code
/// actions live in <see cref="Children"/>.
/// </summary>
/// <param name="Title">Human-readable menu label.</param>
/// <param name="Kind">LSP code-action kind, e.g. <c>quickfix</c>, <c>refactor.extract</c>.</param>
/// <param name="IsPreferred">True if the server marked this action as the suggested one for its kind.</param>
/// <param name="Edit">Embedded workspace edit, or null when the action ships a <see cref="Command"/> instead or is a placeholder.</param>
/// <param name="Command">Embedded command, or null when the action ships an <see cref="Edit"/> instead or is a placeholder.</param>
/// <param name="Raw">Raw JSON of the original entry.</param>
/// <param name="Children">Nested code actions.</param>
internal sealed record LspCodeAction(
    string Title,
    string Kind,
    bool IsPreferred,
    LspWorkspaceEdit? Edit,
    LspCommand? Command,
    string Raw,
    IReadOnlyList<LspCodeAction> Children)
{
    /// <summary>
    /// True when this entry is a bare placeholder (no <see cref="Edit"/>, no
    /// <see cref="Command"/>, no <see cref="Children"/>) — the server is
    /// waiting for a <c>codeAction/resolve</c> to fill the action payload.
    /// </summary>
    public bool NeedsResolve => Edit is null && Command is null && Children.Count == 0;

    /// <summary>
    /// The server instance this action was issued from; <c>null</c> when the
    /// action is unattributed.
    /// </summary>
    public object? Server { get; init; }
}

/// <summary>
/// One document-symbol entry, mirroring LSP <c>DocumentSymbol</c>. Carries the
/// hierarchical shape plus both ranges — the broader <see cref="Range"/> spans
/// the whole symbol, while <see cref="SelectionRange"/> is what navigation should
/// land on (e.g. just the identifier).
/// </summary>
/// <param name="Name">Symbol identifier as the server reports it.</param>
/// <param name="Detail">Optional, free-form server hint (often a type signature or namespace); may be empty.</param>
/// <param name="Kind">LSP SymbolKind numeric code.</param>
/// <param name="Range">Span of the full symbol body.</param>
/// <param name="SelectionRange">The name token's span — <c>null</c> when the server omits it.</param>
/// <param name="Children">Nested symbols (methods on a type, nested types in a namespace, etc.); empty for leaf symbols.</param>
internal sealed record LspDocumentSymbol(
    string Name,
    string Detail,
    int Kind,
    LspRange Range,
    LspRange? SelectionRange,
    IReadOnlyList<LspDocumentSymbol> Children);

/// <summary>
/// One folding-range entry, mirroring LSP <c>FoldingRange</c>. Lines are
/// zero-based; characters are nullable so a server that reports whole lines
/// doesn't have to supply columns.
/// </summary>
/// <param name="StartLine">Zero-based first folded line.</param>
/// <param name="StartCharacter">Optional zero-based first folded column; <c>null</c> means "start of line".</param>
/// <param name="EndLine">Zero-based last folded line (inclusive).</param>
/// <param name="EndCharacter">Optional zero-based last folded column; <c>null</c> means "end of line".</param>
/// <param name="Kind">Optional LSP <c>FoldingRangeKind</c>: <c>comment</c>, <c>imports</c>, <c>region</c>, or a server-defined value.</param>
internal sealed record LspFoldingRange(
    int StartLine,
    int? StartCharacter,
    int EndLine,
    int? EndCharacter,
    string Kind);
