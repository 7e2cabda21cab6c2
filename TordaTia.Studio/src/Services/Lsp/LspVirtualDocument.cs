namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// A server-supplied virtual document (ADR-0047 / BCL's ADR-0031 pattern):
/// an exact-indexed target the AL LS exposes for a symbol without a
/// workspace `.al` file — a framework-symbol decompilation
/// (`al-preview://generated/{encoded}.dal`, the "go to definition" jump for
/// `Codeunit 1 "No. Series".PeekNumber(...)` and the like) or a reference
/// body slice. Ephemeral: materialized from `al/previewDocument`, never
/// written to `.alpackages`.
/// </summary>
internal sealed record LspVirtualDocument(string Uri, string Title, string Text, LspRange Range);
