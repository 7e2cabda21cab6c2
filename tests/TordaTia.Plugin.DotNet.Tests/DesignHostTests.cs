/*
 * Runs the WinForms design host as a child process under mono inside xvfb-run, sends it JSON
 * requests built from a parsed form, and checks the control bounds and rendered PNG it sends back.
 * Requests go in one JSON line each on standard input, and answers come back one line each in the
 * same order. The PNG is decoded here by hand, chunk by chunk and row by row, so single pixels can
 * be compared. The test is skipped when mono or xvfb-run is not on PATH.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet.Tests;

/// <summary>
/// The WinForms design host under Mono, fed the request the plug-in makes from a parsed form. It needs Debian's
/// mono-runtime (with its WinForms library and libgdiplus) and xvfb-run for a display.
/// </summary>
public sealed class DesignHostTests
{
    /// <summary>
    /// Web defaults give camelCase names, and null members are left out of what is written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Returns the first PATH entry that holds name, or null; an unset PATH leaves one empty entry,
    /// which looks name up in the working directory.
    /// </summary>
    private static string? OnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);

    /// <summary>The plug-in's folder as its build leaves it, with vb-server/ and design-host/ in it.</summary>
    internal static string PluginOutput()
    {
        // If the tests run from .../bin/Debug/net10.0, trimming the trailing separator makes
        // Parent the Debug folder, whose name is taken as the configuration.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = output.Parent!.Name;
        var repository = output;
        while (!Directory.Exists(Path.Combine(repository.FullName, "TordaTia.Plugin.DotNet"))) repository = repository.Parent!;
        return Path.Combine(repository.FullName, "TordaTia.Plugin.DotNet", "bin", configuration, "net10.0");
    }

    private static string Helper() => Path.Combine(PluginOutput(), "design-host", "TordaTia.DesignHost.exe");

    [Fact]
    public async Task FormIsDrawnWithItsControlsUnderMono()
    {
        Assert.SkipWhen(OnPath("mono") is null || OnPath("xvfb-run") is null, "The design host runs under mono with xvfb-run (Debian: mono-runtime, libmono-system-windows-forms4.0-cil, libgdiplus, xvfb).");
        var design = DesignerTests.Framework("winforms").Parse("Form1.Designer.cs", DesignerTests.CSharpDesigner);
        // The request carries the form's own size, 300 by 200 from ClientSize, and the parsed tree
        // as its root node.
        var request = new HostRequest("winforms", design.Root.Bounds.Width, design.Root.Bounds.Height) { Root = HostNode.From(design.Root) };

        // -a lets xvfb-run pick a free display number.
        using var host = Process.Start(new ProcessStartInfo("xvfb-run", ["-a", "mono", Helper()])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        await host.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, Json));
        // A second, WPF request follows, and the helper answers it too, with an error, before
        // reading on.
        await host.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new HostRequest("wpf", 100, 100) { Xaml = "<Grid/>" }, Json));
        // Closing input tells the helper no more requests are coming, so it can exit and
        // WaitForExitAsync returns.
        host.StandardInput.Close();
        // Answers arrive one line each in request order, so the first line is the WinForms answer.
        var winforms = JsonSerializer.Deserialize<HostResponse>((await host.StandardOutput.ReadLineAsync(TestContext.Current.CancellationToken))!, Json)!;
        var wpf = JsonSerializer.Deserialize<HostResponse>((await host.StandardOutput.ReadLineAsync(TestContext.Current.CancellationToken))!, Json)!;
        await host.WaitForExitAsync(TestContext.Current.CancellationToken);

        Assert.Null(winforms.Error);
        Assert.Equal([12, 12, 100, 30], winforms.Bounds!["button1"]);
        // Only x, y and width are compared for the text box; its height is left out.
        Assert.Equal([12, 60, 150], winforms.Bounds["textBox1"][..3]);
        var (width, height, pixel) = Png(Convert.FromBase64String(winforms.Png!));
        Assert.Equal((300, 200), (width, height));
        // The red button is drawn over the form, and the form's background around it.
        Assert.Equal((255, 0, 0), pixel(20, 14));
        Assert.NotEqual((255, 0, 0), pixel(200, 150));
        // WPF doesn't run under Mono: the helper answers why and goes on.
        Assert.Contains("PresentationFramework", wpf.Error);
    }

    /// <summary>An 8-bit RGBA, non-interlaced PNG's size and pixels.</summary>
    private static (int Width, int Height, Func<int, int, (int, int, int)> Pixel) Png(byte[] png)
    {
        // Walks the chunks after the 8-byte signature: each is a 4-byte big-endian length, a
        // 4-byte type, the data and a 4-byte CRC, hence the step of 12 plus length.
        int width = 0, height = 0;
        using var data = new MemoryStream();
        for (var at = 8; at < png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            var type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            if (type == "IHDR")
            {
                width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at + 8));
                height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at + 12));
                // Byte 16 is the bit depth and byte 17 the colour type; 8 and 6 mean 8-bit RGBA,
                // the only layout this decoder handles.
                Assert.Equal(8, png[at + 16]);
                Assert.Equal(6, png[at + 17]);
            }
            // Image data may be split over several IDAT chunks, whose bytes join into one zlib
            // stream.
            if (type == "IDAT") data.Write(png, at + 8, length);
            at += 12 + length;
        }
        data.Position = 0;
        using var inflated = new MemoryStream();
        using (var zlib = new ZLibStream(data, CompressionMode.Decompress)) zlib.CopyTo(inflated);
        var raw = inflated.ToArray();
        // Four bytes per pixel, and each inflated row also starts with a filter byte, so a
        // 300-pixel row is 1200 bytes here and 1201 in the inflated data.
        var stride = width * 4;
        var pixels = new byte[height * stride];
        for (var y = 0; y < height; y++)
        {
            var filter = raw[y * (stride + 1)];
            for (var x = 0; x < stride; x++)
            {
                // a, b and c are the already decoded bytes one pixel left, above, and above-left,
                // or 0 past the edge.
                int a = x >= 4 ? pixels[y * stride + x - 4] : 0, b = y > 0 ? pixels[(y - 1) * stride + x] : 0, c = x >= 4 && y > 0 ? pixels[(y - 1) * stride + x - 4] : 0;
                var p = a + b - c;
                // Filters 1 to 4 are the PNG standard's Sub, Up, Average and Paeth; 0 adds
                // nothing, and Average rounds down.
                var predicted = filter switch
                {
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Math.Abs(p - a) <= Math.Abs(p - b) && Math.Abs(p - a) <= Math.Abs(p - c) ? a : Math.Abs(p - b) <= Math.Abs(p - c) ? b : c,
                    _ => 0,
                };
                // The cast to byte wraps the sum modulo 256, as the standard requires.
                pixels[y * stride + x] = (byte)(raw[y * (stride + 1) + 1 + x] + predicted);
            }
        }
        // The lookup gives the red, green and blue bytes of the pixel at x, y; alpha is dropped.
        return (width, height, (x, y) => (pixels[y * stride + x * 4], pixels[y * stride + x * 4 + 1], pixels[y * stride + x * 4 + 2]));
    }
}
