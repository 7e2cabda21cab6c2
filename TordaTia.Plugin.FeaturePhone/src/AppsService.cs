using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// The device's apps service over TCP. Every command is one JSON line each way:
/// the request names "cmd" and "param", and a reply without "success" is a
/// failed command.
/// </summary>
internal sealed class AppsService : IAsyncDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly StreamReader _reader;

    private AppsService(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
        // Replies are decoded as UTF-8. The reader buffers what it reads from the stream, so every
        // read has to go through it.
        _reader = new StreamReader(_stream, new UTF8Encoding(false));
    }

    /// <summary>
    /// Connects to the apps service. Throws what TcpClient throws when nothing
    /// answers.
    /// </summary>
    public static async Task<AppsService> ConnectAsync(string host, int port, CancellationToken cancellationToken)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, cancellationToken);
            return new AppsService(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>One command line: a JSON object with "cmd" and "param", then CRLF.</summary>
    internal static string Line(string command, string? parameter) =>
        new JsonObject { ["cmd"] = command, ["param"] = parameter is null ? null : JsonValue.Create(parameter) }.ToJsonString() + "\r\n";

    private async Task<JsonObject> CommandAsync(string command, string? parameter, CancellationToken cancellationToken)
    {
        // Replies are matched to commands only by order, so one command has to finish before the
        // next starts.
        await _stream.WriteAsync(Encoding.UTF8.GetBytes(Line(command, parameter)), cancellationToken);
        var reply = await _reader.ReadLineAsync(cancellationToken)
            ?? throw new IOException("KaiOS's apps service closed the connection.");

        // A reply without "success" is a failed command; its "error" says why.
        var parsed = JsonNode.Parse(reply) as JsonObject
            ?? throw new IOException("KaiOS's apps service answered something that isn't JSON.");
        // "success" present but set to JSON null also counts as a failure here.
        if (parsed["success"] is null)
            throw new IOException($"KaiOS's apps service: {command} failed: " + (parsed["error"]?.ToJsonString() ?? reply));
        return parsed;
    }

    /// <summary>Each registered app as (name, manifest URL, status).</summary>
    public async Task<IReadOnlyList<(string Name, string Path, string Status)>> ListAsync(CancellationToken cancellationToken)
    {
        var reply = await CommandAsync("list", null, cancellationToken);

        // "success" holds the list either as a JSON string or as an array.
        JsonArray? apps = reply["success"] is JsonValue s && s.TryGetValue<string>(out var text)
            ? JsonNode.Parse(text) as JsonArray
            : reply["success"] as JsonArray;
        // Missing fields become empty strings, so every app still gets a row.
        return apps is null ? [] : apps.OfType<JsonObject>()
            .Select(a => (
                Name: a["name"]?.GetValue<string>() ?? "",
                Path: a["manifest_url"]?.GetValue<string>() ?? "",
                Status: a["status"]?.GetValue<string>() ?? ""))
            .ToArray();
    }

    /// <summary>Sends "install" with the device path of a package.</summary>
    public Task InstallAsync(string devicePath, CancellationToken cancellationToken) =>
        CommandAsync("install", devicePath, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        // The reader is disposed first, since it reads from the stream that is disposed next.
        _reader.Dispose();
        await _stream.DisposeAsync();
        _client.Dispose();
    }
}
