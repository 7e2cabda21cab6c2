/*
 * Writes and reads Content-Length framed JSON: Send writes one message to the peer's input, and
 * NextAsync hands out messages read from its output. Replies are matched to requests by a counter
 * shared by RequestAsync (DAP seq) and CallAsync (LSP id). NextAsync reads one message at a time.
 * Any message that the current caller does not want is parked in a list, so an event or a response
 * that arrives early stays there for a later call. Send locks the input stream, so frames written
 * from several threads never interleave.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace TordaTia.Tests;

/// <summary>
/// Test helper: the other end of a Content-Length framed JSON stream, as the Debug Adapter Protocol and the
/// Language Server Protocol use, for driving an adapter or a language server in a test.
/// </summary>
public sealed class MessagePeer(Stream input, Stream output)
{
    /// <summary>
    /// Shared counter for DAP seq and LSP id, so every request the peer sends gets a distinct
    /// number; Interlocked.Increment makes the first one 1.
    /// </summary>
    int _id;
    readonly List<JsonNode> _unread = [];
    /// <summary>
    /// With a count of one, only one caller at a time scans the parked list and reads from the
    /// stream. It is released after each message, so other waiters can check what was just read.
    /// </summary>
    readonly SemaphoreSlim _reading = new(1);

    public static MessagePeer Start(System.Diagnostics.Process process) =>
        new(process.StandardInput.BaseStream, process.StandardOutput.BaseStream);

    public void Send(JsonObject message)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        lock (input)
        {
            // The length counts UTF-8 bytes, not characters, so a body such as {"a":"é"} is
            // announced as 10 bytes although it has 9 characters.
            input.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
            input.Write(body);
            input.Flush();
        }
    }

    /// <summary>A DAP request; its response, which must have succeeded.</summary>
    public async Task<JsonNode> RequestAsync(string command, JsonObject arguments)
    {
        var seq = Interlocked.Increment(ref _id);
        // The arguments are deep-cloned because a JsonNode can belong to only one parent. The
        // clone also leaves the caller free to reuse its own object.
        Send(new JsonObject { ["seq"] = seq, ["type"] = "request", ["command"] = command, ["arguments"] = arguments.DeepClone() });
        var response = await NextAsync(m => (string?)m["type"] == "response" && (int?)m["request_seq"] == seq);
        if ((bool?)response["success"] != true) throw new InvalidOperationException(response.ToJsonString());
        return response;
    }

    public Task<JsonNode> EventAsync(string name) => NextAsync(m => (string?)m["type"] == "event" && (string?)m["event"] == name);

    /// <summary>An LSP request; its result.</summary>
    public async Task<JsonNode?> CallAsync(string method, JsonNode? parameters)
    {
        var id = Interlocked.Increment(ref _id);
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters?.DeepClone() });
        // Requiring no method tells a response apart from a request sent by the server that
        // happens to carry the same id.
        var response = await NextAsync(m => (int?)m["id"] == id && m["method"] is null);
        return response["error"] is { } error ? throw new InvalidOperationException(error.ToJsonString()) : response["result"];
    }

    public void Notify(string method, JsonNode? parameters) =>
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters?.DeepClone() });

    /// <summary>The next message that <paramref name="wanted"/> picks, within 60 seconds; messages it passes over are
    /// kept for later calls.</summary>
    public async Task<JsonNode> NextAsync(Func<JsonNode, bool> wanted)
    {
        // The 60 seconds cover waiting for the semaphore as well as reading. When they run out,
        // the wait ends with an OperationCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (true)
        {
            await _reading.WaitAsync(timeout.Token);
            try
            {
                var found = _unread.FirstOrDefault(wanted);
                if (found is not null) { _unread.Remove(found); return found; }
                // Only one message is read per turn; the loop then scans the parked list again,
                // now including that message.
                _unread.Add(await ReadAsync(timeout.Token));
            }
            finally { _reading.Release(); }
        }
    }

    async Task<JsonNode> ReadAsync(CancellationToken cancellationToken)
    {
        var header = new StringBuilder();
        var one = new byte[1];
        // The header is read one byte at a time, with each byte taken as a character, until the
        // blank line that ends it.
        while (!header.ToString().EndsWith("\r\n\r\n"))
        {
            if (await output.ReadAsync(one, cancellationToken) == 0) throw new EndOfStreamException();
            header.Append((char)one[0]);
        }
        // The value is the text between "Content-Length:" and the next carriage return, so other
        // header lines are allowed. For example, "Content-Length: 42\r\n\r\n" gives 42, and a
        // header without that field throws here.
        var length = int.Parse(header.ToString().Split("Content-Length:")[1].Split('\r')[0].Trim());
        var body = new byte[length];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends before the whole body
        // arrives.
        await output.ReadExactlyAsync(body, cancellationToken);
        return JsonNode.Parse(body)!;
    }
}
