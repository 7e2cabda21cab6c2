using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaTia.Studio.Services.Debugging;

/// <summary>
/// Talks the Debug Adapter Protocol — <c>https://microsoft.github.io/debug-adapter-protocol/specification</c>:
/// <c>Content-Length</c>-framed JSON, the same shape LSP uses, carried over the adapter's own
/// pipe. Each message has a header, a blank line and a body, and a counter pairs responses
/// to requests.
/// One client per adapter connection: once it is closed it stays closed.
/// Sends and responses are awaited; events are handed to a callback as they arrive. An adapter may
/// also send <e>requests</e> to the client — <c>runInTerminal</c> being the notable one. They come
/// back through a <see cref="ReverseRequestHandler"/>; with none installed they're refused rather
/// than left pending.
/// </summary>
internal sealed class DapClient : IAsyncDisposable
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads) with nulls left out. Options are
    /// immutable once used, so there is one shared instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly Stream _toAdapter;
    private readonly Stream _fromAdapter;
    /// <summary>
    /// A semaphore rather than a lock, because the writes inside it are awaited.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConcurrentDictionary<int, (string Command, TaskCompletionSource<JsonElement> Completion)>
        _pending = new();
    private readonly CancellationTokenSource _closing = new();
    private readonly Task _reading;
    private int _seq;
    private int _closed;

    /// <param name="toAdapter">The adapter's stdin.</param>
    /// <param name="fromAdapter">The adapter's stdout.</param>
    public DapClient(Stream toAdapter, Stream fromAdapter)
    {
        _toAdapter = toAdapter;
        _fromAdapter = fromAdapter;
        _reading = Task.Run(ReadLoopAsync);
    }

    /// <summary>Called for each event, with the event name and its body (<c>stopped</c>, <c>output</c>, ...).</summary>
    public event Action<string, JsonElement>? EventReceived;

    /// <summary>
    /// Called once the adapter connection is gone — it exited, crashed, or its pipe broke.
    /// <see cref="RequestAsync"/> then throws.
    /// </summary>
    public event Action? Closed;

    /// <summary>
    /// Answers the adapter's own requests — <c>(command, arguments)</c>, returning a body to send
    /// back (or <see langword="null"/>); throw to refuse.
    /// </summary>
    public Func<string, JsonElement, Task<object?>>? ReverseRequestHandler { get; set; }

    /// <summary>True once the connection is gone.</summary>
    public bool IsClosed => Volatile.Read(ref _closed) == 1;

    /// <summary>
    /// Sends a request and waits for its response. <paramref name="arguments"/> is serialized as
    /// given, so a typed object and a pre-built JSON object both work. Throws <see cref="DapException"/>
    /// when the adapter refuses the request, and <see cref="IOException"/> once the connection is gone.
    /// </summary>
    public async Task<JsonElement> RequestAsync(
        string command, object? arguments = null, CancellationToken cancellationToken = default)
    {
        if (IsClosed)
            throw new IOException("The debug adapter isn't connected.");

        var seq = Interlocked.Increment(ref _seq);
        // Dispatch completes this on the read loop; without asynchronous continuations the
        // caller's code would run inline there and stall further reads.
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry must exist before the request goes out: a fast reply is matched against
        // _pending, and one with no entry is dropped.
        _pending[seq] = (command, completion);
        try
        {
            await SendAsync(new
            {
                seq, type = "request", command,
                arguments,
            }, cancellationToken);
            // Registered only after the send, so a cancellation during the send surfaces from
            // SendAsync instead. If the token is already cancelled, Register runs the callback at
            // once.
            using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            return await completion.Task;
        }
        finally
        {
            _pending.TryRemove(seq, out _);
        }
    }

    /// <summary>
    /// One JSON body, framed. The lock matters: the adapter's pipe serves the session's commands
    /// and answers to the adapter's own requests, and two frames interleaved are not a frame.
    /// </summary>
    private async Task SendAsync(object message, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
        // Serialization happens outside the lock, so the lock covers only the writes.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await _toAdapter.WriteAsync(header, cancellationToken);
            await _toAdapter.WriteAsync(body, cancellationToken);
            await _toAdapter.FlushAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Close();
            throw new IOException("The debug adapter isn't connected.", ex);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ReadLoopAsync()
    {
        var reader = new MessageReader(_fromAdapter);
        try
        {
            while (await reader.ReadAsync(_closing.Token) is { } body)
            {
                JsonElement message;
                try
                {
                    using var document = JsonDocument.Parse(body);
                    // Cloned because the element must outlive the disposed document.
                    message = document.RootElement.Clone();
                }
                catch (JsonException ex)
                {
                    Log.Write("Debug adapter sent invalid JSON: " + ex.Message);
                    // The body's length was already consumed, so one bad message doesn't lose
                    // framing for the next.
                    continue;
                }

                Dispatch(message);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The adapter is gone — `Closed` is how the session finds out.
        }
        catch (Exception ex)
        {
            // An unexpected fault would otherwise be invisible.
            Log.Write($"Debug adapter connection failed: {ex}");
        }
        Close();
    }

    private void Dispatch(JsonElement message)
    {
        switch (message.TryGetProperty("type", out var type) ? type.GetString() : null)
        {
            case "response":
                // A missing request_seq becomes -1, which no counter value matches, because the
                // counter starts at 1.
                var requestSeq = message.TryGetProperty("request_seq", out var seq) ? seq.GetInt32() : -1;
                // A late response for a request the client already gave up on has no owner: drop it.
                if (!_pending.TryGetValue(requestSeq, out var pending))
                    break;
                var body = message.TryGetProperty("body", out var b) ? b : default;
                // Only a literal true counts as success; a missing or non-boolean field is a
                // refusal.
                if (message.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True)
                    pending.Completion.TrySetResult(body);
                else
                    pending.Completion.TrySetException(new DapException(
                        pending.Command,
                        ErrorMessage(message, body, pending.Command)));
                break;
            case "event":
                var eventName = message.TryGetProperty("event", out var e) ? e.GetString() ?? "" : "";
                try
                {
                    EventReceived?.Invoke(
                        eventName,
                        message.TryGetProperty("body", out var eventBody) ? eventBody : default);
                }
                catch (Exception ex)
                {
                    // A bad event handler is the host's mistake, not the adapter's: say so and
                    // keep the read loop alive.
                    Log.Write($"Handling the debug adapter's '{eventName}' event failed: {ex}");
                }
                break;
            case "request":
                // Not awaited, so the read loop keeps going while a handler such as runInTerminal
                // waits for its own work.
                _ = AnswerAsync(message);
                break;
        }
    }

    /// <summary>
    /// Answers a request <e>from</e> the adapter — notably <c>runInTerminal</c>. A handler that
    /// throws is reported through <c>success: false</c> rather than up the read loop.
    /// </summary>
    private async Task AnswerAsync(JsonElement request)
    {
        var seq = request.GetProperty("seq").GetInt32();
        var command = request.TryGetProperty("command", out var c) ? c.GetString() ?? "" : "";
        var arguments = request.TryGetProperty("arguments", out var a) ? a : default(JsonElement);
        object response;
        try
        {
            var handler = ReverseRequestHandler
                ?? throw new NotSupportedException("MelvoDex doesn't support '" + command + "'.");
            response = new { seq = 0, type = "response", request_seq = seq, success = true,
                             command, body = await handler(command, arguments) };
        }
        catch (Exception ex)
        {
            response = new { seq = 0, type = "response", request_seq = seq, success = false,
                             command, message = ex.Message };
        }

        try
        {
            await SendAsync(response, CancellationToken.None);
        }
        catch (IOException)
        {
            // The adapter is already gone — Closed has (or will have) reported it.
        }
    }

    /// <summary>
    /// The human text for a refused request: the adapter's own message when it gives one, else
    /// a generic one naming the command.
    /// </summary>
    private static string ErrorMessage(JsonElement response, JsonElement body, string command)
    {
        // The detailed error is `body.error.format`, with its variables spelled out in
        // `{name}` form and filled in from `body.error.variables`.
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var error)
            && error.TryGetProperty("format", out var format) && format.GetString() is { } text)
        {
            // For example, format "Cannot open {path}" with variables {"path":"a.c"} gives "Cannot
            // open a.c". Placeholders without a variable stay as written.
            if (error.TryGetProperty("variables", out var values) && values.ValueKind == JsonValueKind.Object)
                foreach (var variable in values.EnumerateObject())
                    text = text.Replace("{" + variable.Name + "}", variable.Value.ToString());
            return text;
        }

        // An empty message falls through to the generic text.
        return response.TryGetProperty("message", out var message) && message.GetString() is { Length: > 0 } shortError
            ? shortError
            : "The debug adapter refused '" + command + "'.";
    }

    private void Close()
    {
        // Runs once only. The read loop, a failed send and DisposeAsync may all get here, possibly
        // at the same time.
        if (Interlocked.Exchange(ref _closed, 1) == 1)
            return;
        _closing.Cancel();
        // Fails every outstanding request; each RequestAsync's finally then removes its own entry.
        foreach (var (_, (_, completion)) in _pending)
            completion.TrySetException(new IOException("The debug adapter closed the connection."));
        // Raised on whichever thread closed: the read loop, a sender or the disposer.
        Closed?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        Close();
        try
        {
            // Disposing the streams unblocks a read or write still in progress.
            _toAdapter.Dispose();
            _fromAdapter.Dispose();
        }
        catch (IOException)
        {
        }

        // Never throws: ReadLoopAsync catches everything and ends in Close.
        await _reading.ConfigureAwait(false);
    }

    /// <summary>
    /// Reads <c>Content-Length</c>-framed messages off a stream without a per-byte read: the
    /// adapter sends a lot of small messages and each read from the stream is a syscall.
    /// Bytes are consumed as structure is, so frames can straddle buffer boundaries.
    /// </summary>
    private sealed class MessageReader
    {
        private readonly Stream _stream;
        private readonly byte[] _buffer = new byte[64 * 1024];
        private int _start;
        private int _end;

        public MessageReader(Stream stream) => _stream = stream;

        /// <summary>The next message body, or null at end of stream.</summary>
        public async Task<byte[]?> ReadAsync(CancellationToken cancellationToken)
        {
            int? length = null;
            while (true)
            {
                var line = await ReadLineAsync(cancellationToken);
                if (line == null)
                    return null;
                if (line.Length == 0)
                {
                    // A blank line ends the headers only once a Content-Length has been seen.
                    // Before that it is skipped.
                    if (length != null)
                        break;
                    continue;       // stray blank line before a header
                }
                var colon = line.IndexOf(':');
                // Other headers are ignored. The name is matched case-insensitively, and a later
                // Content-Length replaces an earlier one.
                if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(line[(colon + 1)..].Trim(), out var parsed))
                    length = parsed;
            }

            // Read the body.
            var body = new byte[length!.Value];
            // A Content-Length of 0 returns an empty body, which then fails to parse as JSON and
            // is logged and skipped.
            var read = 0;
            while (read < body.Length)
            {
                // Bodies are copied out across fills, so a body may be larger than the 64 KiB
                // buffer. Only a header line is bounded by it.
                if (_start < _end)
                {
                    // Take what's already buffered first.
                    var copied = Math.Min(_end - _start, body.Length - read);
                    Array.Copy(_buffer, _start, body, read, copied);
                    _start += copied;
                    read += copied;
                    continue;
                }
                if (!await FillAsync(cancellationToken))
                    return null;
            }
            return body;
        }

        private async Task<string?> ReadLineAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                // Searches only the unread bytes between _start and _end.
                var lineEnd = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
                if (lineEnd >= 0)
                {
                    // Trimming '\r' accepts both CRLF and bare LF line endings.
                    var line = Encoding.ASCII.GetString(_buffer, _start, lineEnd - _start).TrimEnd('\r');
                    _start = lineEnd + 1;
                    return line;
                }
                if (!await FillAsync(cancellationToken))
                    return null;
            }
        }

        /// <summary>Pulls another block into the buffer, compacting the unread tail; false at end of stream.</summary>
        private async Task<bool> FillAsync(CancellationToken cancellationToken)
        {
            // Compaction moves the unread tail to the front. For example, _start 60000 and _end
            // 65536 move 5536 bytes, leaving _end at 5536.
            if (_start > 0)
            {
                Array.Copy(_buffer, _start, _buffer, 0, _end - _start);
                _end -= _start;
                _start = 0;
            }
            // After compaction _start is 0, so a full buffer here means one line with no newline
            // filling all 64 KiB. A body read only calls FillAsync on an empty buffer, so it never
            // reaches this.
            if (_end == _buffer.Length)
                throw new IOException("A debug adapter header line is too long.");
            var read = await _stream.ReadAsync(_buffer.AsMemory(_end), cancellationToken);
            // A read of 0 means end of stream. A partly read body is dropped and ReadAsync returns
            // null.
            if (read == 0)
                return false;
            _end += read;
            return true;
        }
    }
}
