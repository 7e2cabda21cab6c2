/*
 * Exercises PluginLoader.Discover over a temp root, along with PluginVersion's reading and
 * comparing of versions. AddPlugin fills one subfolder with a copy of the built TestPlugin.dll and
 * a plugin.json. Discover gives one entry per subfolder, failed ones included, and the assertions
 * index that result in folder-name order. The root is deleted on Dispose.
 */
using Xunit;
using TordaTia.Core;
using TordaTia.Sdk;

namespace TordaTia.Core.Tests;

public sealed class PluginLoaderTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("plugins").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// json replaces the generated manifest, and minSdk adds a minSdkVersion field only when given.
    /// For example, AddPlugin("a", "test.a", "1.0") writes id test.a, assembly TestPlugin.dll,
    /// version 1.0.0 and minSdkVersion 1.0.
    /// </summary>
    string AddPlugin(string folder, string id, string? minSdk = null, string? json = null)
    {
        var directory = Path.Combine(_root, folder);
        Directory.CreateDirectory(directory);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "testplugin", "TestPlugin.dll"), Path.Combine(directory, "TestPlugin.dll"));
        File.WriteAllText(Path.Combine(directory, "plugin.json"), json ??
            $$"""{ "id": "{{id}}", "name": "Test", "assembly": "TestPlugin.dll", "version": "1.0.0"{{(minSdk is null ? "" : $", \"minSdkVersion\": \"{minSdk}\"")}} }""");
        return directory;
    }

    [Fact]
    public void LoadsAPluginFolderAndCreatesItsPlugin()
    {
        AddPlugin("a", "test.a", minSdk: "1.0");
        var plugin = Assert.Single(new PluginLoader().Discover([_root], []));
        Assert.Equal(PluginState.Loaded, plugin.State);
        Assert.IsAssignableFrom<IPlugin>(plugin.Instance);
        // The plugin gets a collectible load context, and Unload clears its Instance.
        Assert.True(plugin.LoadContext!.IsCollectible);
        plugin.Unload();
        Assert.Null(plugin.Instance);
    }

    [Fact]
    public void DisabledSafeModeAndTakenIdsAreNotLoaded()
    {
        AddPlugin("a", "test.a");
        AddPlugin("b", "test.a");
        AddPlugin("c", "test.c");
        // Folder b repeats test.a, so it fails as already loaded. The disabled list names TEST.C
        // and still matches test.c.
        var disabled = new PluginLoader().Discover([_root], ["TEST.C"]);
        Assert.Equal([PluginState.Loaded, PluginState.Failed, PluginState.Disabled], disabled.Select(p => p.State));
        Assert.Contains("already loaded", disabled[1].Error);

        // The root with a trailing slash still matches the safe-mode root. Every plugin that isn't
        // failed is held in SafeMode, and none gets an instance.
        var safe = new PluginLoader().Discover([_root + "/"], [], safeModeRoots: [_root]);
        Assert.All(safe.Where(p => p.State != PluginState.Failed), p => Assert.Equal(PluginState.SafeMode, p.State));
        Assert.All(safe, p => Assert.Null(p.Instance));
    }

    [Fact]
    public void TheAllowListRefusesOtherIdsBeforeLoading()
    {
        AddPlugin("a", "test.a");
        AddPlugin("b", "test.b");
        var loader = new PluginLoader();
        // An id outside the allow list is not returned, but it is recorded in NotAllowed.
        var loaded = loader.Discover([_root], [], allowedIds: ["test.b"]);
        Assert.Equal("test.b", Assert.Single(loaded).Manifest.Id);
        Assert.Equal(["test.a"], loader.NotAllowed);
    }

    [Fact]
    public void ABadManifestOrATooNewSdkFailsThePlugin()
    {
        AddPlugin("bad", "", json: "{ not json");
        AddPlugin("new", "test.new", minSdk: "99.0");
        // A file that isn't an assembly fails its own plugin only; the folders before it are still read.
        File.WriteAllText(Path.Combine(AddPlugin("torn", "test.torn"), "TestPlugin.dll"), "not an assembly");
        // With SDK 1.0, all three fail: the unparsable manifest, the one asking for 99.0, and the
        // one whose dll is not an assembly.
        var plugins = new PluginLoader().Discover([_root], [], sdkVersion: new Version(1, 0));
        Assert.All(plugins, p => Assert.Equal(PluginState.Failed, p.State));
        Assert.StartsWith("Invalid plugin.json", plugins[0].Error);
        Assert.Contains("99.0", plugins[1].Error);
    }

    [Fact]
    public void BuiltAgainstReadsTheSdkReferenceOfTheDll()
    {
        using var dll = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "testplugin", "TestPlugin.dll"));
        Assert.Equal(SdkInfo.Version, PluginVersion.BuiltAgainst(dll));
        Assert.NotNull(PluginVersion.BuildIncompatibility(new Version(2, 0), new Version(1, 0, 0, 0)));
        Assert.Null(PluginVersion.BuildIncompatibility(new Version(1, 0, 0, 0), new Version(1, 0)));
    }

    [Fact]
    public void VersionsCompareByNumberWithPreReleasesFirst()
    {
        // Parts compare as numbers, so 1.10 is above 1.9. A pre-release suffix ranks below its
        // release, null ranks below any version, and a missing part counts as zero.
        Assert.True(PluginVersion.Compare("1.10.0", "1.9.0") > 0);
        Assert.True(PluginVersion.Compare("1.2.0-beta", "1.2.0") < 0);
        Assert.True(PluginVersion.Compare(null, "0.1") < 0);
        Assert.Equal(0, PluginVersion.Compare("1.0", "1.0.0"));
    }
}
