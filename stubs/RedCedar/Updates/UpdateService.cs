// Stand-in for RedCedar.Updates' UpdateService. The real service reads a signed release feed; this build is given
// no feed address or key, so it says it can't update and why, and it never invents an update.
namespace RedCedar.Updates;

public sealed class UpdateService
{
    private readonly string? _publicKey;
    private readonly string? _baseUrl;

    public UpdateService(UpdateProduct product, string version, string? publicKey, string? baseUrl)
    {
        Product = product;
        Version = version;
        _publicKey = publicKey;
        _baseUrl = baseUrl;
        Kind = Packaging.IsMsix ? InstallKind.AppStoreOnly
            : Packaging.IsAppImage ? InstallKind.AppImage
            : InstallKind.Files;
        if (Kind == InstallKind.AppStoreOnly)
        {
            StoreUri = product.StoreProductId is { Length: > 0 } id
                ? new Uri("ms-windows-store://pdp/?ProductId=" + id)
                : new Uri("ms-windows-store://home");
            Reason = product.Name + " was installed from the Microsoft Store, which keeps it up to date.";
        }
        else if (_baseUrl is null || _publicKey is null)
        {
            Reason = "This build of " + product.Name + " has no update feed, so it can't check for updates. "
                + "Newer releases are published at https://" + product.Host + ".";
        }
    }

    public UpdateProduct Product { get; }

    /// <summary>The running version.</summary>
    public string Version { get; }

    public InstallKind Kind { get; }

    /// <summary>Why this copy can't update itself; null when it can.</summary>
    public string? Reason { get; }

    /// <summary>The store page, for a store install.</summary>
    public Uri? StoreUri { get; }

    public bool CanUpdate => Reason is null;

    /// <summary>The newer release, or null when there is none. Without a feed there is none to read.</summary>
    public Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!CanUpdate)
            return Task.FromResult<AvailableUpdate?>(null);
        // A feed and key would be read and verified here; this stand-in is never given either.
        throw new NotSupportedException("The RedCedar stand-in has no release feed reader.");
    }

    public Task<string> DownloadAsync(AvailableUpdate update, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(Reason ?? "The RedCedar stand-in can't download updates.");

    /// <summary>Installs a downloaded update; <paramref name="ready"/> receives the action to run after the app has
    /// shut down, and whether to restart.</summary>
    public Task InstallAsync(AvailableUpdate update, string file, Action<Action?, bool> ready, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(Reason ?? "The RedCedar stand-in can't install updates.");
}
