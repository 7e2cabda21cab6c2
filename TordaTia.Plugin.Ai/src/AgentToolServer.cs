/*
 * Runs a small HTTP/1.1 server on a loopback port that answers JSON-RPC tool requests from the
 * assistant. The constructor binds the listener, creates the bearer token and starts the accept
 * loop. Each accepted connection gets its own task, which reads requests in order through an
 * HttpReader, checks the token in Handle and passes POST bodies to Answer. Answer dispatches on
 * the method, and tools/call runs WorkspaceTools with the event sink and cancellation token of
 * whichever turn is current. One shared cancellation source stops the accept loop, every
 * connection loop and every write when DisposeAsync runs.
 */
#pragma warning disable IDE0050
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>A loopback MCP server handed to the assistant at launch. It serves the workspace tools
/// over HTTP to whoever carries the launch token.</summary>
internal sealed class AgentToolServer : IAsyncDisposable
{
    public const string Name = "pinhoti";

    /// <summary>
    /// Sent back from initialize only when the client names no protocolVersion; otherwise the
    /// client's own version is echoed unchanged.
    /// </summary>
    const string LatestProtocol = "2025-06-18";
    /// <summary>
    /// 8 &lt;&lt; 20 is 8,388,608 bytes, the cap on both Content-Length and the running total of
    /// chunk sizes.
    /// </summary>
    const int MaxBody = 8 << 20;

    /// <summary>
    /// Port 0 lets the operating system pick a free port; the constructor reads the real port back
    /// after Start.
    /// </summary>
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Cancelling this token ends accepts, request reads and response writes on every connection.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    readonly WorkspaceTools _tools;

    // The current turn's event sink and cancellation, asked for anew on each tool call.
    readonly Func<Action<ChatEvent>?> _report;
    /// <summary>
    /// Both delegates are called on each tool call rather than at construction, so a tool runs
    /// against the turn that is current when the call arrives.
    /// </summary>
    readonly Func<CancellationToken> _turn;
    readonly Task _serving;

    public AgentToolServer(WorkspaceTools tools, Func<Action<ChatEvent>?> report, Func<CancellationToken> turn)
    {
        _tools = tools;
        _report = report;
        _turn = turn;
        // 32 random bytes become 64 uppercase hex characters.
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // The listener must be started before LocalEndpoint is read, because the port is only
        // bound at that point.
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/mcp";
        _serving = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>The secret the launch carries; every request answers for it.</summary>
    public string Token { get; }

    /// <summary>
    /// Handle compares this exact string with the header value, so the scheme's case and spacing
    /// must match.
    /// </summary>
    public string Authorization => $"Bearer {Token}";

    async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
            {
                break;
            }

            // The connection task is not awaited, so a client that is slow or kept alive does not
            // hold up later accepts.
            _ = Task.Run(() => ConnectionAsync(client));
        }
    }

    /// <summary>Many requests from one connection: a single assistant may reuse its channel. A
    /// request with no id says nothing back, exactly as the protocol says.</summary>
    async Task ConnectionAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            // The reader keeps bytes it has read beyond one request, so a pipelined request is
            // still there on the next pass.
            var reader = new HttpReader(stream);
            while (!_stop.IsCancellationRequested)
            {
                HttpRequest? request;
                try
                {
                    request = await reader.RequestAsync(_stop.Token);
                }
                catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidDataException)
                {
                    return;
                }

                // A null request means the peer closed before sending a request line.
                if (request is null)
                    return;

                // Handle runs inline, so a long tool call holds this connection until it returns.
                var (status, body) = Handle(request);

                // Responses with no body (401, 405, 202, DELETE) go out with Content-Length 0.
                var payload = body is null ? [] : Encoding.UTF8.GetBytes(body);
                var head = $"HTTP/1.1 {status} {Reason(status)}\r\nContent-Type: application/json\r\n"
                    + $"Content-Length: {payload.Length}\r\nConnection: {(request.KeepAlive ? "keep-alive" : "close")}\r\n\r\n";
                var wire = Encoding.ASCII.GetBytes(head);
                await stream.WriteAsync(wire, _stop.Token);
                if (payload.Length > 0)
                    await stream.WriteAsync(payload, _stop.Token);

                // Either Connection: close or HTTP/1.0 ends the connection after this response.
                if (!request.KeepAlive)
                    return;
            }
        }
    }

    /// <summary>One parsed request: the answer or an empty response for a notification.</summary>
    (int Status, string? Body) Handle(HttpRequest request)
    {
        // A missing header is null and never matches; header names are looked up
        // case-insensitively, but the value must match exactly.
        if (request.Header("Authorization") != Authorization)
            return (401, null);

        // The protocol asks nothing of a server that never keeps a session between requests.
        if (request.Method == "DELETE")
            return (200, null);

        if (request.Method != "POST")
            return (405, null);

        try
        {
            // Answer returns null for a notification, which becomes 202 with no body.
            var response = Answer(JsonNode.Parse(request.Body));
            return response is null ? (202, null) : (200, response.ToJsonString());
        }
        catch (JsonException)
        {
            // Malformed JSON gets a bare 400 rather than a JSON-RPC parse error.
            return (400, null);
        }
    }

    /// <summary>
    /// Handle produces only the listed codes; any other code would get the generic phrase.
    /// </summary>
    static string Reason(int status) => status switch
    {
        200 => "OK",
        202 => "Accepted",
        400 => "Bad Request",
        401 => "Unauthorized",
        405 => "Method Not Allowed",
        _ => "Status",
    };

    /// <summary>One JSON-RPC message: the answer, or null for a notification.</summary>
    internal JsonNode? Answer(JsonNode? message)
    {
        // Anything other than an object gets an error with a null id, including a batch array or a
        // JSON null.
        if (message is not JsonObject msg)
            return Error(null, -32600, "Not a JSON-RPC request.");

        // A message with no method gets no answer, such as a response the client sends back.
        if (msg["method"]?.GetValue<string>() is not { } method)
            return null;

        // A message with no id is a notification, for example notifications/initialized, and gets
        // 202.
        if (msg["id"] is not { } id)
            return null;

        // When params is missing or not an object, initialize falls back to LatestProtocol and
        // tools/call gets an empty tool name.
        var parameters = msg["params"] as JsonObject;
        return method switch
        {
            "initialize" => Result(id, new JsonObject
            {
                ["protocolVersion"] = parameters?["protocolVersion"]?.GetValue<string>() ?? LatestProtocol,
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                ["serverInfo"] = new JsonObject
                {
                    ["name"] = "pinhoti-agent-explorer",
                    ["title"] = "Pinhoti Agent Explorer",
                    ["version"] = "1",
                },
                ["instructions"] = "Agent Explorer's tools for the open project. Changes and commands work only while the user allows them.",
            }),
            "ping" => Result(id, new JsonObject()),
            "tools/list" => Result(id, new JsonObject { ["tools"] = Tools() }),
            "tools/call" => Result(id, Call(parameters)),
            _ => Error(id, -32601, $"There's no method {method}."),
        };
    }

    /// <summary>
    /// Read-only tools come first. Change tools follow, and their descriptions gain a sentence
    /// naming the permission each one needs.
    /// </summary>
    static JsonArray Tools()
    {
        var tools = new JsonArray();
        foreach (var (name, description, properties, required) in WorkspaceTools.Definitions)
            tools.Add(Tool(name, description, properties, required));

        foreach (var (ability, (name, description, properties, required)) in WorkspaceTools.ChangeDefinitions)
            tools.Add(Tool(name, $"{description} Works only while the user allows the agent to {AgentPermissions.Describe(ability)}; otherwise it says so.", properties, required));

        return tools;
    }

    /// <summary>
    /// Serializes to {"type":"object","properties":…,"required":[…]} as the tool's input schema.
    /// </summary>
    static JsonObject Tool(string name, string description, IReadOnlyDictionary<string, object?> properties, string[] required) => new()
    {
        ["name"] = name,
        ["description"] = description,
        ["inputSchema"] = JsonSerializer.SerializeToNode(new { type = "object", properties, required }),
    };

    JsonObject Call(JsonObject? parameters)
    {
        // A missing name becomes the empty string and is passed to Run unchanged.
        var name = parameters?["name"]?.GetValue<string>() ?? "";
        var arguments = parameters?["arguments"] as JsonObject ?? new JsonObject();
        // The arguments pass through JSON text into a string dictionary; a null parse result
        // becomes an empty dictionary.
        var args = WorkspaceFunction.Input(arguments.ToJsonString()) ?? new Dictionary<string, string>();

        // The call is reported before the tool runs; a change also reports its outcome afterwards.
        var report = _report();
        // The sink is fetched once, so both events of one call reach the same turn. The start
        // event carries true for a read-only tool and false for a change.
        if (report is not null)
            report(new ChatEvent.Activity(WorkspaceTools.Describe(name, args), !WorkspaceTools.Changes(name)));

        var (text, isError) = _tools.Run(name, args, _turn());

        // Only a changing tool sends a second event with its outcome, and that event carries true.
        if (WorkspaceTools.Changes(name) && report is not null)
            report(new ChatEvent.Activity(WorkspaceTools.Outcome(name, args, text, isError), true));

        // A tool failure is returned as a result with isError set, not as a JSON-RPC error.
        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = isError,
        };
    }

    /// <summary>
    /// The id is cloned because it still belongs to the request message, and a JsonNode can have
    /// only one parent.
    /// </summary>
    static JsonObject Result(JsonNode id, JsonNode result) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id.DeepClone(),
        ["result"] = result,
    };

    /// <summary>
    /// A null id becomes "id": null in the response.
    /// </summary>
    static JsonObject Error(JsonNode? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id?.DeepClone(),
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    };

    public async ValueTask DisposeAsync()
    {
        // Cancelling first means the loops see the stop before Stop makes any pending accept
        // throw.
        _stop.Cancel();
        _listener.Stop();
        try
        {
            // Waits at most 200 ms for the accept loop only and ignores a timeout; connection
            // tasks end through the cancelled token.
            await _serving.WaitAsync(TimeSpan.FromMilliseconds(200));
        }
        catch (TimeoutException)
        {
        }
    }

    /// <summary>
    /// Method is upper-cased by the reader, and Headers uses case-insensitive keys.
    /// </summary>
    sealed record HttpRequest(string Method, IReadOnlyDictionary<string, string> Headers, string Body, bool KeepAlive)
    {
        public string? Header(string name) => Headers.GetValueOrDefault(name);
    }

    /// <summary>Just enough HTTP/1.1 for a tool endpoint: one buffered stream over the connection,
    /// fixed-length or chunked bodies, pipelined requests read in order.</summary>
    sealed class HttpReader(Stream stream)
    {
        /// <summary>
        /// 16 KiB, which is also the longest line the reader accepts, since a line must fit in the
        /// buffer to be found.
        /// </summary>
        readonly byte[] _buffer = new byte[16 * 1024];
        /// <summary>
        /// The unread bytes are _buffer[_start.._end).
        /// </summary>
        int _start, _end;

        public async Task<HttpRequest?> RequestAsync(CancellationToken cancellationToken)
        {
            // A stray blank line before a request is skipped.
            var line = await LineAsync(cancellationToken);
            // Only one blank line is skipped. A second blank line splits into one part and is
            // rejected as not an HTTP request.
            if (line is { Length: 0 })
                line = await LineAsync(cancellationToken);

            if (line is null)
                return null;

            // For example, "POST /mcp HTTP/1.1" gives three parts; the path is not checked.
            var parts = line.Split(' ');
            if (parts.Length < 3)
                throw new InvalidDataException("Not an HTTP request.");

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (await LineAsync(cancellationToken) is { Length: > 0 } header)
            {
                var colon = header.IndexOf(':');
                // Lines without a colon, or starting with one, are ignored, and a repeated header
                // keeps its last value.
                if (colon > 0)
                    headers[header[..colon].Trim()] = header[(colon + 1)..].Trim();
            }

            byte[] body;
            if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                using var chunks = new MemoryStream();
                while (true)
                {
                    // The size line is hex, and anything after ';' is dropped, so "1A;x" gives 26.
                    // A closed connection reads as "0" and ends the body.
                    var size = Convert.ToInt32((await LineAsync(cancellationToken) ?? "0").Split(';')[0].Trim(), 16);
                    if (size == 0)
                    {
                        // Skips trailer lines up to the blank line that ends the message.
                        while (await LineAsync(cancellationToken) is { Length: > 0 })
                            ;
                        break;
                    }

                    // Checked before the chunk is read, so an oversized chunk is never buffered.
                    if (chunks.Length + size > MaxBody)
                        throw new InvalidDataException("The request is too long.");

                    chunks.Write(await BytesAsync(size, cancellationToken));
                    // Consumes the line break that follows each chunk's data.
                    await LineAsync(cancellationToken);
                }

                body = chunks.ToArray();
            }
            else
            {
                // A missing or unparsable Content-Length reads as an empty body.
                var length = headers.TryGetValue("Content-Length", out var value) && int.TryParse(value, out var parsed) ? parsed : 0;
                if (length < 0 || length > MaxBody)
                    throw new InvalidDataException("The request is too long.");

                body = await BytesAsync(length, cancellationToken);
            }

            // The connection stays open unless Connection is close or the version is HTTP/1.0.
            var keepAlive = (!headers.TryGetValue("Connection", out var connection) || !connection.Equals("close", StringComparison.OrdinalIgnoreCase))
                && parts[2] != "HTTP/1.0";
            return new HttpRequest(parts[0].ToUpperInvariant(), headers, Encoding.UTF8.GetString(body), keepAlive);
        }

        async Task<bool> FillAsync(CancellationToken cancellationToken)
        {
            // Moves the unread bytes to the front: with _start=100 and _end=300, 200 bytes move,
            // leaving _start=0 and _end=200.
            if (_start > 0)
            {
                Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
                _end -= _start;
                _start = 0;
            }

            // A full buffer that still holds no newline cannot be refilled, so the line counts as
            // too long.
            if (_end == _buffer.Length)
                throw new InvalidDataException("A header line is too long.");

            // A read of zero bytes means end of stream, reported as false.
            var read = await stream.ReadAsync(_buffer.AsMemory(_end), cancellationToken);
            _end += read;
            return read > 0;
        }

        /// <summary>One line, without its break; null when the connection has gone.</summary>
        async Task<string?> LineAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                // Searches only the unread window.
                var at = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
                if (at >= 0)
                {
                    // Trimming '\r' lets both CRLF and bare LF endings work.
                    var line = Encoding.ASCII.GetString(_buffer, _start, at - _start).TrimEnd('\r');
                    _start = at + 1;
                    return line;
                }

                if (!await FillAsync(cancellationToken))
                    return null;
            }
        }

        async Task<byte[]> BytesAsync(int count, CancellationToken cancellationToken)
        {
            var bytes = new byte[count];
            var done = 0;
            while (done < count)
            {
                // Refills only when the buffer is empty, so bytes already buffered are used first.
                if (_start == _end && !await FillAsync(cancellationToken))
                    throw new IOException("The connection closed in the middle of a request.");

                // A body larger than the buffer is copied across several fills.
                var take = Math.Min(count - done, _end - _start);
                Buffer.BlockCopy(_buffer, _start, bytes, done, take);
                _start += take;
                done += take;
            }

            return bytes;
        }
    }
}
#pragma warning restore IDE0050
