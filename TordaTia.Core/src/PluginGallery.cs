using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// A feed is a JSON file hosted wherever you like – a raw https address or a file nearby:
///
///     {
///         "plugins": [ { "id": "...", "name": "...", "version": "...", "description": "...",
///                        "author": "...", "minSdkVersion": "...", "download": ".../A.zip",
///                        "sha256": "…64 hex digits.." } ]
///     }
///
/// A <c>download</c> that's a relative path is resolved against the feed's own location. A download whose hash
/// doesn't match the SHA-256 is thrown away.
/// </summary>
public static class PluginGallery
{
    /// <summary>
    /// Only read, parse or network failures are rewrapped as InvalidDataException, so cancellation
    /// reaches the caller unchanged. An unusable feed location fails in Locate before anything is
    /// read.
    /// </summary>
    public static async Task<IReadOnlyList<PluginFeedEntry>> LoadAsync(string feed, HttpClient http,
                                                                       CancellationToken cancellationToken)
    {
        Uri location = Locate(feed);

        string text;
        try
        {
            text = location.IsFile
                ? await File.ReadAllTextAsync(location.LocalPath, cancellationToken)
                : await http.GetStringAsync(location, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            throw new InvalidDataException("The gallery feed couldn't be read: " + ex.Message, ex);
        }

        Feed? parsed;
        try
        {
            // A feed that is the JSON literal null parses to null and yields an empty list.
            parsed = PluginManifests.Deserialize<Feed>(text);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The gallery feed isn't valid: " + ex.Message, ex);
        }

        // Entries without an id or a download are dropped. A relative download resolves against
        // the feed, so A.zip in a feed at .../feeds/gallery.json becomes .../feeds/A.zip. An
        // absolute download stays as it is.
        List<PluginFeedEntry> entries = [];
        entries.AddRange(
            (parsed?.Plugins ?? []).Where(
                e => !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Download)).Select(
                e => new PluginFeedEntry
                {
                    Id = e.Id,
                    Name = e.Name,
                    Version = e.Version,
                    Description = e.Description,
                    Author = e.Author,
                    MinSdkVersion = e.MinSdkVersion,
                    Download = new Uri(location, e.Download).ToString(),
                    Sha256 = e.Sha256
                }));
        return entries;
    }

    /// <summary>
    /// Writes the download to <paramref name="file"/> and checks it against the feed's SHA-256, deleting it if it
    /// doesn't match. A feed download is only ever over https or from a file.
    /// </summary>
    public static async Task DownloadAsync(PluginFeedEntry entry, HttpClient http, string file,
                                           CancellationToken cancellationToken)
    {
        Uri source = new(entry.Download);
        // The scheme is checked before the target file is created, so a rejected entry leaves
        // nothing on disk.
        if (source.Scheme is not ("https" or "file"))
        {
            throw new InvalidDataException($"{entry.Name} would be downloaded over {source.Scheme}; only https is allowed.");
        }
        try
        {
            // File.Create truncates any file already at this path.
            await using FileStream output = File.Create(file);

            if (source.IsFile)
            {
                await using FileStream input = File.OpenRead(source.LocalPath);
                await input.CopyToAsync(output, cancellationToken);
            }
            else
            {
                await using Stream response = await http.GetStreamAsync(source, cancellationToken);
                await response.CopyToAsync(output, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            throw new InvalidDataException($"{entry.Name} couldn't be downloaded: {ex.Message}", ex);
        }

        string sha256;
        // The hash is taken only after the output stream has been disposed, so every written byte
        // is on disk and counted.
        await using (FileStream downloaded = File.OpenRead(file))
        {
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(downloaded, cancellationToken));
        }
        // ToHexString gives uppercase, so the comparison ignores case and trims the feed's value.
        // An entry with no SHA-256 never matches, so its download is always deleted.
        if (!string.Equals(sha256, entry.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(file);
            throw new InvalidDataException(
                $"The download of {entry.Name} doesn't match the gallery's SHA-256, so it wasn't installed.");
        }
    }

    /// <summary>
    /// Of what's installed and offered by the feed, which installs are older than what it offers. A plugin whose
    /// <c>MinSdkVersion</c> is ahead of the SDK doesn't count as an update – installing it would break the build.
    /// </summary>
    public static IReadOnlyList<(PluginManifest Installed, PluginFeedEntry Latest)> FindUpdates(
        IEnumerable<PluginManifest> installed, IEnumerable<PluginFeedEntry> entries, Version? sdkVersion = null)
    {
        Version sdk = sdkVersion ?? SdkInfo.Version;
        // Incompatible entries are filtered out before grouping, so a newer entry that needs a
        // later SDK doesn't hide an older compatible one. Ids group case-insensitively, and the
        // highest version wins.
        Dictionary<string, PluginFeedEntry> byId = entries
            .Where(e => PluginVersion.Incompatibility(e.MinSdkVersion, sdk) is null)
            .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.MaxBy(e => e.Version, Comparer<string?>.Create(PluginVersion.Compare))!,
                          StringComparer.OrdinalIgnoreCase);

        var updates = installed
            .Where(m => byId.TryGetValue(m.Id, out PluginFeedEntry? e) && PluginVersion.Compare(e.Version, m.Version) > 0)
            .Select(m => (m, byId[m.Id]));
        // The lazy query is materialised here so callers get a fixed snapshot.
        List<(PluginManifest Installed, PluginFeedEntry Latest)> result = [];
        result.AddRange(updates);
        return result;
    }

    static Uri Locate(string feed)
    {
        // An existing local path wins over URI parsing. Uri needs an absolute path, hence
        // GetFullPath.
        if (File.Exists(feed))
        {
            return new Uri(Path.GetFullPath(feed));
        }
        if (Uri.TryCreate(feed, UriKind.Absolute, out Uri? uri) && uri.Scheme is "https" or "file")
        {
            return uri;
        }
        throw new InvalidDataException($"The gallery feed '{feed}' isn't an https address or an existing file.");
    }

    sealed class Feed
    {
        /// <summary>
        /// A feed without a "plugins" property keeps this empty list.
        /// </summary>
        public List<PluginFeedEntry> Plugins { get; init; } = [];
    }
}
