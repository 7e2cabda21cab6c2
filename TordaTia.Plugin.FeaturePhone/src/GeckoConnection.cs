using System.IO;
using System.Text.Json.Nodes;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// A debugging session's connection to the Gecko debugger: the protocol
/// <see cref="RemoteDebugging"/> speaks, read in the background, so a packet
/// nobody asked for (paused, newSource, consoleAPICall…) arrives as an
/// <see cref="Event"/> while requests wait for their replies.
/// </summary>
internal sealed class GeckoConnection : IAsyncDisposable
{
    private readonly RemoteDebugging _debugging;
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly List<Waiter> _waiters = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _reading;
    private bool _closed;

    private sealed record Waiter(string From, Func<JsonObject, bool> Match, bool TakesErrors, TaskCompletionSource<JsonObject> Reply);

    private GeckoConnection(RemoteDebugging debugging)
    {
        _debugging = debugging;
        _reading = ReadAsync();
    }

    /// <summary>A packet that isn't the reply to a request.</summary>
    public event Action<JsonObject>? Event;

    /// <summary>The debugger closed the connection, or it was closed here.</summary>
    public event Action? Closed;

    /// <summary>Connects and reads the root actor's greeting.</summary>
    public static async Task<GeckoConnection> ConnectAsync(string host, int port, CancellationToken cancellationToken) =>
        new(await RemoteDebugging.ConnectAsync(host, port, cancellationToken));

    /// <summary>A reply that's a plain answer: no type, as events have.</summary>
    public static bool Plain(JsonObject packet) => packet["type"] is null;

    private async Task ReadAsync()
    {
        try
        {
            while (true)
            {
                // Every packet is taken as it comes; matching happens here.
                var packet = await _debugging.WaitForAsync(_ => true, _stop.Token);
                var from = packet["from"] is JsonValue v && v.TryGetValue<string>(out var f) ? f : null;
                Waiter? waiter;
                lock (_waiters)
                {
                    // The oldest request to the actor that the packet answers; an error answers
                    // any request.
                    waiter = _waiters.FirstOrDefault(w => w.From == from
                        && (packet["error"] is not null ? w.TakesErrors : w.Match(packet)));
                    if (waiter is not null)
                        _waiters.Remove(waiter);
                }
                if (waiter is not null)
                    waiter.Reply.TrySetResult(packet);
                else
                    Event?.Invoke(packet);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or System.Text.Json.JsonException)
        {
        }
        finally
        {
            Waiter[] left;
            lock (_waiters)
            {
                _closed = true;
                left = [.. _waiters];
                _waiters.Clear();
            }
            foreach (var waiter in left)
                waiter.Reply.TrySetException(new IOException("The debugger closed the connection."));
            Closed?.Invoke();
        }
    }

    private Task<JsonObject> Wait(string from, Func<JsonObject, bool> match, bool takesErrors, CancellationToken cancellationToken, out Waiter waiter)
    {
        waiter = new Waiter(from, match, takesErrors, new(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (_waiters)
        {
            if (_closed)
                throw new IOException("The debugger closed the connection.");
            _waiters.Add(waiter);
        }
        var registered = waiter;
        var cancelling = cancellationToken.Register(() =>
        {
            lock (_waiters)
                _waiters.Remove(registered);
            registered.Reply.TrySetCanceled(cancellationToken);
        });
        waiter.Reply.Task.ContinueWith(_ => cancelling.Dispose(), TaskScheduler.Default);
        return waiter.Reply.Task;
    }

    private void Forget(Waiter waiter)
    {
        lock (_waiters)
            _waiters.Remove(waiter);
    }

    private async Task SendAsync(JsonObject packet, CancellationToken cancellationToken)
    {
        await _sending.WaitAsync(cancellationToken);
        try
        {
            await _debugging.SendAsync(packet, cancellationToken);
        }
        finally
        {
            _sending.Release();
        }
    }

    /// <summary>
    /// Sends a request to an actor and waits for that actor's reply: the first
    /// packet from it the predicate accepts (by default a <see cref="Plain"/>
    /// one), or an error, which throws.
    /// </summary>
    public async Task<JsonObject> RequestAsync(string to, string type, JsonObject? fields = null,
        Func<JsonObject, bool>? predicate = null, CancellationToken cancellationToken = default)
    {
        var packet = new JsonObject { ["to"] = to, ["type"] = type };
        foreach (var (key, value) in fields ?? [])
            packet[key] = value?.DeepClone();

        // Waiting starts before sending, so a quick reply can't pass unseen.
        var reply = Wait(to, predicate ?? Plain, true, cancellationToken, out var waiter);
        try
        {
            await SendAsync(packet, cancellationToken);
        }
        catch
        {
            Forget(waiter);
            throw;
        }
        var answer = await reply;
        if (answer["error"] is JsonNode error)
            throw new RemoteDebuggingException($"{type}: {error} {answer["message"]}".Trim());
        return answer;
    }

    /// <summary>
    /// <c>evaluateJSAsync</c> through a console actor: the packet of the
    /// <c>evaluationResult</c> that names the immediate reply's resultID.
    /// </summary>
    public async Task<JsonObject> EvaluateAsyncResult(string console, JsonObject request, CancellationToken cancellationToken = default)
    {
        // The id is taken as the reply is matched, before any later packet is looked at, so the
        // result can't arrive before its waiter knows what to look for.
        string? id = null;
        var result = Wait(console, p => id is not null && p["type"]?.GetValue<string>() == "evaluationResult"
            && p["resultID"]?.GetValue<string>() == id, false, cancellationToken, out var waiter);
        try
        {
            await RequestAsync(console, "evaluateJSAsync", request, p =>
            {
                if (p["type"] is not null || p["resultID"] is not JsonValue resultId)
                    return false;
                id = resultId.GetValue<string>();
                return true;
            }, cancellationToken);
        }
        catch
        {
            Forget(waiter);
            throw;
        }
        return await result;
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        // Closing the socket ends a read the token doesn't reach.
        await _debugging.DisposeAsync();
        await _reading;
    }
}
