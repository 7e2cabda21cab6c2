using System.Text.Json;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// One completion item exposed to the editor. The raw LSP item is preserved in
/// <see cref="Raw"/>.
/// </summary>
internal sealed record LspCompletionItem(
    string Label,
    int Kind,
    string Detail,
    string InsertText,
    string FilterText,
    string SortText,
    LspRange EditRange,
    string Documentation = null,
    JsonElement Raw = default);
