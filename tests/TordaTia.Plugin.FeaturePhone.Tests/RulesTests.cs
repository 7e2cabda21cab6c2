/*
 * Tests the rules the feature-phone jobs depend on. They cover when a manifest makes a folder a
 * KaiOS app and how its id is derived, which simulator generation can run an app, and the exact
 * bytes of the generated icon PNG. They also check how a KaiOS simulator behaves when no Docker
 * engine answers. The PNG test walks the chunks and inflates IDAT by hand, so it does not depend
 * on the plug-in's own reader.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.FeaturePhone.Tests;

/// <summary>The rules the jobs rest on: what is a KaiOS app, which device runs it, the icon PNG, the simulators'
/// dependence on Docker.</summary>
public sealed class RulesTests
{
    [Fact]
    public void A_webmanifest_is_a_KaiOS_app_only_with_b2g_features_and_its_id_is_a_host_name_label()
    {
        using var site = new TempFolder();
        site.Write("manifest.webmanifest", """{ "name": "A website", "start_url": "/" }""");
        // A web manifest without b2g_features is an ordinary website, so Read returns null.
        Assert.Null(KaiOsApp.Read(site.Path));

        site.Write("manifest.webmanifest", """{ "name": "Café Menu 2", "start_url": "/", "b2g_features": {} }""");
        var app = KaiOsApp.Read(site.Path)!;
        Assert.True(app.ForKaiOs3);
        Assert.False(app.ForKaiOs2);
        // The name is lower-cased, the é dropped and spaces turned into hyphens: "Café Menu 2"
        // gives "caf-menu-2".
        Assert.Equal("caf-menu-2", app.Id);
        // With no usable characters left, the id falls back to "app".
        Assert.Equal("app", KaiOsTemplates.Id("!!!"));
    }

    [Fact]
    public void An_app_runs_only_on_a_simulator_of_a_generation_it_has_a_manifest_for()
    {
        using var folder = new TempFolder();
        Apps.WriteKaiOs2(folder);
        var app = KaiOsApp.Read(folder.Path)!;

        // Null means the device can run the app; a string is the reason it cannot.
        Assert.Null(KaiOsBuildProvider.Mismatch(app, new DeviceInfo("kaios-2.5", "KaiOS 2.5 simulator", DeviceKind.Emulator, "kaios")));
        Assert.StartsWith("KaiOS 3.0 simulator runs KaiOS 3, which reads manifest.webmanifest",
            KaiOsBuildProvider.Mismatch(app, new DeviceInfo("kaios-3.0", "KaiOS 3.0 simulator", DeviceKind.Emulator, "kaios")));
    }

    [Fact]
    public void The_icon_is_a_valid_PNG_of_a_hollow_white_cross_on_blue()
    {
        var png = Png.AppIcon(80);
        using var file = new TempFolder();
        var path = Path.Combine(file.Path, "icon.png");
        File.WriteAllBytes(path, png);
        Assert.Equal((80, 80), Png.SizeOf(path));
        // A file without the PNG signature gives null instead of throwing.
        Assert.Null(Png.SizeOf(file.Write("not.png", "GIF89a, surely not a PNG")));

        // Each chunk: length, type, data, then the CRC-32 of type and data; IEND's is always AE 42 60 82.
        Assert.Equal([0xAE, 0x42, 0x60, 0x82], png[^4..]);
        var chunks = new Dictionary<string, byte[]>();
        // The walk starts at 8 to skip the fixed 8-byte PNG signature.
        for (var at = 8; at < png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            var type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            chunks[type] = png[(at + 8)..(at + 8 + length)];
            // Each chunk takes 12 bytes besides its data: 4 for the length, 4 for the type and 4
            // for the CRC.
            at += 12 + length;
        }
        // The icon has exactly one header, one data chunk and the end chunk, with nothing else.
        Assert.Equal(["IHDR", "IDAT", "IEND"], chunks.Keys);

        using var rows = new ZLibStream(new MemoryStream(chunks["IDAT"]), CompressionMode.Decompress);
        var pixels = new MemoryStream();
        rows.CopyTo(pixels);
        var rgb = pixels.ToArray();
        // Each row is a filter byte followed by 80 RGB pixels, so it is 1 + 240 = 241 bytes, and
        // 80 rows make 19280 bytes.
        Assert.Equal(80 * (1 + 80 * 3), rgb.Length);
        // Pixel (x, y) starts after y full rows and that row's filter byte. For (40, 20) that is
        // 20*241 + 1 + 120 = 4941. Comparing these bytes directly as colours assumes every row is
        // unfiltered.
        byte[] Pixel(int x, int y) => rgb[(y * 241 + 1 + x * 3)..(y * 241 + 4 + x * 3)];
        Assert.Equal([21, 101, 192], Pixel(0, 0));       // the blue
        Assert.Equal([255, 255, 255], Pixel(40, 20));    // the cross's bar
        Assert.Equal([21, 101, 192], Pixel(40, 40));     // its hollow centre
    }

    [Fact]
    public async Task Starting_a_simulator_without_a_Docker_engine_says_why_and_leaves_it_stopped()
    {
        var context = new RecordingPluginContext("tordatia.featurephone");
        using var data = new TempFolder();
        var docker = new Docker();
        var simulators = new KaiOsDeviceProvider(context.Shell, context.Output, docker, new KaiOsSimulators(docker, data.Path));
        // ProblemAsync returns null when an engine answers, and then the test is skipped.
        Assert.SkipWhen(await docker.ProblemAsync(CancellationToken.None) is null, "A Docker engine answers here; the simulators' images would be looked for.");
        // Without Docker the simulator is still listed, as stopped, with a note that it is fetched
        // on first start.
        var device = (await simulators.FindDevicesAsync(CancellationToken.None)).Single(d => d.Id == "kaios-3.0");
        Assert.Equal(DeviceState.Stopped, device.State);
        Assert.Contains("downloaded when first started", device.Detail);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => simulators.StartAsync(device, CancellationToken.None));

        Assert.Contains("Docker", error.Message);
        // The failed start leaves no trace: looking the device up again still shows it stopped.
        Assert.Equal(DeviceState.Stopped, (await simulators.FindDevicesAsync(CancellationToken.None)).Single(d => d.Id == "kaios-3.0").State);
    }
}
