using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// The bridge to the Windows-only drawing side. It spawns the plug-in's own little helper when it really needs one,
/// sends it one line of json, and reads one line back.
/// </summary>
internal sealed class DesignHost
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Nulls are left out, so a
    /// request carries only whichever of Root or Xaml its kind uses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    private readonly string _pluginDirectory;
    /// <summary>
    /// One pipe, one line in and one line out: answers pair with requests only by order, so only
    /// one request may be in flight.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;

    public DesignHost(string pluginDirectory) => _pluginDirectory = pluginDirectory;

    private string Helper => Path.Combine(_pluginDirectory, "design-host", "TordaTia.DesignHost.exe");

    public bool Available => OperatingSystem.IsWindows() && File.Exists(Helper);

    public async Task<DesignRendering?> DrawAsync(HostRequest request, CancellationToken cancellationToken)
    {
        if (!Available)
        {
            return null;
        }

        // Taken outside the try, so a wait cancelled here never reaches the Release in finally.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var process = Start();
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, Json));
            await process.StandardInput.FlushAsync(cancellationToken);

            var read = process.StandardOutput.ReadLineAsync(cancellationToken).AsTask();
            // The delay ignores the caller's token, so a cancel surfaces through the read instead.
            // Either way the helper is stopped, and a late answer can't be read by the next
            // request.
            if (await Task.WhenAny(read, Task.Delay(Patience, CancellationToken.None)) != read)
            {
                Stop();
                throw new DesignEditException("The designer's Windows helper didn't answer.");
            }

            // A null line means the helper's output ended, which in practice means it exited.
            var line = await read ?? throw new DesignEditException("The designer's Windows helper stopped.");
            var response = JsonSerializer.Deserialize<HostResponse>(line, Json) ?? throw new DesignEditException("The designer's Windows helper gave no drawing.");
            if (response.Error is { } error) throw new DesignEditException(error);

            // Entries without exactly four numbers are dropped rather than failing the whole
            // drawing.
            var bounds = (response.Bounds ?? []).Where(b => b.Value.Length == 4)
                .ToDictionary(b => b.Key, b => new DesignRect(b.Value[0], b.Value[1], b.Value[2], b.Value[3]), StringComparer.Ordinal);
            return new DesignRendering(Convert.FromBase64String(response.Png ?? ""), 1, bounds);
        }
        catch (OperationCanceledException)
        {
            // a caller stopped waiting mid-draw, the helper still holds that (now answerless) request: drop it, so the
            // next one starts fresh rather than reading the old answer as its own (which is off by everything after)
            Stop();
            throw;
        }
        finally { _gate.Release(); }
    }

    private Process Start()
    {
        // A running helper is reused across drawings; one that has exited is replaced on the next
        // call.
        if (_process is { HasExited: false }) return _process;
        // The helper is a .NET Framework program, which Windows runs as it is.
        var info = new ProcessStartInfo(Helper)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            UseShellExecute = false,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8
        };
        _process = Process.Start(info) ?? throw new DesignEditException("The designer's Windows helper didn't start.");
        // nothing to do with its error stream but drain it: left unread, a full pipe would block the helper
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        return _process;
    }

    private void Stop()
    {
        // Killing a process that has already exited throws InvalidOperationException, and it is
        // ignored: either way the helper is gone.
        try { _process?.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process = null;
    }
}

/// <summary>One request for the helper, serialised the way the helper reads it back.</summary>
internal sealed record HostRequest(string Kind, double Width, double Height)
{
    public HostNode? Root { get; init; }
    public string? Xaml { get; init; }
    public Dictionary<string, string>? Names { get; init; }
}

/// <summary>The design tree, flattened to plain json (no class hierarchy to model on the other side).</summary>
internal sealed record HostNode(string Id, string Type, double X, double Y, double Width, double Height)
{
    public Dictionary<string, HostValue> Properties { get; init; } = new();
    public List<HostNode> Children { get; init; } = new();

    public static HostNode From(DesignElement element) => new(element.Id, element.Type, element.Bounds.X, element.Bounds.Y, element.Bounds.Width, element.Bounds.Height)
    {
        Properties = element.Properties.Select(p => (p.Key, Value: HostValue.From(p.Value))).Where(p => p.Value is not null).ToDictionary(p => p.Key, p => p.Value!),
        Children = element.Children.Select(From).ToList()
    };
}

/// <summary>A property value, flattened: enough to carry the kinds the designer's fields hold.</summary>
internal sealed record HostValue(string Kind)
{
    public string? Text { get; init; }
    public double[]? Numbers { get; init; }
    public bool? Flag { get; init; }

    /// <summary>
    /// Number order is fixed per kind, e.g. a color is [A, R, G, B] and a font is [size, bold,
    /// italic, underline] with flags as 1 or 0. Kinds not listed give null.
    /// </summary>
    public static HostValue? From(DesignValue value) => value switch
    {
        DesignText t => new HostValue("text") { Text = t.Value },
        DesignNumber n => new HostValue("number") { Numbers = [n.Value] },
        DesignBool b => new HostValue("bool") { Flag = b.Value },
        DesignEnum e => new HostValue("enum") { Text = e.Value },
        DesignColor c => new HostValue("color") { Numbers = [c.A, c.R, c.G, c.B], Text = c.Name },
        DesignFont f => new HostValue("font") { Text = f.Family, Numbers = [f.Size, f.Bold ? 1 : 0, f.Italic ? 1 : 0, f.Underline ? 1 : 0] },
        DesignSize s => new HostValue("size") { Numbers = [s.Width, s.Height] },
        DesignPoint p => new HostValue("point") { Numbers = [p.X, p.Y] },
        DesignSpacing g => new HostValue("spacing") { Numbers = [g.Left, g.Top, g.Right, g.Bottom] },
        _ => null
    };
}

/// <summary>What the helper answers with: a PNG and the rectangles its framework measured, or why it couldn't.</summary>
internal sealed record HostResponse
{
    public string? Png { get; init; }
    public Dictionary<string, double[]>? Bounds { get; init; }
    public string? Error { get; init; }
}
