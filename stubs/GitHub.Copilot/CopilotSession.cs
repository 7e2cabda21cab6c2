// Stand-in for the GitHub Copilot SDK's CopilotSession and its events: one conversation with the runtime. Without a
// sign-in there is no model to send to, so a message ends in a session error saying so.
using Microsoft.Extensions.AI;

namespace GitHub.Copilot;

public abstract class SessionEvent;

public sealed class AssistantMessageDeltaData
{
    public string? DeltaContent { get; init; }
}

public sealed class AssistantMessageDeltaEvent(AssistantMessageDeltaData data) : SessionEvent
{
    public AssistantMessageDeltaData Data { get; } = data;
}

public sealed class SessionErrorData
{
    public int? StatusCode { get; init; }
    public string Message { get; init; } = "";
}

public sealed class SessionErrorEvent(SessionErrorData data) : SessionEvent
{
    public SessionErrorData Data { get; } = data;
}

public sealed class SessionIdleEvent : SessionEvent;

public sealed class CopilotSession : IAsyncDisposable
{
    readonly List<Action<SessionEvent>> _handlers = [];

    internal CopilotSession(SessionConfig config)
    {
        Config = config;
        Rpc = new Rpc.SessionRpc();
    }

    public SessionConfig Config { get; }

    public Rpc.SessionRpc Rpc { get; }

    public IDisposable On(Action<SessionEvent> handler)
    {
        lock (_handlers) _handlers.Add(handler);
        return new Subscription(() => { lock (_handlers) _handlers.Remove(handler); });
    }

    /// <summary>No model answers without a sign-in: the message ends in an error, then the session is idle.</summary>
    public Task SendAsync(MessageOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Raise(new SessionErrorEvent(new SessionErrorData { StatusCode = 401, Message = "Not signed in: " + CopilotClient.NoSignIn + "." }));
        Raise(new SessionIdleEvent());
        return Task.CompletedTask;
    }

    public Task AbortAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task SetToolsAsync(IList<AIFunctionDeclaration> tools, CancellationToken cancellationToken = default)
    {
        Config.Tools = tools;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    void Raise(SessionEvent e)
    {
        Action<SessionEvent>[] handlers;
        lock (_handlers) handlers = [.. _handlers];
        foreach (var handler in handlers) handler(e);
    }

    sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
