using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// A conversation with an ACP coding agent (Agent Client Protocol).
/// One session is one agent program and the conversation it is holding.
/// Every message is an RPC round trip (<c>session/prompt</c>).
///
/// A conversation stays with the folder it began in: when the project
/// changes, a new conversation is started for the new folder.
/// <see cref="AcpClient"/> is the RPC side, one spawn a session.
/// </summary>
internal sealed partial class AcpChatSession : IChatSession, IAsyncDisposable
{
    /// <summary>How long a cancel waits before killing the program.</summary>
    private static readonly TimeSpan CancelWait = TimeSpan.FromSeconds(10);

    private RegisteredAgent _chat;
    private string _key;
    private WorkspaceTools _tools;

    private readonly AcpClient _client;
    private AcpConnection? _connection;

    /// <summary>The tools the agent is given, served from this process.</summary>
    private AgentToolServer? _server;

    private bool _takesHttpMcp;
    private string? _sessionId;

    /// <summary>The full path of the folder the live session began in.</summary>
    private string? _folder;

    public AcpChatSession(AcpAgentKind kind, RegisteredAgent agent, string key,
        WorkspaceTools tools)
    {
        Kind = kind;
        _chat = agent;
        _key = key;
        _tools = tools;
        _client = new AcpClient(_tools);
    }

    public async Task SendAsync(string message, ChatContext context,
        Action<ChatEvent> report, CancellationToken cancellationToken)
    {
        // What the agent asks of the editor during this turn reports to it and stops with it.
        _client.Report = report;
        _client.Cancellation = cancellationToken;
        try
        {
            // A new conversation starts when the project changes, and only then.
            await SessionAsync(report, cancellationToken);

            // SessionAsync either leaves a connection in place or throws. A stop doesn't abandon
            // the prompt: the agent is asked to end its turn, and one that hasn't within
            // CancelWait is stopped with its program.
            var connection = _connection!;
            var prompt = connection.RequestAsync("session/prompt",
                new
                {
                    sessionId = _sessionId,
                    prompt = new object[] { new { type = "text", text = message } },
                }, CancellationToken.None);
            using var stopping = cancellationToken.Register(() => _ = StopAsync(connection, prompt, _sessionId));
            var result = await prompt.WaitAsync(cancellationToken);

            var why = AcpAuthMethod.Text(result, "stopReason");

            string? reason = why switch
            {
                "max_tokens" => $"{_chat.Name} stopped because the answer hit its token limit.",
                "refusal" => $"{_chat.Name} declined to answer that.",
                _ => null,
            };
            if (reason != null)
            {
                report(new ChatEvent.Activity(reason, true));
            }

            // Cancelled is not failed: the turn stopped because the person did.
            if (why == "cancelled")
            {
                // This is thrown even when the token itself was never cancelled.
                throw new OperationCanceledException(cancellationToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException && Explain(ex) is { } problem)
        {
            report(new ChatEvent.Error(problem));
        }
        finally
        {
            _client.Report = null;
        }
    }

    /// <summary>Asks the agent to end its turn (<c>session/cancel</c>), and stops its program when the turn
    /// hasn't ended within <see cref="CancelWait"/>; the next message starts it again.</summary>
    private async Task StopAsync(AcpConnection connection, Task prompt, string? sessionId)
    {
        try
        {
            await connection.NotifyAsync("session/cancel", new { sessionId });
            await prompt.WaitAsync(CancelWait);
        }
        catch (TimeoutException)
        {
            await connection.DisposeAsync();
        }
        catch (Exception)
        {
            // The turn ended some other way, or the program is already gone.
        }
    }

    /// <summary>Spawns the agent if needed and starts a session for the
    /// current folder. Returns false when the live session already belongs
    /// to that folder.</summary>
    private async Task<bool> SessionAsync(Action<ChatEvent> report,
        CancellationToken cancellationToken)
    {
        // Full paths make the folder comparison independent of how the root was written. No root
        // means the Scratch folder.
        var folder = _tools.Root is { } root ? Path.GetFullPath(root) : AcpAgentKind.Scratch;

        // A dead program is spawned again, as a new conversation
        var connection = _connection;
        // A completed Completion means the agent program has exited. Its conversation went with
        // it, so the session id is dropped as well and the next steps spawn a fresh program.
        if (connection?.Completion is { IsCompleted: true })
        {
            // The fields are cleared before awaiting the dispose, so a dispose that throws still
            // leaves no dead connection behind.
            _connection = null;
            _sessionId = null;
            await connection.DisposeAsync();
            report(new ChatEvent.Activity(
                $"{_chat.Name} had stopped, so it's started again, as a new conversation", true));
        }

        // A live session is reused only when it began in the same full path. Any other folder,
        // including a switch to Scratch, gets a new session.
        if (_sessionId != null && folder == _folder)
        {
            return false;
        }

        if (_connection == null)
        {
            var executable = Kind.FindProgram(_chat.Program);
            if (executable == null)
            {
                // A chosen program that is no longer there is not what
                // "not installed" means: there is nothing to install
                throw new AcpException(_chat.Program != null
                        ? $"{_chat.Program} isn't there any more. Edit {_chat.Name} "
                          + "(the gear above) to choose its program again."
                        : $"{Kind.Name} isn't installed, or isn't on PATH. "
                          + $"{Kind.InstallHint} Or choose its program: edit {_chat.Name} "
                          + "(the gear above).");
            }

            // The tool server is made once and outlives respawns. The lambdas read the client's
            // Report and Cancellation at each call, so they follow whichever turn is current.
            _server ??= new AgentToolServer(_tools,
                () => _client.Report, () => _client.Cancellation);

            _connection = Kind.Connect(executable, _key, _client,
                new AcpLaunch(folder, _server));

            AcpStatus status;
            try
            {
                status = await _connection.InitializeAsync(
                    helperTools: true, answerInput: true,
                    cancellationToken: cancellationToken);
            }
            catch
            {
                // A connection initializes once, so a program whose initialize failed or was
                // stopped is ended; the next send finds it stopped and starts it again.
                await _connection.DisposeAsync();
                throw;
            }
            // Whether HTTP MCP is accepted is learned only at initialize and holds for this
            // connection's life.
            _takesHttpMcp = status.TakesHttpMcp;
        }

        // Reaching here with a session id means the connection is live but the folder differs.
        if (_sessionId != null)
        {
            // Another project's conversation: not this one's
            report(new ChatEvent.Activity(
                "Another project is open, so this is a new conversation for it", true));
        }

        // Tools go in mcpServers only when the agent takes HTTP MCP and this kind gives tools per
        // session. Otherwise an empty array is sent.
        var tool = _takesHttpMcp && Kind.GivesToolsInSession
            ? _server is { } server
                ? new object[] { new
                    {
                        type = "http",
                        name = "ixsavia",
                        url = server.Url,
                        headers = new[]
                        {
                            new { name = "Authorization", value = server.Authorization },
                        },
                    } }
                : Array.Empty<object>()
            : Array.Empty<object>();

        var started = await _connection.RequestAsync("session/new",
            new
            {
                cwd = folder,
                mcpServers = tool,
                _meta = Kind.SessionMeta(new AcpLaunch(folder, _server)),
            }, cancellationToken);

        _sessionId = AcpAuthMethod.Text(started, "sessionId")
            ?? throw new AcpException($"{_chat.Name} didn't start a session.");
        // The folder is recorded only after a session id comes back. A failed session/new leaves
        // the old folder, so the next send tries again.
        _folder = folder;

        return true;
    }

    /// <summary>
    /// The filtered -32000 case must stay above the general remote case. Null means the exception
    /// has no short message here.
    /// </summary>
    private string? Explain(Exception ex) => ex switch
    {
        AcpException acp => acp.Message,

        StreamJsonRpc.RemoteInvocationException { ErrorCode: -32000 }
            => $"{_chat.Name} isn't signed in. Edit it (the gear above) to sign in.",
        StreamJsonRpc.RemoteInvocationException remote
            => $"{_chat.Name}: {remote.Message}",

        StreamJsonRpc.ConnectionLostException or ObjectDisposedException or IOException
            => _connection?.Errors is { Length: > 0 } errors
                ? $"{_chat.Name} stopped. It said:\n{errors}"
                : $"{_chat.Name} stopped.",

        System.ComponentModel.Win32Exception win
            => $"{_chat.Name}'s program couldn't start: {win.Message}",

        _ => null,
    };

    public async ValueTask DisposeAsync()
    {
        // End what this session's turn is doing, then the program running it.
        _client.KillAll();

        // Connection and server are nulled before each await, and the server goes only after the
        // program using it.
        if (_connection is { } connection)
        {
            _connection = null;
            await connection.DisposeAsync();
        }

        if (_server is { } server)
        {
            _server = null;
            await server.DisposeAsync();
        }
    }
}
