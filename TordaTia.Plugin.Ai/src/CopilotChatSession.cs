using System.Text.Json;
using Microsoft.Extensions.AI;
using GitHub.Copilot;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// One run of the GitHub Copilot SDK (.NET): the CLI it starts and the session with the model, in an
/// isolated folder and with no tools in the session, waiting for us to offer our own per message. How the
/// sign-in is given (a GitHub token), the agent's model and what it offers are read at the start of each
/// message, so switching agent or editing them ends the session.
/// </summary>
internal sealed class CopilotChatSession(RegisteredAgent agent, string? token, WorkspaceTools tools, CopilotRuntime runtime) : IChatSession, IAsyncDisposable
{
    /// <summary>No access to the model, with a text to show: no sign-in at all.</summary>
    private sealed class CopilotSignInException(string message) : Exception(message);

    private CopilotClient? _client;
    private CopilotSession? _session;
    private readonly CopilotSessions _sessions = new(CopilotConnection.Home);
    private string? _sessionId;
    private IDisposable? _open;
    private string[] _offered = [];

    // What the editor's tools report back through while the current send runs, and the send's token that
    // cancels what runs.
    private Action<ChatEvent>? _report;
    private CancellationToken _cancellation;

    public async Task SendAsync(string message, ChatContext context, Action<ChatEvent> report, CancellationToken cancellationToken)
    {
        // Completes on idle or on an error. TrySetResult is used because both events can arrive
        // for one turn.
        var done = new TaskCompletionSource();
        // Set before the session exists, because WorkspaceFunction reads these through closures
        // when a tool is called.
        _report = report;
        _cancellation = cancellationToken;
        try
        {
            var session = await SessionAsync(cancellationToken);
            await OfferToolsAsync(session, cancellationToken);
            // Subscribe before sending, so no early delta or error of this turn is missed.
            using var subscription = session.On(e =>
            {
                switch (e)
                {
                    case AssistantMessageDeltaEvent delta when !string.IsNullOrEmpty(delta.Data.DeltaContent):
                        report(new ChatEvent.Text(delta.Data.DeltaContent!));
                        break;
                    case SessionErrorEvent error:
                        report(new ChatEvent.Error(Explain(error.Data)));
                        done.TrySetResult();
                        break;
                    case SessionIdleEvent:
                        done.TrySetResult();
                        break;
                }
            });
            // Abort gets None because the send's own token is already cancelled when this runs.
            // Disposing the registration at the end stops a later cancel from aborting the next
            // turn.
            await using var registration = cancellationToken.Register(() => session.AbortAsync(CancellationToken.None));
            await session.SendAsync(new MessageOptions { Prompt = message }, cancellationToken);
            // SendAsync returning doesn't end the turn; the reply streams as events until idle or
            // an error.
            await done.Task;
        }
        catch (Exception ex) when (Explain(ex) is { } reason)
        {
            // Only failures Explain recognises become a chat error. Any other exception leaves
            // SendAsync, cancellation included.
            report(new ChatEvent.Error(reason));
        }
        finally
        {
            // Tools called after the send ends find no chat to report to.
            _report = null;
        }
    }

    private async Task<CopilotSession> SessionAsync(CancellationToken cancellationToken)
    {
        // One session serves every message, so the model and system message are fixed when it is
        // created.
        if (_session is not null)
        {
            return _session;
        }

        // A client kept from a failed attempt is reused on the next message.
        _client ??= CopilotConnection.CreateClient(runtime, token);
        await _client.StartAsync(cancellationToken);
        var authentication = await _client.GetAuthStatusAsync(cancellationToken);
        // This throws before an id is chosen, so nothing is saved for a failed sign-in.
        if (!authentication.IsAuthenticated)
        {
            throw new CopilotSignInException(authentication.StatusMessage);
        }

        // In the isolated home, never the project: the session reads the project through the editor's own
        // tools, so nothing of it is learned by the CLI.
        var folder = Path.Combine(CopilotConnection.Home, "work");
        Directory.CreateDirectory(folder);

        var configuration = CopilotConnection.EmptySession(folder);
        configuration.Model = string.IsNullOrEmpty(agent.Model) ? null : agent.Model;
        configuration.Streaming = true;
        configuration.SystemMessage = new SystemMessageConfig
        {
            Mode = SystemMessageMode.Replace,
            Content = """
            You are the assistant in Agent Explorer, a tool window of TordaTia Studio, an IDE. You answer
            the developer's questions about their open project and the code in front of them.

            Each message starts with what the IDE shows: the open project, the active document and the
            selection (or the document) in focus. Use the tools to read more of the project when the
            answer depends on it: list folders, search, and read the files involved before you answer
            rather than guessing.

            You can change files or run commands only while the developer allows it: then you have tools
            to write, edit or delete files, or to run commands (each may need the developer's yes), and
            the context says what's allowed. Without them, or when a change or command is refused, show
            the code or the command and say where it goes; never look for another way to do it. Do only
            what the developer asked for, and say what you changed and ran. Be concise, and use Markdown
            code blocks for code.
            """,
        };
        // Every tool the editor has is allowed here, change tools included. Tools declares only
        // those offered now, and OfferToolsAsync swaps them per message.
        configuration.AvailableTools = [.. WorkspaceTools.Definitions.Select(t => t.Name),
            .. WorkspaceTools.ChangeDefinitions.Select(c => c.Definition.Name)];
        // Recorded so the first message's OfferToolsAsync finds no change and doesn't set the
        // tools again.
        _offered = Offered();
        configuration.Tools = [.. Functions(_offered)];
        var id = Guid.NewGuid().ToString();
        // The id is chosen here so the saved conversation is opened before the session and can be
        // deleted by Forget.
        _open = _sessions.Open(id);
        _sessionId = configuration.SessionId = id;
        try
        {
            return _session = await _client.CreateSessionAsync(configuration, cancellationToken);
        }
        catch
        {
            // A failed creation deletes what was saved under the id. The client stays for the next
            // try.
            Forget();
            throw;
        }
    }

    /// <summary>The names of what the editor's tools offer now.</summary>
    private string[] Offered() => tools.Offered().Select(t => t.Name).ToArray();

    /// <summary>Offers the tools only when what's on offer changed since the last message, so the stored session isn't written again otherwise.</summary>
    private async Task OfferToolsAsync(CopilotSession session, CancellationToken cancellationToken)
    {
        var offered = Offered();
        // Order counts: the same names in another order are taken as a change.
        if (offered.SequenceEqual(_offered))
        {
            return;
        }
        _offered = offered;
        await session.SetToolsAsync(Functions(offered), cancellationToken);
    }

    /// <summary>The editor's tools as the functions of the chat client: the same declarations (names,
    /// descriptions and parameters), with a call shown in Agent Explorer as it runs.</summary>
    private List<AIFunctionDeclaration> Functions(IEnumerable<string> names) =>
        [.. tools.Offered().Where(t => names.Contains(t.Name)).Select(t => new WorkspaceFunction(tools, t, () => _report, () => _cancellation))];

    /// <summary>The assistant's content for a failure reported by its runtime: not signed in, not entitled
    /// to the model, the rate limit reached; the runtime's own words when the cause is none of those.</summary>
    private static string Explain(SessionErrorData error) => error.StatusCode switch
    {
        401 => "GitHub didn't accept the sign-in. Edit the agent to sign in again or give a token.",
        402 or 403 => "Copilot refused it: " + error.Message + " Check the account's Copilot plan.",
        429 => "Copilot's rate limit or usage allowance was reached; try again later.",
        _ => error.Message,
    };

    /// <summary>The assistant's content for a failure of the exchange itself: not signed in, the network
    /// failed, or the runtime failed.</summary>
    private static string? Explain(Exception ex) => ex switch
    {
        CopilotSignInException signIn => "Not signed in to GitHub Copilot"
            + (string.IsNullOrEmpty(signIn.Message) ? "." : " (" + signIn.Message + ").")
            + " Edit the agent to sign in with GitHub, or give a GitHub token.",
        HttpRequestException or IOException => "Couldn't reach GitHub Copilot. Check the network connection.",
        InvalidOperationException or System.Text.Json.JsonException => "Copilot's runtime failed: " + ex.Message,
        _ => null,
    };

    public async ValueTask DisposeAsync()
    {
        // A turn that's waiting for its reply is cut off, and the session and the client released.
        try
        {
            if (_session is not null)
            {
                // Each field is cleared before it is disposed, so a second DisposeAsync disposes
                // nothing twice. The nested finally blocks release the client and the saved
                // conversation even when an earlier step throws.
                var session = _session;
                _session = null;
                await session.DisposeAsync();
            }
        }
        finally
        {
            try
            {
                if (_client is not null)
                {
                    var client = _client;
                    _client = null;
                    await client.DisposeAsync();
                }
            }
            finally
            {
                // The saved conversation goes too.
                Forget();
            }
        }
    }

    /// <summary>Ends the saving of the current conversation and removes what was already saved of it.</summary>
    private void Forget()
    {
        _open?.Dispose();
        _open = null;
        // Forget can run twice; the second call finds nothing.
        if (_sessionId is { } id)
        {
            _sessions.Delete(id);
        }
        _sessionId = null;
    }
}

/// <summary>
/// An editor tool as the chat client sees it: the same name, description and parameters, without the
/// client's own permission prompt, with a call reported to the chat as it runs.
/// </summary>
internal sealed class WorkspaceFunction(
    WorkspaceTools tools,
    (string Name, string Description, IReadOnlyDictionary<string, object> Parameters, string[] Requires) definition,
    Func<Action<ChatEvent>?> report,
    Func<CancellationToken> cancellation) : AIFunction
{
    /// <summary>Tells the chat client not to ask before a call.</summary>
    private static readonly IReadOnlyDictionary<string, object?> SkipPermission =
        new Dictionary<string, object?>(StringComparer.Ordinal) { ["skip_permission"] = true };

    /// <summary>Maps the chat client's arguments to the editor's names: empty when unset, text for text, otherwise its JSON.</summary>
    internal static IReadOnlyDictionary<string, string> Input(IEnumerable<KeyValuePair<string, object?>> arguments) =>
        arguments.ToDictionary(a => a.Key, a => a.Value switch
        {
            null => null,
            JsonElement { ValueKind: JsonValueKind.String } text => text.GetString(),
            JsonElement { ValueKind: JsonValueKind.Null } => (string?)null,
            JsonElement json => json.GetRawText(),
            string text => text,
            var other => Convert.ToString(other, System.Globalization.CultureInfo.InvariantCulture),
        })!;

    /// <summary>A tool call's arguments written as JSON, by the same rule; null when they aren't a JSON object.</summary>
    internal static IReadOnlyDictionary<string, string>? Input(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? Input(document.RootElement.EnumerateObject().Select(p => KeyValuePair.Create(p.Name, (object?)p.Value.Clone())))
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public override string Name => definition.Name;
    public override string Description => definition.Description;
    /// <summary>
    /// Built once per function; required lists the definition's Requires.
    /// </summary>
    public override JsonElement JsonSchema { get; } = JsonSerializer.SerializeToElement(
        new { type = "object", properties = definition.Parameters, required = definition.Requires });
    /// <summary>
    /// Every function carries this, so the client never asks before a call.
    /// </summary>
    public override IReadOnlyDictionary<string, object?>? AdditionalProperties => SkipPermission;

    protected override ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
    {
        var input = Input(arguments);
        // Read at call time. Outside a send it is null: nothing is shown, but the tool still runs.
        var chat = report();
        // A changing tool is announced with false and later gets a second Activity carrying its
        // outcome. Other tools get only this one, marked true.
        chat?.Invoke(new ChatEvent.Activity(WorkspaceTools.Describe(Name, input), !WorkspaceTools.Changes(Name)));
        // A call is cancelled with the send as well as on its own token.
        using var link = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellation());
        // Run is synchronous, so the returned ValueTask is already complete.
        var (text, failed) = tools.Run(Name, input, link.Token);
        if (WorkspaceTools.Changes(Name) && chat is not null)
        {
            chat(new ChatEvent.Activity(WorkspaceTools.Outcome(Name, input, text, failed), true));
        }
        // A failure is returned as text rather than thrown, so the model reads it.
        return ValueTask.FromResult<object?>(failed ? "Error: " + text : text);
    }
}
