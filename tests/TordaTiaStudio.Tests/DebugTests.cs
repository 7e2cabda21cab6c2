/*
 * Tests DebugService's Debug Adapter Protocol sessions against three adapters: FakeAdapter, which
 * scripts replies on a loopback socket, a port nobody listens on, and a real lldb adapter with a
 * gcc-built program when both are on PATH. Create builds a DebugService together with its build,
 * output, document and breakpoint services around the stub Shell. A session first configures the
 * adapter (breakpoints, exception filters), then reports a stop, then serves frames, scopes,
 * variables and evaluations, and ends when the adapter terminates. Session state changes on the
 * Avalonia UI thread, so Until pumps the dispatcher while it polls.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Debugging;
using Xunit;

namespace TordaTia.Studio.Tests;

public sealed class DebugTests
{
    /// <summary>
    /// A shell stub: statuses are collected for assertions, and both dialogs answer null without
    /// showing anything.
    /// </summary>
    internal sealed class Shell : IShell
    {
        public Window MainWindow { get; } = new();
        public List<string> Statuses { get; } = [];
        public void SetStatus(string text) => Statuses.Add(text);
        public Task<string?> ShowMessageAsync(string title, string message, params string[] buttons) => Task.FromResult<string?>(null);
        public Task<string?> PromptAsync(string title, string label, string initialValue = "") => Task.FromResult<string?>(null);
    }

    /// <summary>
    /// A debug adapter played by the test on a socket: it answers the requests a session makes, stops at the
    /// first breakpoint once configured, and keeps what it was sent.
    /// </summary>
    private sealed class FakeAdapter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; Port reads it back after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Set once the single client connects; SendAsync relies on it, and it is only called from
        /// the serve loop after that point.
        /// </summary>
        private Stream? _stream;
        /// <summary>
        /// The adapter's own message counter, raised before each send, so its first message has seq
        /// 1.
        /// </summary>
        private int _seq;
        public string Program = "";
        public List<JsonNode> Breakpoints { get; } = [];
        public List<string> ExceptionFilters { get; } = [];
        public List<string> Commands { get; } = [];

        public FakeAdapter()
        {
            _listener.Start();
            // Serves on a background task; only one client connection is ever accepted.
            _ = Task.Run(ServeAsync);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private async Task ServeAsync()
        {
            using var client = await _listener.AcceptTcpClientAsync();
            _stream = client.GetStream();
            // ReadAsync returns null when the client closes the stream, which ends the loop and
            // disposes the client.
            while (await ReadAsync(_stream) is { } message)
            {
                var command = (string)message["command"]!;
                var seq = (int)message["seq"]!;
                var arguments = message["arguments"];
                // Every request is recorded in arrival order, whatever its command.
                Commands.Add(command);
                switch (command)
                {
                    case "initialize":
                        // The capabilities offer two exception filters and mark only "uncaught" as
                        // default; the initialized event that follows tells the client to send its
                        // configuration.
                        await RespondAsync(seq, command, new JsonObject
                        {
                            ["supportsConfigurationDoneRequest"] = true,
                            ["supportsConditionalBreakpoints"] = true,
                            ["exceptionBreakpointFilters"] = new JsonArray(
                                new JsonObject { ["filter"] = "raised", ["label"] = "Raised Exceptions" },
                                new JsonObject { ["filter"] = "uncaught", ["label"] = "Uncaught Exceptions", ["default"] = true }),
                        });
                        await EventAsync("initialized", null);
                        break;
                    case "launch":
                        Program = (string)arguments!["program"]!;
                        await RespondAsync(seq, command, null);
                        break;
                    case "setBreakpoints":
                        // The arguments are deep-cloned so the recorded copy is independent of the
                        // request node.
                        Breakpoints.Add(arguments!.DeepClone());
                        // The first breakpoint binds one line further down, as compilers often do.
                        var lines = arguments["breakpoints"]!.AsArray().Select((b, i) => (int)b!["line"]! + (i == 0 ? 1 : 0));
                        await RespondAsync(seq, command, new JsonObject
                        {
                            ["breakpoints"] = new JsonArray([.. lines.Select(l => new JsonObject { ["verified"] = true, ["line"] = l })]),
                        });
                        break;
                    case "setExceptionBreakpoints":
                        ExceptionFilters.Clear();
                        ExceptionFilters.AddRange(arguments!["filters"]!.AsArray().Select(f => (string)f!));
                        await RespondAsync(seq, command, null);
                        break;
                    case "configurationDone":
                        await RespondAsync(seq, command, null);
                        // The stop comes only after configurationDone is answered, with some
                        // program output before it and thread 7 as the stopped thread.
                        await EventAsync("output", new JsonObject { ["category"] = "stdout", ["output"] = "hello\n" });
                        await EventAsync("stopped", new JsonObject { ["reason"] = "breakpoint", ["threadId"] = 7 });
                        break;
                    case "stackTrace":
                        await RespondAsync(seq, command, new JsonObject
                        {
                            ["stackFrames"] = new JsonArray(
                                new JsonObject { ["id"] = 1000, ["name"] = "crt_start", ["line"] = 0, ["column"] = 0, ["presentationHint"] = "subtle" },
                                new JsonObject
                                {
                                    ["id"] = 1001, ["name"] = "main", ["line"] = 4, ["column"] = 5,
                                    ["source"] = new JsonObject { ["name"] = "prog.c", ["path"] = "/nowhere/prog.c" },
                                }),
                        });
                        break;
                    case "scopes":
                        // The Locals reference is derived from the frame, so frame 1001 gives
                        // 1002; Registers always has reference 9 and is marked expensive.
                        await RespondAsync(seq, command, new JsonObject
                        {
                            ["scopes"] = new JsonArray(
                                new JsonObject { ["name"] = "Locals", ["variablesReference"] = (int)arguments!["frameId"]! + 1 },
                                new JsonObject { ["name"] = "Registers", ["variablesReference"] = 9, ["expensive"] = true }),
                        });
                        break;
                    case "variables":
                        // The same two variables are returned for any reference; point has
                        // reference 5, and count has 0.
                        await RespondAsync(seq, command, new JsonObject
                        {
                            ["variables"] = new JsonArray(
                                new JsonObject { ["name"] = "count", ["value"] = "42", ["type"] = "int", ["variablesReference"] = 0, ["evaluateName"] = "count" },
                                new JsonObject { ["name"] = "point", ["value"] = "{x=1, y=2}", ["variablesReference"] = 5 }),
                        });
                        break;
                    case "evaluate":
                        // Only "count * 2" evaluates, to 84; any other expression gets a failed
                        // response with a message and no body.
                        if ((string)arguments!["expression"]! == "count * 2")
                            await RespondAsync(seq, command, new JsonObject { ["result"] = "84", ["type"] = "int", ["variablesReference"] = 0 });
                        else
                            await SendAsync(new JsonObject { ["seq"] = ++_seq, ["type"] = "response", ["request_seq"] = seq, ["command"] = command, ["success"] = false, ["message"] = "no such name" });
                        break;
                    case "continue":
                        // Continuing runs to the end: the response is followed by exited with code
                        // 0 and then terminated.
                        await RespondAsync(seq, command, null);
                        await EventAsync("exited", new JsonObject { ["exitCode"] = 0 });
                        await EventAsync("terminated", null);
                        break;
                    default:
                        // Any other command gets an empty successful response.
                        await RespondAsync(seq, command, null);
                        break;
                }
            }
        }

        /// <summary>
        /// Responses echo the request's seq as request_seq, along with its command.
        /// </summary>
        private Task RespondAsync(int requestSeq, string command, JsonObject? body) => SendAsync(new JsonObject
        {
            ["seq"] = ++_seq, ["type"] = "response", ["request_seq"] = requestSeq, ["command"] = command, ["success"] = true, ["body"] = body,
        });

        private Task EventAsync(string name, JsonObject? body) =>
            SendAsync(new JsonObject { ["seq"] = ++_seq, ["type"] = "event", ["event"] = name, ["body"] = body });

        private async Task SendAsync(JsonObject message)
        {
            // DAP framing: an ASCII Content-Length header holding the byte length of the UTF-8
            // body, a blank line, then the body.
            var body = Encoding.UTF8.GetBytes(message.ToJsonString());
            await _stream!.WriteAsync(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
            await _stream.WriteAsync(body);
        }

        private static async Task<JsonNode?> ReadAsync(Stream stream)
        {
            // The header is read one byte at a time so that no byte of the body is consumed; if
            // the stream ends first, null is returned.
            var header = new StringBuilder();
            var one = new byte[1];
            while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(one) == 0) return null;
                header.Append((char)one[0]);
            }
            // The header is expected to hold a single Content-Length field, so the text after the
            // colon is the length.
            var length = int.Parse(header.ToString().Split(':')[1].Trim());
            var body = new byte[length];
            // ReadExactlyAsync throws if the stream ends before the whole body arrives.
            await stream.ReadExactlyAsync(body);
            return JsonNode.Parse(body);
        }

        /// <summary>
        /// Only the listener is stopped; the accepted client is disposed by ServeAsync's using.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// Every call gets a fresh temporary settings folder, so breakpoints and exception filter
    /// choices from one test don't reach another; the BreakpointStore shares those settings with
    /// the DebugService it is returned with.
    /// </summary>
    private static (DebugService Debug, BreakpointStore Breakpoints) Create(Shell shell)
    {
        var settings = new SettingsStore(Directory.CreateTempSubdirectory("studio-debug").FullName);
        var commands = new CommandRegistry();
        var documents = new DocumentService(new DockHost(commands), new LanguageRegistry(), new SyntaxHighlighting(), shell, settings);
        var output = new OutputService(((IShell)shell).Ui.Thread);
        var projects = new ProjectService(new ProjectSystemRegistry(), null);
        var build = new BuildService(new BuildProviderRegistry(), output, new Workspace(), documents, shell, commands,
            new BuildProblems(), new BuildTargets(projects, settings));
        var breakpoints = new BreakpointStore(settings);
        return (new DebugService(new DebugProviderRegistry(), build, output, documents, shell, settings, breakpoints), breakpoints);
    }

    /// <summary>Waits for a condition the session reaches on the UI thread, letting the UI thread run meanwhile.</summary>
    private static async Task Until(Func<bool> condition)
    {
        // The condition has 10 seconds; RunJobs runs the work queued on the UI dispatcher, and the
        // 20 ms delay lets socket and process I/O progress between checks.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    [AvaloniaFact]
    public async Task SessionStopsAtABreakpointAndReadsTheFrame()
    {
        var shell = new Shell();
        var (debug, breakpoints) = Create(shell);
        var folder = Directory.CreateTempSubdirectory("studio-debug-folder").FullName;
        var source = "/nowhere/prog.c";
        // The breakpoint store gets a root folder, and its breakpoints live under /nowhere,
        // outside it.
        breakpoints.SetRoot(folder);
        breakpoints.Toggle(source, 3);
        breakpoints.Toggle(source, 9);
        var conditional = breakpoints.At(source, 9)!;
        conditional.Condition = "  count > 1 ";
        breakpoints.Update(source, conditional);
        var paused = 0;
        debug.Paused += () => paused++;

        using var adapter = new FakeAdapter();
        var ended = false;
        // The launch factory names the adapter connection, the adapter type "lldb" (the key under
        // which exception filters are kept), and the launch arguments, whose "program" the fake
        // records.
        var start = debug.StartAsync("prog", (pane, cancellationToken) => Task.FromResult<DebugLaunch?>(
            new DebugLaunch(DebugAdapter.Socket("127.0.0.1", adapter.Port), "lldb", new JsonObject { ["program"] = "/nowhere/prog" })
            {
                // Ended is called when the session ends; the test checks the flag after
                // continuing.
                Ended = () => { ended = true; return Task.CompletedTask; },
            }));
        // Waits for both the start to finish and the first stop; awaiting start afterwards
        // rethrows anything it failed with.
        await Until(() => start.IsCompleted && paused == 1);
        await start;

        // Configured before it ran: the breakpoints (the condition trimmed), the default exception filter.
        Assert.Equal("/nowhere/prog", adapter.Program);
        // Both breakpoints of the one source file go in a single setBreakpoints request.
        var sent = Assert.Single(adapter.Breakpoints);
        Assert.Equal([3, 9], sent["breakpoints"]!.AsArray().Select(b => (int)b!["line"]!));
        Assert.Equal("count > 1", (string)sent["breakpoints"]![1]!["condition"]!);
        // Only the default filter is sent, while both filters the adapter offered are remembered
        // under "lldb".
        Assert.Equal(["uncaught"], adapter.ExceptionFilters);
        Assert.Equal(2, debug.KnownExceptionFilters["lldb"].Count);
        Assert.Equal(["uncaught"], debug.ExceptionFiltersFor("lldb"));
        // The breakpoint the adapter bound one line down moved there.
        await Until(() => breakpoints.Contains(source, 4));
        Assert.False(breakpoints.Contains(source, 3));

        // The stop: the frames, the one with source selected, its variables and evaluations.
        Assert.Equal(1, paused);
        Assert.Equal(1, debug.PauseCount);
        Assert.False(debug.IsRunning);
        // The subtle frame without source is listed but not selected; the selection goes to the
        // second frame, main.
        Assert.Equal(["crt_start", "main"], debug.Frames.Select(f => f.Name));
        Assert.True(debug.Frames[0].IsSubtle);
        Assert.Equal(1, debug.SelectedFrame);
        Assert.Equal((source, 4), (debug.Frames[1].Path, debug.Frames[1].Line));
        var scopes = await debug.GetScopesAsync();
        Assert.Equal(["Locals", "Registers"], scopes.Select(s => s.Name));
        // 1002 is the fake's frameId 1001 + 1, which shows the scopes were asked for the selected
        // frame.
        Assert.Equal(1002, scopes[0].Reference);
        Assert.True(scopes[1].IsExpensive);
        var locals = await debug.GetVariablesAsync(scopes[0].Reference);
        // DebugVariable compares by value: name, value, type, reference and evaluate name.
        Assert.Equal(new DebugVariable("count", "42", "int", 0, "count"), locals[0]);
        Assert.Equal(5, locals[1].Reference);
        Assert.Equal("84", (await debug.EvaluateAsync("count * 2", "watch")).Value);
        // A failed evaluation returns a result with IsError set and the adapter's message as its
        // value; no exception is thrown.
        var missing = await debug.EvaluateAsync("nope", "repl");
        Assert.True(missing.IsError);
        Assert.Equal("no such name", missing.Value);

        // Choosing other exception filters reaches the running adapter.
        await debug.SetExceptionFiltersAsync("lldb", ["raised", "uncaught"]);
        Assert.Equal(["raised", "uncaught"], adapter.ExceptionFilters);

        // Continuing runs the program to its end, which ends the session.
        await debug.ContinueAsync();
        await Until(() => !debug.IsActive);
        Assert.Contains("continue", adapter.Commands);
        Assert.True(ended);
        Assert.Empty(debug.Frames);
        Assert.False(debug.IsPaused);
    }

    [AvaloniaFact]
    public async Task AnAdapterThatCantBeReachedEndsTheSession()
    {
        var shell = new Shell();
        var (debug, _) = Create(shell);
        // Binding to port 0 and stopping right away yields a port that nothing listens on, so the
        // connection fails.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var free = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();

        var start = debug.StartAsync("prog", (pane, cancellationToken) => Task.FromResult<DebugLaunch?>(
            new DebugLaunch(DebugAdapter.Socket("127.0.0.1", free), "lldb", new JsonObject())));
        await Until(() => start.IsCompleted);
        Assert.False(debug.IsActive);
        // A failed start ends the session and shows this exact status.
        Assert.Contains("Debug: couldn't start", shell.Statuses);

        // A provider with nothing to debug ends the session quietly.
        await debug.StartAsync("prog", (pane, cancellationToken) => Task.FromResult<DebugLaunch?>(null));
        Assert.False(debug.IsActive);
    }

    /// <summary>
    /// Returns the first directory on PATH holding a file of that exact name, or null; an unset
    /// PATH counts as empty.
    /// </summary>
    private static string? OnPath(string name) => (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator).Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);

    [AvaloniaFact]
    public async Task SessionWithLldb()
    {
        // Debian's lldb-14 ships the adapter under its old name.
        var lldb = OnPath("lldb-vscode-14") ?? OnPath("lldb-dap");
        // gcc builds the program that the real adapter debugs.
        var gcc = OnPath("gcc");
        // Without both tools the test is reported as skipped, not failed.
        Assert.SkipWhen(lldb is null || gcc is null, "lldb-vscode-14 (Debian lldb-14) and gcc are needed");
        var folder = Path.GetFullPath(Directory.CreateTempSubdirectory("studio-lldb").FullName);
        var source = Path.Combine(folder, "prog.c");
        File.WriteAllText(source, "int main(void) {\n    int count = 41;\n    count++;\n    return count - 42;\n}\n");
        var program = Path.Combine(folder, "prog");
        using (var compile = System.Diagnostics.Process.Start(gcc!, ["-g", "-O0", "-o", program, source]))
            await compile.WaitForExitAsync();

        var shell = new Shell();
        var (debug, breakpoints) = Create(shell);
        breakpoints.SetRoot(folder);
        breakpoints.Toggle(source, 4);
        var paused = 0;
        debug.Paused += () => paused++;
        var start = debug.StartAsync("prog", (pane, cancellationToken) => Task.FromResult<DebugLaunch?>(
            new DebugLaunch(DebugAdapter.Process(lldb!, []), "lldb", new JsonObject { ["program"] = program, ["cwd"] = folder })));
        await Until(() => start.IsCompleted && paused == 1);

        var frame = debug.Frames[debug.SelectedFrame];
        Assert.Equal(("main", source, 4), (frame.Name, frame.Path, frame.Line));
        var locals = await debug.GetVariablesAsync((await debug.GetScopesAsync())[0].Reference);
        Assert.Equal("42", locals.Single(v => v.Name == "count").Value);
        Assert.Equal("84", (await debug.EvaluateAsync("count * 2", "watch")).Value);

        // The program returns 0 after continuing, which ends the session.
        await debug.ContinueAsync();
        await Until(() => !debug.IsActive);
    }
}
