using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using StreamJsonRpc;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// One running ACP agent program and the JSON-RPC spoken with it over its standard input and output, one message a
/// line. What the program asks of the editor goes to the <see cref="AcpClient"/>; what it writes to its standard error
/// is kept, to show when it stops.
/// </summary>
internal sealed class AcpConnection : IAsyncDisposable
{
    /// <summary>How much of its standard error is kept, the end of it.</summary>
    private const int MaxErrors = 4000;

    /// <summary>The requests a program may make and which of the client's methods answers each: the helpers (files and
    /// terminals), and the questions for the user.</summary>
    private static readonly (string Method, string Handler, bool Helper)[] Requests =
    [
        ("fs/read_text_file", nameof(AcpClient.ReadTextFile), true),
        ("fs/write_text_file", nameof(AcpClient.WriteTextFile), true),
        ("terminal/create", nameof(AcpClient.CreateTerminal), true),
        ("terminal/output", nameof(AcpClient.TerminalOutput), true),
        ("terminal/wait_for_exit", nameof(AcpClient.WaitForTerminalExitAsync), true),
        ("terminal/kill", nameof(AcpClient.KillTerminal), true),
        ("terminal/release", nameof(AcpClient.ReleaseTerminal), true),
        ("session/request_permission", nameof(AcpClient.RequestPermission), false),
    ];

    private readonly Process _process;
    private readonly AcpClient _client;
    private readonly JsonRpc _rpc;
    private readonly StringBuilder _errors = new();
    private int _disposed;

    /// <summary>What the program asks is handled one message at a time, in the order it was sent.</summary>
    private readonly Microsoft.VisualStudio.Threading.NonConcurrentSynchronizationContext _incoming = new(sticky: false);

    public AcpConnection(Process process, AcpClient client)
    {
        _process = process;
        _client = client;
        _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(process.StandardInput.BaseStream, process.StandardOutput.BaseStream, new SystemTextJsonFormatter()))
        {
            SynchronizationContext = _incoming,
        };
        Completion = process.WaitForExitAsync();
        _ = Task.Run(ReadErrorsAsync);
    }

    /// <summary>Completes when the program has exited.</summary>
    public Task Completion { get; }

    /// <summary>The end of what the program wrote to its standard error.</summary>
    public string Errors
    {
        get { lock (_errors) return _errors.ToString().Trim(); }
    }

    /// <summary>
    /// Starts listening, then introduces the editor: with <paramref name="helperTools"/> it serves the program's file
    /// and terminal requests, with <paramref name="answerInput"/> its questions for the user. Says what the program
    /// answered about itself.
    /// </summary>
    public async Task<AcpStatus> InitializeAsync(bool helperTools, bool answerInput, CancellationToken cancellationToken)
    {
        Add("session/update", nameof(AcpClient.Update));
        foreach (var (method, handler, helper) in Requests)
            if (helper ? helperTools : answerInput)
                Add(method, handler);
        _rpc.StartListening();

        var result = await RequestAsync("initialize", new
        {
            protocolVersion = 1,
            clientCapabilities = new
            {
                fs = new { readTextFile = helperTools, writeTextFile = helperTools },
                terminal = helperTools,
            },
            clientInfo = new { name = "tordatia-studio", title = "TordaTia Studio", version = "1" },
        }, cancellationToken);

        var methods = result.TryGetProperty("authMethods", out var auth) && auth.ValueKind == JsonValueKind.Array
            ? auth.EnumerateArray().Select(AcpAuthMethod.Read).ToList()
            : [];
        return new AcpStatus(
            Property(result, "agentInfo") is { } info ? AcpAuthMethod.Text(info, "name") : null,
            methods,
            Property(result, "_meta") is { } meta && Property(meta, "SignedIn") is { ValueKind: JsonValueKind.True },
            Property(result, "agentCapabilities") is { } capabilities && Property(capabilities, "mcpCapabilities") is { } mcp
                && Property(mcp, "http") is { ValueKind: JsonValueKind.True });
    }

    /// <summary>One request and its result, once what the program sent before the result has been handled (the
    /// answer's last words come before the end of the turn). A cancelled request is no longer waited for; the program
    /// isn't told, as ACP has no such message: a turn is stopped with <c>session/cancel</c>.</summary>
    public async Task<JsonElement> RequestAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        var result = await _rpc.InvokeWithParameterObjectAsync<JsonElement>(method, parameters, CancellationToken.None).WaitAsync(cancellationToken);
        var handled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _incoming.Post(_ => handled.SetResult(), null);
        await handled.Task.WaitAsync(cancellationToken);
        return result;
    }

    /// <summary>One notification, which has no answer.</summary>
    public Task NotifyAsync(string method, object? parameters) => _rpc.NotifyWithParameterObjectAsync(method, parameters);

    /// <summary>Ends the conversation and the program, with whatever it started.</summary>
    public async ValueTask DisposeAsync()
    {
        // A stop that timed out may have ended it already.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;
        _rpc.Dispose();
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        try { await Completion.WaitAsync(TimeSpan.FromSeconds(5)); } catch (TimeoutException) { }
        _process.Dispose();
    }

    private void Add(string method, string handler)
        => _rpc.AddLocalRpcMethod(typeof(AcpClient).GetMethod(handler, BindingFlags.Public | BindingFlags.Instance)!, _client,
            new JsonRpcMethodAttribute(method) { UseSingleObjectParameterDeserialization = true });

    private static JsonElement? Property(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : null;

    private async Task ReadErrorsAsync()
    {
        try
        {
            while (await _process.StandardError.ReadLineAsync() is { } line)
                lock (_errors)
                {
                    _errors.AppendLine(line);
                    if (_errors.Length > MaxErrors) _errors.Remove(0, _errors.Length - MaxErrors);
                }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }
}
