using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// The remote-debugging protocol of a device: JSON packets behind
/// "&lt;length&gt;:" on a TCP socket, opened by a greeting from the root actor.
///
/// - "uploadPackage" answers with an upload actor, which takes "chunk" packets
///   and then "done".
/// - "install"—appId, upload actor—installs the uploaded package as
///   "app://&lt;appId&gt;/manifest.webapp".
/// - "launch" and "close" each take a manifestURL.
/// </summary>
internal sealed class RemoteDebugging : IAsyncDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;

    private RemoteDebugging(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    /// <summary>
    /// Connects and reads the greeting, which has to come from the root actor.
    /// </summary>
    public static async Task<RemoteDebugging> ConnectAsync(string host, int port, CancellationToken cancellationToken)
    {
        // NoDelay sends small request packets at once instead of holding them back to batch.
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, cancellationToken);
            var connection = new RemoteDebugging(client);
            // The greeting is the first packet on the connection and is read before any request is
            // sent.
            connection.Greeting = await connection.ReadAsync(cancellationToken);
            if (connection.Greeting["from"]?.GetValue<string>() != "root")
                throw new IOException("The remote debugging server's greeting wasn't from its root actor.");
            return connection;
        }
        catch
        {
            // The client is disposed on every failure, including a greeting from the wrong actor,
            // so a failed connect leaves no socket open.
            client.Dispose();
            throw;
        }
    }

    /// <summary>A packet's frame in one buffer: "&lt;length&gt;:&lt;payload&gt;".</summary>
    internal static byte[] Frame(JsonObject packet)
    {
        // The prefix counts UTF-8 bytes, not characters. A 27-byte payload goes out as "27:"
        // followed by those bytes.
        var payload = Encoding.UTF8.GetBytes(packet.ToJsonString());
        var length = Encoding.ASCII.GetBytes(payload.Length + ":");

        var frame = new byte[length.Length + payload.Length];
        int o = 0;
        ((ReadOnlySpan<byte>)length).CopyTo(frame.AsSpan(o, length.Length)); o += length.Length;
        ((ReadOnlySpan<byte>)payload).CopyTo(frame.AsSpan(o, payload.Length)); o += payload.Length;
        return frame;
    }

    public async Task SendAsync(JsonObject packet, CancellationToken cancellationToken)
    {
        await _stream.WriteAsync(Frame(packet), cancellationToken);
    }

    // Packets read while waiting for another one are kept, so a later wait can
    // still find them.
    private readonly List<JsonObject> _received = [];
    /// <summary>
    /// Only length prefixes and leftover bytes pass through this buffer. Packet bodies are read
    /// into their own arrays.
    /// </summary>
    private readonly byte[] _buffer = new byte[1 << 16];
    private int _length;

    public JsonObject Greeting { get; private set; } = [];

    private async Task<JsonObject> ReadAsync(CancellationToken cancellationToken)
    {
        int colon;
        while ((colon = Array.IndexOf(_buffer, (byte)':', 0, _length)) < 0)
        {
            // An int length has at most ten digits, so more than 20 bytes without a colon can't be
            // a length prefix. This also keeps FillAsync running only while the buffer is nearly
            // empty.
            if (_length > 20) throw new IOException("The remote debugging server sent something that isn't a packet.");
            await FillAsync(cancellationToken);
        }

        var digits = Encoding.ASCII.GetString(_buffer, 0, colon);
        if (!int.TryParse(digits, out var size) || size < 0)
            throw new IOException("The remote debugging server sent a packet with no length.");

        var packet = new byte[size];
        // Whatever part of the body is already buffered is copied out first, and the rest is read
        // straight into the packet. With "5:abc" buffered, 3 bytes are copied and 2 more are read.
        var copied = Math.Min(size, _length - colon - 1);
        Array.Copy(_buffer, colon + 1, packet, 0, copied);
        // Bytes past this packet stay at the start of the buffer for the next read.
        Shift(colon + 1 + copied);
        while (copied < size)
        {
            var read = await _stream.ReadAsync(packet.AsMemory(copied), cancellationToken);
            if (read == 0) throw new IOException("The remote debugging server closed the connection.");
            copied += read;
        }
        return JsonNode.Parse(packet) as JsonObject
            ?? throw new IOException("The remote debugging server sent a packet that isn't a JSON object.");
    }

    private async Task FillAsync(CancellationToken cancellationToken)
    {
        var read = await _stream.ReadAsync(_buffer.AsMemory(_length), cancellationToken);
        if (read == 0) throw new IOException("The remote debugging server closed the connection.");
        _length += read;
    }

    private void Shift(int count)
    {
        // Array.Copy handles the overlapping source and destination correctly.
        Array.Copy(_buffer, count, _buffer, 0, _length - count);
        _length -= count;
    }

    /// <summary>
    /// The first matching packet, from those already kept or else read next;
    /// packets that don't match are kept, the newest 500 of them.
    /// </summary>
    public async Task<JsonObject> WaitForAsync(Func<JsonObject, bool> match, CancellationToken cancellationToken)
    {
        // Kept packets are searched oldest first before anything new is read.
        var kept = _received.FindIndex(p => match(p));
        if (kept >= 0)
        {
            var packet = _received[kept];
            _received.RemoveAt(kept);
            return packet;
        }
        while (true)
        {
            var packet = await ReadAsync(cancellationToken);
            if (match(packet)) return packet;
            _received.Add(packet);
            // Past 500 kept packets the oldest is dropped, so a packet nobody waits for in time is
            // lost.
            if (_received.Count > 500) _received.RemoveAt(0);
        }
    }

    /// <summary>
    /// Sends a request to an actor and waits for that actor's reply, throwing
    /// when the reply carries an error.
    /// </summary>
    public async Task<JsonObject> RequestAsync(string to, string type, JsonObject? fields = null,
        Func<JsonObject, bool>? match = null, CancellationToken cancellationToken = default)
    {
        var packet = new JsonObject { ["to"] = to, ["type"] = type };
        // Each value is cloned because a JsonNode can belong to only one parent, and these values
        // still belong to fields.
        foreach (var (key, value) in fields ?? [])
            packet[key] = value?.DeepClone();

        await SendAsync(packet, cancellationToken);
        // By default a reply is an untyped packet or an error from the target actor. Typed packets
        // from it, which are events, are kept for later waits.
        var reply = await WaitForAsync(p => From(p) == to && (match?.Invoke(p) ?? (p["type"] is null || p["error"] is not null)), cancellationToken);
        if (reply["error"] is JsonNode error)
            throw new RemoteDebuggingException($"{type}: {error} {reply["message"]}".Trim());
        return reply;
    }

    private static string? From(JsonObject packet) =>
        packet["from"] is JsonValue v && v.TryGetValue<string>(out var from) ? from : null;

    /// <summary>The actor that installs and launches packages, or null when listTabs names none.</summary>
    public async Task<string?> WebappsActorAsync(CancellationToken cancellationToken)
    {
        var reply = await RequestAsync("root", "listTabs", cancellationToken: cancellationToken);
        return reply["webappsActor"]?.GetValue<string>();
    }

    private const int ChunkSize = 20000;

    /// <summary>
    /// Uploads a package in chunks through an upload actor, installs it under
    /// the given app id, and returns the app's manifest URL.
    /// </summary>
    public async Task<string> InstallPackageAsync(string webapps, string appId, byte[] package,
        CancellationToken cancellationToken)
    {
        var reply = await RequestAsync(webapps, "uploadPackage", cancellationToken: cancellationToken);
        var upload = reply["actor"]?.GetValue<string>()
            ?? throw new RemoteDebuggingException("uploadPackage didn't give an upload actor.");

        // Chunks go one at a time, each acknowledged before the next. An empty package sends no
        // chunk, only "done".
        for (var at = 0; at < package.Length; at += ChunkSize)
        {
            var length = Math.Min(ChunkSize, package.Length - at);
            // Latin-1 maps each of the package's bytes to one character.
            var data = Encoding.Latin1.GetString(package, at, length);
            await RequestAsync(upload, "chunk", new JsonObject { ["chunk"] = data }, cancellationToken: cancellationToken);
        }
        await RequestAsync(upload, "done", cancellationToken: cancellationToken);

        await RequestAsync(webapps, "install",
            new JsonObject { ["appId"] = appId, ["upload"] = upload }, cancellationToken: cancellationToken);
        // The URL is built from appId here, not taken from the install reply.
        return $"app://{appId}/manifest.webapp";
    }

    /// <summary>Launches an installed app by its manifest URL.</summary>
    public Task LaunchAsync(string webapps, string manifestUrl, CancellationToken cancellationToken) =>
        RequestAsync(webapps, "launch", new JsonObject { ["manifestURL"] = manifestUrl }, cancellationToken: cancellationToken);

    /// <summary>Closes an app by its manifest URL.</summary>
    public Task CloseAsync(string webapps, string manifestUrl, CancellationToken cancellationToken) =>
        RequestAsync(webapps, "close", new JsonObject { ["manifestURL"] = manifestUrl }, cancellationToken: cancellationToken);

    /// <summary>The manifest URLs of the apps the webapps actor currently has running.</summary>
    public async Task<IReadOnlyList<string>> RunningAppsAsync(string webapps, CancellationToken cancellationToken)
    {
        var reply = await RequestAsync(webapps, "listRunningApps", cancellationToken: cancellationToken);
        // Null entries are dropped, and a reply without "apps" gives an empty list.
        return (reply["apps"] as JsonArray)?.Select(a => a?.GetValue<string>())
            .OfType<string>().ToArray() ?? [];
    }

    /// <summary>The root actor's tabs as (actor, url), leaving out those without an actor.</summary>
    public async Task<IReadOnlyList<(string Actor, string Url)>> TabsAsync(CancellationToken cancellationToken)
    {
        var reply = await RequestAsync("root", "listTabs", cancellationToken: cancellationToken);
        // A missing url becomes an empty string.
        return (reply["tabs"] as JsonArray)?.OfType<JsonObject>()
            .Select(t => (Actor: t["actor"]?.GetValue<string>() ?? "", Url: t["url"]?.GetValue<string>() ?? ""))
            .Where(t => t.Actor.Length > 0).ToArray() ?? [];
    }

    /// <summary>
    /// A tab's console actor: reads the tab's target through getTarget, attaches
    /// to it, and starts the "PageError" and "ConsoleAPI" listeners.
    /// </summary>
    public async Task<string> ConsoleOfTabAsync(string tab, CancellationToken cancellationToken)
    {
        var reply = await RequestAsync(tab, "getTarget", cancellationToken: cancellationToken);
        var frame = reply["frame"] as JsonObject
            ?? throw new RemoteDebuggingException("getTarget didn't give the tab's target.");
        var actor = frame["actor"]!.GetValue<string>();
        var console = frame["consoleActor"]!.GetValue<string>();
        // The attach reply is the packet from the target that carries threadActor. Other packets
        // from it are kept.
        await RequestAsync(actor, "attach",
            match: p => p["threadActor"] is not null || p["error"] is not null,
            cancellationToken: cancellationToken);

        await RequestAsync(console, "startListeners",
            new JsonObject { ["listeners"] = new JsonArray { (JsonNode)"PageError", "ConsoleAPI" } },
            cancellationToken: cancellationToken);
        return console;
    }

    /// <summary>
    /// Evaluates JavaScript through a console actor and waits for the
    /// "evaluationResult" that names the reply's resultID, throwing when the
    /// script threw.
    /// </summary>
    public async Task<JsonNode?> EvaluateAsync(string console, string text, CancellationToken cancellationToken)
    {
        // The immediate reply carries the resultID and no type; an error reply
        // also ends the wait.
        var reply = await RequestAsync(console, "evaluateJSAsync", new JsonObject { ["text"] = text },
            match: p => p["resultID"] is not null && p["type"] is null || p["error"] is not null, cancellationToken: cancellationToken);
        // Reached only without an error, because RequestAsync throws on error replies.
        var id = reply["resultID"]!.GetValue<string>();

        // The value comes back as an "evaluationResult" naming the same resultID.
        var result = await WaitForAsync(p => p["type"]?.GetValue<string>() == "evaluationResult"
            && p["resultID"]?.GetValue<string>() == id, cancellationToken);
        // Either hasException set to true or any exceptionMessage counts as the script having
        // thrown.
        if ((result["hasException"]?.GetValue<bool>() ?? false) || result["exceptionMessage"] is not null)
            throw new RemoteDebuggingException($"The app's JavaScript threw: {result["exceptionMessage"]}");
        // The clone detaches the value from the kept packet.
        return result["result"]?.DeepClone();
    }

    public async ValueTask DisposeAsync()
    {
        // The stream is disposed before the client that owns it.
        await _stream.DisposeAsync();
        _client.Dispose();
    }
}

/// <summary>
/// Derives from IOException, so callers that catch I/O failures also catch protocol errors.
/// </summary>
internal sealed class RemoteDebuggingException : IOException
{
    public RemoteDebuggingException(string message) : base(message) { }
}
