using System.Collections.Concurrent;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// The client's side of ACP for one conversation: what the agent's program asks of the editor. Its files are read
/// and written through <see cref="WorkspaceTools"/> (so the project's limits and the lock hold), its commands run as
/// the tools' commands, its own tools are allowed only by the user, and what it says streams to the current turn.
/// </summary>
internal sealed class AcpClient(WorkspaceTools tools)
{
    private readonly ConcurrentDictionary<string, AgentCommand> _terminals = new();
    private int _lastTerminal;

    /// <summary>Where the current turn's answer goes; null between turns.</summary>
    public Action<ChatEvent>? Report { get; set; }

    /// <summary>The current turn's cancellation, which stops what the agent runs for it.</summary>
    public CancellationToken Cancellation { get; set; }

    /// <summary>Stops and releases every command the agent started.</summary>
    public void KillAll()
    {
        foreach (var id in _terminals.Keys)
            if (_terminals.TryRemove(id, out var command))
                command.Dispose();
    }

    /// <summary><c>session/update</c>: a piece of the answer, or a tool the agent is using.</summary>
    public void Update(JsonElement request)
    {
        if (!request.TryGetProperty("update", out var update))
            return;

        switch (AcpAuthMethod.Text(update, "sessionUpdate"))
        {
            case "agent_message_chunk" when update.TryGetProperty("content", out var content)
                && AcpAuthMethod.Text(content, "text") is { Length: > 0 } text:
                Report?.Invoke(new ChatEvent.Text(text));
                break;
            case "tool_call" when AcpAuthMethod.Text(update, "title") is { Length: > 0 } title:
                // What it's doing now; a step through Agent Explorer's own tools is reported by them.
                Report?.Invoke(new ChatEvent.Activity(title, false));
                break;
        }
    }

    /// <summary><c>fs/read_text_file</c>: the file as the user has it, limited as any read.</summary>
    public object ReadTextFile(JsonElement request)
        => new { content = tools.ReadText(Path(request), Number(request, "line"), Number(request, "limit")) };

    /// <summary><c>fs/write_text_file</c>: only while the user allows changes.</summary>
    public object? WriteTextFile(JsonElement request)
    {
        var done = tools.WriteText(Path(request), AcpAuthMethod.Text(request, "content"));
        Report?.Invoke(new ChatEvent.Activity(done.TrimEnd('.'), true));
        return null;
    }

    /// <summary><c>terminal/create</c>: a command, only while the user allows commands, asked about first when they said so.</summary>
    public object CreateTerminal(JsonElement request)
    {
        var program = AcpAuthMethod.Text(request, "command") ?? "";
        var arguments = request.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Array
            ? args.EnumerateArray().Select(a => a.GetString() ?? "").ToList()
            : [];
        var environment = request.TryGetProperty("env", out var env) && env.ValueKind == JsonValueKind.Array
            ? env.EnumerateArray().Select(v => KeyValuePair.Create(AcpAuthMethod.Text(v, "name") ?? "", AcpAuthMethod.Text(v, "value") ?? "")).ToList()
            : [];
        var command = tools.StartCommand(program, arguments, AcpAuthMethod.Text(request, "cwd"), environment,
            Number(request, "outputByteLimit"), askedAlready: false, Cancellation);
        Report?.Invoke(new ChatEvent.Activity("Running `" + AgentCommands.CommandLine(program, arguments) + "`", true));

        var id = "term-" + Interlocked.Increment(ref _lastTerminal);
        _terminals[id] = command;
        return new { terminalId = id };
    }

    /// <summary><c>terminal/output</c>: what the command wrote so far, and how it ended if it has.</summary>
    public object TerminalOutput(JsonElement request)
    {
        var command = Terminal(request);
        return new { output = command.Text, truncated = command.Truncated, exitStatus = command.HasExited ? Exit(command) : null };
    }

    /// <summary><c>terminal/wait_for_exit</c>.</summary>
    public async Task<object> WaitForTerminalExitAsync(JsonElement request)
    {
        var command = Terminal(request);
        await command.WaitForExitAsync(Cancellation);
        return Exit(command);
    }

    /// <summary><c>terminal/kill</c>: stops the command, which stays readable until released.</summary>
    public object KillTerminal(JsonElement request)
    {
        Terminal(request).Kill("Stopped: the agent stopped it.");
        return new { };
    }

    /// <summary><c>terminal/release</c>: stops the command if it still runs, and forgets it.</summary>
    public object ReleaseTerminal(JsonElement request)
    {
        if (_terminals.TryRemove(AcpAuthMethod.Text(request, "terminalId") ?? "", out var command))
            command.Dispose();
        return new { };
    }

    /// <summary>
    /// <c>session/request_permission</c>: the agent asks before one of its own tools. Only the user can allow it,
    /// once; without a yes it's rejected (or, with no way to say no, cancelled).
    /// </summary>
    public object RequestPermission(JsonElement request)
    {
        var options = request.TryGetProperty("options", out var o) && o.ValueKind == JsonValueKind.Array ? o.EnumerateArray().ToList() : [];
        var title = request.TryGetProperty("toolCall", out var call) ? AcpAuthMethod.Text(call, "title") : null;
        var allowed = tools.Host?.Allow(title ?? "use one of its tools") == true;

        string? Option(params string[] kinds) => kinds
            .Select(kind => options.FirstOrDefault(option => AcpAuthMethod.Text(option, "kind") == kind))
            .Where(option => option.ValueKind == JsonValueKind.Object)
            .Select(option => AcpAuthMethod.Text(option, "optionId"))
            .FirstOrDefault();

        var chosen = allowed ? Option("allow_once", "allow_always") : Option("reject_once", "reject_always");
        return chosen is null
            ? new { outcome = (object)new { outcome = "cancelled" } }
            : new { outcome = (object)new { outcome = "selected", optionId = chosen } };
    }

    private AgentCommand Terminal(JsonElement request)
        => _terminals.TryGetValue(AcpAuthMethod.Text(request, "terminalId") ?? "", out var command)
            ? command
            : throw new InvalidOperationException("There's no such terminal.");

    private static object Exit(AgentCommand command) => new { exitCode = command.ExitCode, signal = (string?)null };

    private static string Path(JsonElement request) => AcpAuthMethod.Text(request, "path") ?? "";

    private static int? Number(JsonElement request, string name)
        => request.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;
}
