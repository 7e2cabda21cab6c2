namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// A single text replacement from an LSP `WorkspaceEdit` (LSP.md §8) or a
/// document `formatting`/`rangeFormatting` `TextEdit[]` item, converted at
/// the service boundary — the IDE layer only ever sees this shape, never
/// raw LSP JSON. <see cref="Range"/> is an empty range (start == end) for a
/// pure insert.
/// </summary>
internal sealed record LspTextEdit(LspRange Range, string NewText);

/// <summary>
/// An LSP <c>WorkspaceEdit</c> — the edit shape behind CodeAction `edit`s,
/// SignatureHelp parameter jumps, and suggest preview items (LSP.md §8).
/// Converted at the service boundary: the IDE layer only ever sees
/// path-keyed edit lists with 0-based UTF-16 ranges.
/// CODE-LENSING.md Phase 2.
/// </summary>
/// <param name="Changes">Edits keyed by absolute document path.</param>
/// <param name="FileOperations">Ordered create/rename/delete; null when the edit is pure `changes`.</param>
internal sealed record LspWorkspaceEdit(
    IReadOnlyDictionary<string, IReadOnlyList<LspTextEdit>> Changes,
    IReadOnlyList<LspFileOperation>? FileOperations = null)
{
    /// <summary>File operations in their declared order; none when plain <see cref="Changes"/>.</summary>
    public IReadOnlyList<LspFileOperation> Operations => FileOperations ?? Array.Empty<LspFileOperation>();

    /// <summary>Total individual edits plus file operations — the preview's file summary.</summary>
    public int EditCount =>
        Changes.Values
            .Sum(e => e.Count)
        + Operations.Count;
}
