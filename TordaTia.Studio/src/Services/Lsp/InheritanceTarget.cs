namespace TordaTia.Studio.Services.Lsp;

/// <summary>One neighbor for inheritance navigation: the implementing
/// or base type whose name and file to show, the range that identifies it,
/// the source whose prepared chain should follow a pick, and (on a chain
/// entry) its item.</summary>
internal sealed record InheritanceTarget(string Title, string Path, LspRange Range, IHierarchySource? Source = null, LspHierarchyItem? Item = null);
