// Stand-in for RedCedar.Updates' UpdateProduct: the product as the update service sees it.
namespace RedCedar.Updates;

public sealed record UpdateProduct(string Name, string FileName, string Host)
{
    public string? StoreProductId { get; init; }
    public string? ReleaseNotesId { get; init; }
    public string? Tagline { get; init; }
}
