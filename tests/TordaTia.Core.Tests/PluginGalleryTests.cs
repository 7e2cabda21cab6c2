/*
 * Checks PluginGallery against a feed file in a temp folder. LoadAsync parses the feed,
 * DownloadAsync checks a download against its hash, and FindUpdates pairs installed manifests with
 * feed entries. The folder is deleted on Dispose.
 */
using Xunit;
using System.Security.Cryptography;
using TordaTia.Core;
using TordaTia.Sdk;

namespace TordaTia.Core.Tests;

public sealed class PluginGalleryTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("gallery").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task AFeedFileIsReadAndItsDownloadsChecked()
    {
        var zip = Path.Combine(_root, "A.zip");
        File.WriteAllText(zip, "zip bytes");
        File.WriteAllText(Path.Combine(_root, "B.zip"), "no hash in the feed");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
        var feed = Path.Combine(_root, "feed.json");
        // The feed holds the hash in lower case, while Convert.ToHexString gives upper case.
        File.WriteAllText(feed, $$"""
            { "plugins": [
              { "id": "test.a", "name": "A", "version": "1.2.0", "download": "A.zip", "sha256": "{{sha.ToLowerInvariant()}}" },
              { "id": "test.b", "name": "B", "version": "2.0.0", "minSdkVersion": "99", "download": "B.zip" },
              { "id": "", "name": "No id", "download": "C.zip" } ] }
            """);
        using var http = new HttpClient();
        var entries = await PluginGallery.LoadAsync(feed, http, CancellationToken.None);
        // The entry with an empty id is dropped. test.b is kept even though its minSdkVersion is
        // 99.
        Assert.Equal(["test.a", "test.b"], entries.Select(e => e.Id));
        // The relative "A.zip" becomes an absolute file URI beside the feed.
        Assert.Equal(new Uri(zip).ToString(), entries[0].Download);

        var target = Path.Combine(_root, "got.zip");
        await PluginGallery.DownloadAsync(entries[0], http, target, CancellationToken.None);
        Assert.Equal("zip bytes", File.ReadAllText(target));
        // B has no sha256, so its download is refused, and the file left by the previous download
        // is gone afterwards.
        await Assert.ThrowsAsync<InvalidDataException>(() => PluginGallery.DownloadAsync(entries[1], http, target, CancellationToken.None));
        Assert.False(File.Exists(target));

        var installed = new PluginManifest { Id = "TEST.A", Name = "A", Assembly = "A.dll", Version = "1.0.0" };
        // Ids match regardless of case, so TEST.A at 1.0.0 finds test.a at 1.2.0.
        var update = Assert.Single(PluginGallery.FindUpdates([installed], entries, new Version(1, 0)));
        Assert.Equal("1.2.0", update.Latest.Version);
    }
}
