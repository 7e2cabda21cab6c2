using System.IO.Compression;
using NuGet.Configuration;

namespace TordaTia.Plugin.DotNet.Tests;

/// <summary>The package window's feed, over a folder of packages: what Browse, Installed and Updates ask it.</summary>
public sealed class NuGetFeedTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("tordatia-feed").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private void Pack(string id, string version, string description)
    {
        using var package = ZipFile.Open(Path.Combine(_folder, $"{id}.{version}.nupkg"), ZipArchiveMode.Create);
        using var writer = new StreamWriter(package.CreateEntry($"{id}.nuspec").Open());
        writer.Write($"""
            <?xml version="1.0" encoding="utf-8"?>
            <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
              <metadata><id>{id}</id><version>{version}</version><authors>Shop</authors><description>{description}</description></metadata>
            </package>
            """);
    }

    [Fact]
    public async Task FolderFeedIsSearchedAndItsVersionsListed()
    {
        Pack("Tiny.Parser", "1.0.0", "Parses tiny things");
        Pack("Tiny.Parser", "1.2.0-beta", "Parses tiny things, sooner");
        Pack("Other", "2.0.0", "Something else");
        using var feed = new NuGetFeed([new PackageSource(_folder, "local")]);
        var cancel = TestContext.Current.CancellationToken;

        var (found, errors) = await feed.SearchAsync("Tiny", prerelease: false, take: 10, cancel);
        Assert.Empty(errors);
        var package = Assert.Single(found);
        Assert.Equal(("Tiny.Parser", "1.0.0", "Parses tiny things", "Shop"), (package.Id, package.Version, package.Description, package.Authors));

        Assert.Equal(["1.2.0-beta", "1.0.0"], await feed.VersionsAsync("Tiny.Parser", cancel));
        Assert.Equal("1.2.0-beta", (await feed.FindAsync("Tiny.Parser", prerelease: true, cancel))!.Version);
        Assert.Null(await feed.FindAsync("Missing", prerelease: false, cancel));
    }
}
