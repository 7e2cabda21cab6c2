namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// The server a call or type hierarchy came from, asked for the next level of it.
/// Null answers mean the server could not be asked.
/// </summary>
internal interface IHierarchySource
{
    Task<List<LspHierarchyCall>?> CallsAsync(LspHierarchyItem item, bool incoming, CancellationToken cancellationToken);
    Task<List<LspHierarchyItem>?> TypesAsync(LspHierarchyItem item, bool supertypes, CancellationToken cancellationToken);
    /// <summary>The source of a node that lives outside the disk.</summary>
    Task<LspVirtualDocument?> VirtualDocumentAsync(LspHierarchyItem item, CancellationToken cancellationToken);
}
