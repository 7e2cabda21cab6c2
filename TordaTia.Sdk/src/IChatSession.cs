namespace TordaTia.Sdk;

/// <summary>
/// One chat backend. Answers arrive through the report callback, since the returned task carries no
/// value.
/// </summary>
public interface IChatSession
{
    /// <summary>
    /// Sends <paramref name="message"/> with the context in front of the developer, reporting
    /// the answer and the tools used through <paramref name="report"/>. Throws
    /// <see cref="ChatException"/> when the model can't be reached.
    /// </summary>
    Task SendAsync(string message, ChatContext context, Action<ChatEvent> report, CancellationToken cancellationToken);

    /// <summary>The kind of agent the session talks to, or null when it doesn't say.</summary>
    IAgentKind? Kind => null;
}
