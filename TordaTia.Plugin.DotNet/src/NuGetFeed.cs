using System.Net.Http;
using NuGet.Credentials;
using NuGet.Configuration;
using NuGet.Common;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Protocol.Plugins;
using NuGet.Versioning;

namespace TordaTia.Plugin.DotNet;

// Every enabled feed in the effective NuGet configuration, read through NuGet.Protocol, the same
// client dotnet uses. A feed that wants credentials it doesn't get fails with a message that names
// the ways to supply them.
internal sealed class NuGetFeed : IDisposable
{
    // The installed plugin credential providers, run without dialogs or prompts: a feed they can't
    // sign in to fails instead of waiting on the user.
    private static readonly Lazy<bool> CredentialProviders = new(() =>
    {
        // Installed on the process-wide NuGet handler, so every repository built afterwards signs
        // in through these providers. The Lazy makes it happen once however many feeds are
        // created.
        HttpHandlerResourceV3.CredentialService = new Lazy<ICredentialService>(() =>
            new CredentialService(new AsyncLazy<IEnumerable<ICredentialProvider>>(async () =>
                await new SecurePluginCredentialProviderBuilder(PluginManager.Instance, canShowDialog: false,
                    NullLogger.Instance).BuildAllAsync()),
                nonInteractive: true, handlesDefaultCredentials: true));
        return true;
    });

    public const string NuGetOrg = "https://api.nuget.org/v3/index.json";

    private readonly IReadOnlyList<SourceRepository> _repositories;

    /// <summary>
    /// One cache is shared by every lookup for the life of this feed and is released in Dispose.
    /// </summary>
    private readonly SourceCacheContext _cache = new();

    public NuGetFeed(IReadOnlyList<PackageSource> sources)
    {
        // Forces the credential service to be installed before any repository is created.
        _ = CredentialProviders.Value;
        Sources = sources;
        _repositories = [.. sources.Select(s => Repository.Factory.GetCoreV3(s))];
    }

    public static (IReadOnlyList<PackageSource> Sources, string? Error) LoadSources(string directory)
    {
        try
        {
            var settings = NuGet.Configuration.Settings.LoadDefaultSettings(directory);
            // Disabled sources are dropped here, so they are never asked.
            PackageSource[] sources = [.. new PackageSourceProvider(settings).LoadPackageSources().Where(s => s.IsEnabled)];
            return (sources, null);
        }
        catch (Exception e) when (e is NuGetConfigurationException or IOException or UnauthorizedAccessException)
        {
            // A configuration that can't be read still leaves nuget.org to search, and the message
            // goes back so the caller can show why.
            return ([new PackageSource(NuGetOrg, "nuget.org")], e.Message);
        }
    }

    public IReadOnlyList<PackageSource> Sources { get; }

    public async Task<(List<NuGetPackage> Packages, List<NuGetSourceError> Errors)> SearchAsync(
        string query, bool prerelease, int take, CancellationToken cancellationToken)
    {
        // Each source is asked on its own; a feed that's down or wants credentials costs the search
        // nothing, and what it said comes back as a message instead of an empty list.
        var (results, errors) = await AskEachAsync(async repository =>
            (await (await repository.GetResourceAsync<PackageSearchResource>(cancellationToken) ?? throw Unsupported(repository))
                .SearchAsync(query, new SearchFilter(prerelease), skip: 0, take, NullLogger.Instance, cancellationToken)).ToList());

        List<NuGetPackage> merged = [];
        // Keyed case-insensitively because package ids are. Each id maps to its position in
        // merged.
        Dictionary<string, int> index = new(StringComparer.OrdinalIgnoreCase);
        // Results are taken by rank across the sources; a package found again keeps the newer version
        // and the higher download count.
        foreach (var (metadata, _) in results.SelectMany(found => found.Select((metadata, rank) => (metadata, rank))).OrderBy(r => r.rank))
        {
            NuGetPackage package = ToPackage(metadata);
            if (index.TryGetValue(package.Id, out var i))
            {
                NuGetPackage kept = merged[i];
                // The first copy keeps its place and its description. For example, A returns [X,
                // Y] and B returns [Y, Z]. By rank that is X, Y from B, Y from A, Z, so merged is
                // X, Y, Z.
                merged[i] = kept with
                {
                    Version = NuGetVersion.Compare(package.Version, kept.Version) > 0 ? package.Version : kept.Version,
                    Downloads = Math.Max(kept.Downloads, package.Downloads)
                };
                continue;
            }
            index[package.Id] = merged.Count;
            merged.Add(package);
        }
        // Each source may return up to take results, so the merged list is cut back to take.
        return (merged.Take(take).ToList(), errors);
    }

    public async Task<NuGetPackage?> FindAsync(string id, bool prerelease, CancellationToken cancellationToken)
    {
        // One source that can't be reached shouldn't hide the package somewhere else: keep the newest of
        // whatever answered.
        var (versions, _) = await AskEachAsync(async repository =>
            (await (await repository.GetResourceAsync<PackageMetadataResource>(cancellationToken) ?? throw Unsupported(repository))
                .GetMetadataAsync(id, includePrerelease: prerelease, includeUnlisted: false, _cache, NullLogger.Instance, cancellationToken))
                .OrderByDescending(m => m.Identity.Version).FirstOrDefault());
        // A source with no matching package contributes null, which is dropped here.
        return versions.Where(m => m is not null).OrderByDescending(m => m!.Identity.Version)
            .Select(m => ToPackage(m!)).FirstOrDefault();
    }

    // Every version the sources report for a package, newest first. Nothing found while a source failed
    // is an error worth saying, because "no versions" would look like a package nobody's published.
    public async Task<List<string>> VersionsAsync(string id, CancellationToken cancellationToken)
    {
        var (all, errors) = await AskEachAsync(async repository =>
            (await (await repository.GetResourceAsync<FindPackageByIdResource>(cancellationToken) ?? throw Unsupported(repository))
                .GetAllVersionsAsync(id, _cache, NullLogger.Instance, cancellationToken))
                .Select(v => v.ToNormalizedString()).ToList());
        // all has one list for each source that answered, even an empty one. This throws only when
        // no source answered, and it uses the first failure's message.
        if (all.Count == 0 && errors.Count > 0) throw new HttpRequestException(errors[0].Message);
        // Feeds can report the same version, so duplicates are removed before ordering by numeric
        // version.
        return all.SelectMany(v => v).Distinct(StringComparer.OrdinalIgnoreCase).OrderDescending(NuGetVersion.Comparer).ToList();
    }

    // Asks every source at once. A source that fails leaves no value, and what went wrong comes back
    // separately as one error per source.
    private async Task<(List<T> Values, List<NuGetSourceError> Errors)> AskEachAsync<T>(Func<SourceRepository, Task<T>> ask)
    {
        var results = await Task.WhenAll(_repositories.Select(async repository =>
        {
            // The cast to a nullable error gives both branches the same tuple type.
            try { return (Value: await ask(repository), Error: (NuGetSourceError?)null); }
            catch (Exception e) when (e is not OperationCanceledException)
            { return (Value: default(T)!, Error: new NuGetSourceError(repository.PackageSource.Name, Describe(repository.PackageSource, e))); }
        }));
        // Task.WhenAll keeps the repository order, so values come back in source order.
        return ([.. results.Where(a => a.Error is null).Select(a => a.Value)],
                [.. results.Select(a => a.Error).OfType<NuGetSourceError>()]);
    }

    private static NotSupportedException Unsupported(SourceRepository repository)
        => new($"{repository.PackageSource.Source} isn't a package source NuGet can read.");

    // What a failure means in a message. A 401 or 403 anywhere in the chain names the ways to give the
    // feed credentials; anything else is the innermost error's message.
    internal static string Describe(PackageSource source, Exception error)
    {
        for (Exception? e = error; e is not null; e = e.InnerException)
            if (e is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }
                || e.Message.Contains("401", StringComparison.Ordinal) || e.Message.Contains("403", StringComparison.Ordinal))
                return $"{source.Name} needs credentials: add them with dotnet nuget update source \"{source.Name}\" --username … --password …, " +
                       $"set NuGetPackageSourceCredentials_{source.Name}, or install the feed's credential provider.";
        Exception innermost = error;
        for (; innermost.InnerException is not null; innermost = innermost.InnerException) { }
        return $"{source.Name}: {innermost.Message}";
    }

    private static NuGetPackage ToPackage(IPackageSearchMetadata metadata) => new(
        metadata.Identity.Id,
        ((SemanticVersion)metadata.Identity.Version).ToNormalizedString(),
        string.IsNullOrEmpty(metadata.Description) ? metadata.Summary : metadata.Description,
        metadata.Authors,
        metadata.DownloadCount ?? 0,
        metadata.PrefixReserved,
        []);

    public void Dispose() => _cache.Dispose();
}
