using System;
using System.Linq;
using System.Reflection;
using TordaTia.Core;
using RedCedar.Updates;

namespace TordaTia.Studio.Services.Updates;

internal static class AppUpdates
{
    // The product as the update service sees it: its display name rather than its id, its folder on disk, and
    // where its releases are published.
    internal static UpdateProduct ProductInfo(Assembly assembly) => new(
        Name: Product.Current.Name,
        FileName: Product.Current.FileName,
        Host: "ixsavia.dev")
    {
        StoreProductId = Metadata(assembly, "StoreProductId"),
        ReleaseNotesId = Product.Current.Id,
        Tagline = Product.Current.Tagline
    };

    public static UpdateService Create()
    {
        Assembly assembly = typeof(AppUpdates).Assembly;
        return new UpdateService(
            ProductInfo(assembly),
            assembly.GetName().Version?.ToString(3) ?? "0.0.0",
            Metadata(assembly, "UpdatePublicKey"),
            Metadata(assembly, "UpdateBaseUrl"));
    }

    // The key and the locations are stamped into the assembly when a release is built, so this program can be
    // pointed at a feed without anyone having to know the path of a config file that may not exist.
    private static string? Metadata(Assembly assembly, string key) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } v
            ? v
            : null;
}
