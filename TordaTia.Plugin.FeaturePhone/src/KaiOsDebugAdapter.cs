/*
 * Serves one Debug Adapter Protocol client on a loopback TCP port that the OS picks, and maps its
 * requests onto a GeckoDebuggee obtained from the attach delegate. The constructor starts
 * listening and serving at once: Port tells the client where to connect, and Completion ends with
 * the session. ServeAsync reads one Content-Length framed request at a time and passes it to
 * HandleAsync. HandleAsync dispatches it through RunAsync and answers it. Debuggee events (pauses,
 * output, breakpoint updates, exit) become DAP events, written concurrently with responses through
 * one semaphore-guarded writer that also numbers every message. Frame and variable ids share one
 * counter and two dictionaries under one lock, and both dictionaries are cleared on every resume,
 * step and pause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// Debug Adapter Protocol in front of the device's Gecko actors.
///
/// JSON, framed with Content-Length headers.
/// </summary>
internal sealed class KaiOsDebugAdapter : IAsyncDisposable
{
    public const string AdapterId = "kaios";

    // KaiOS is single-threaded, and the one thread is always 1.
    private const int ThreadId = 1;

    /// <summary>
    /// Bound to loopback only, so only local processes can reach the adapter.
    /// </summary>
    private readonly TcpListener _listener;
    private readonly Func<CancellationToken, Task<GeckoDebuggee>> _attach;
    /// <summary>
    /// Absolute path used as a prefix test: only files under it map to device scripts.
    /// </summary>
    private readonly string _folder;
    private readonly string _name;
    private readonly Task _serving;
    /// <summary>
    /// Cancels the accept and every read; DisposeAsync triggers it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Admits one writer at a time, so a header and its body are never interleaved with another
    /// message.
    /// </summary>
    private readonly SemaphoreSlim _writing = new(1, 1);

    /// <summary>
    /// Null until a client connects; WriteAsync drops any message sent before then.
    /// </summary>
    private Stream? _stream;
    /// <summary>
    /// Null until attach or launch succeeds; the Debuggee property throws while it is null.
    /// </summary>
    private GeckoDebuggee? _debuggee;
    /// <summary>
    /// Only incremented inside the write lock, so wire seq numbers rise in write order.
    /// </summary>
    private int _seq;

    // The pause the adapter last reported, with its exception: what exceptionInfo
    // reads.
    private JsonObject? _lastPause;

    // What the client's ids stand for. DAP's ids mean "until the thread next
    // resumes", so the whole set is dropped then: the actors behind them are gone.
    private readonly object _handlesLock = new();
    /// <summary>
    /// Frame ids and variable references come from the same counter, so an id is in at most one of
    /// these two maps.
    /// </summary>
    private readonly Dictionary<int, GeckoFrame> _frames = new();
    private readonly Dictionary<int, Func<Task<JsonArray>>> _references = new();
    /// <summary>
    /// Forget never resets this, so an id from an earlier pause can't match a new entry; it just
    /// misses and gets the "gone" error.
    /// </summary>
    private int _nextHandle = 1;

    // Breakpoint ids have to stay unique over every file's list.
    private readonly Dictionary<string, List<int>> _breakpointIds = new();
    /// <summary>
    /// Grows across all files and calls: if three breakpoints get 1–3, re-setting the same file
    /// gives 4 onward.
    /// </summary>
    private int _nextBreakpointId = 1;

    /// <summary>
    /// The port is bound and the serving task started before the constructor returns, so Port is
    /// valid immediately.
    /// </summary>
    public KaiOsDebugAdapter(
        Func<CancellationToken, Task<GeckoDebuggee>> attach, string folder, string name)
    {
        _attach = attach;
        _folder = Path.GetFullPath(folder);
        _name = name;

        // Port 0 lets the OS choose a free port; it is read back from LocalEndpoint after Start.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Not awaited: ServeAsync runs until its first await (the accept) and then continues in
        // the background.
        _serving = ServeAsync();
    }

    public int Port { get; }

    public Task Completion => _serving;

    // ---- the wire ----------------------------------------------------------

    private async Task ServeAsync()
    {
        // Only one client is ever accepted; the listener isn't asked again.
        var client = await _listener.AcceptTcpClientAsync(_stop.Token);
        using var connection = client;
        _stream = connection.GetStream();

        // Each request is fully handled before the next is read, so requests never overlap, though
        // event callbacks can run alongside them.
        while (!_stop.Token.IsCancellationRequested && client.Connected)
        {
            var message = await ReadMessageAsync(_stream, _stop.Token);
            // Null means the client closed at a message boundary, or sent a body that isn't a JSON
            // object.
            if (message is null) return;

            if (await HandleAsync(message))
            {
                // disconnect/terminate answers, then goes.
                return;
            }
        }
    }

    /// <summary>
    /// Returns true once the session should end (disconnect or terminate).
    /// </summary>
    private async Task<bool> HandleAsync(JsonObject request)
    {
        // A missing command becomes "", which falls to the default case and gets an error
        // response.
        var command = request["command"]?.GetValue<string>() ?? "";
        var arguments = request["arguments"] as JsonObject ?? new JsonObject();

        // Exceptions of other types aren't caught here; they leave ServeAsync and fault
        // Completion.
        try
        {
            // The response is written before the disconnect flag is acted on, so the client still
            // gets its disconnect answer.
            var (body, disconnect) = await RunAsync(command, arguments);
            await RespondAsync(request, success: true, body);
            return disconnect;
        }
        // A DAP error, not a crash: VS Code marks the one call and the session
        // goes on.
        catch (Exception ex) when (
            ex is RemoteDebuggingException or IOException or TimeoutException
                or InvalidOperationException or KeyNotFoundException
                or NotSupportedException)
        {
            // The exception's message becomes the error text the client shows.
            await RespondAsync(request, success: false, null, ex.Message);
            return false;
        }
    }

    // ---- the commands ------------------------------------------------------

    private async Task<(JsonNode?, bool)> RunAsync(string command, JsonObject arguments)
    {
        switch (command)
        {
            case "initialize":
                // Needs no device, so it works before attach.
                return (Capabilities(), false);

            case "attach":
            case "launch":
                // A launch request tells VS Code to start the process; this
                // package already has one running, so a launch attaches.
                await AttachAsync();
                // AttachAsync has already sent the initialized event, so that event precedes this
                // empty response.
                return (null, false);

            case "setBreakpoints":
                return (await SetBreakpointsAsync(arguments), false);

            case "setExceptionBreakpoints":
                // One switch for both filters: "uncaught" is all exceptions with
                // the caught ones ignored.
                var filters = (arguments["filters"] as JsonArray)?
                    .Select(f => f?.GetValue<string>()).ToList() ?? [];
                // Worked cases: ["uncaught"] gives pause=true, ignoreCaught=true; ["all"] gives
                // pause=true, ignoreCaught=false; [] gives pause=false, ignoreCaught=true.
                await Debuggee.SetExceptionsAsync(
                    pause: filters.Contains("all") || filters.Contains("uncaught"),
                    ignoreCaught: !filters.Contains("all"));
                return (null, false);

            case "configurationDone":
                // Only the legacy thread is paused by the attach; the modern one is already running.
                if (Debuggee.IsPaused) await Debuggee.ResumeAsync();
                return (null, false);

            case "threads":
                // One fixed thread, named by the name passed to the constructor.
                return (new JsonObject
                {
                    ["threads"] = new JsonArray(new JsonObject
                    {
                        ["id"] = ThreadId,
                        ["name"] = _name,
                    }),
                }, false);

            case "stackTrace":
                return (await StackTraceAsync(arguments), false);

            case "scopes":
                return (await ScopesAsync(arguments), false);

            case "variables":
                return (await VariablesAsync(arguments), false);

            case "evaluate":
                return (await EvaluateAsync(arguments), false);

            case "exceptionInfo":
                return (ExceptionInfo(), false);

            case "continue":
            {
                // Handles are dropped before the resume request, so any scopes or variables
                // request after this fails with "gone".
                Forget();
                await Debuggee.ResumeAsync();
                return (new JsonObject
                {
                    ["allThreadsContinued"] = true,
                }, false);
            }

            case "next":
            case "stepIn":
            case "stepOut":
                Forget();
                // Maps DAP's step commands onto the resume kinds passed to ResumeAsync:
                // next→"next", stepIn→"step", stepOut→"finish".
                await Debuggee.ResumeAsync(command switch
                {
                    "next" => "next",
                    "stepIn" => "step",
                    _ => "finish",
                });
                return (null, false);

            case "pause":
                // Pausing an already paused app succeeds with no effect.
                if (!Debuggee.IsPaused) await Debuggee.InterruptAsync();
                return (null, false);

            case "disconnect":
            case "terminate":
                // Before attach there is nothing to detach; either way true ends the session after
                // the response.
                if (_debuggee is not null) await _debuggee.DetachAsync();
                return (null, true);

            default:
                throw new NotSupportedException(
                    $"The KaiOS debugger doesn't support '{command}'.");
        }
    }

    /// <summary>
    /// The InvalidOperationException is one HandleAsync turns into an error response.
    /// </summary>
    private GeckoDebuggee Debuggee =>
        _debuggee ?? throw new InvalidOperationException("The app isn't attached yet.");

    /// <summary>
    /// The filter names here must match the strings setExceptionBreakpoints tests.
    /// </summary>
    private static JsonObject Capabilities() => new()
    {
        ["supportsConfigurationDoneRequest"] = true,
        ["supportsEvaluateForHovers"] = true,
        ["supportsExceptionInfoRequest"] = true,
        ["exceptionBreakpointFilters"] = new JsonArray(
            new JsonObject
            {
                ["filter"] = "uncaught",
                ["label"] = "Uncaught exceptions",
                ["default"] = true,
            },
            new JsonObject
            {
                ["filter"] = "all",
                ["label"] = "All exceptions",
                ["default"] = false,
            }),
    };

    // One attach, and the device's events turned into DAP's.
    private async Task AttachAsync()
    {
        // If the delegate throws, _debuggee keeps its previous value and the error goes back as a
        // failed attach.
        var debuggee = await _attach(_stop.Token);
        _debuggee = debuggee;

        // Fire-and-forget: OnPausedAsync runs concurrently with whatever request is in progress,
        // which is why handles and writes are locked.
        debuggee.Paused += packet => _ = OnPausedAsync(packet);
        debuggee.Output += (category, text) =>
        {
            // The write task isn't awaited; ordering among messages is kept only by the write
            // lock.
            SendEventAsync("output", new JsonObject
            {
                ["category"] = category,
                ["output"] = text,
            });
        };
        debuggee.BreakpointsSet += (url, results) => _ = OnBreakpointsSetAsync(url, results);
        debuggee.Exited += () => SendEventAsync("terminated", new JsonObject());

        // Signals the client to send its configuration (breakpoints, exception filters, then
        // configurationDone).
        await SendEventAsync("initialized");
    }

    // ---- breakpoints -------------------------------------------------------

    private async Task<JsonObject> SetBreakpointsAsync(JsonObject arguments)
    {
        // Only source.path is used; a source given by reference alone fails here.
        var source = arguments["source"]?["path"]?.GetValue<string>()
            ?? throw new InvalidOperationException("setBreakpoints needs a source path.");
        // Only each entry's line is read; columns and conditions are ignored.
        var requested = (arguments["breakpoints"] as JsonArray)
            ?.OfType<JsonObject>().Select(b => b["line"]!.GetValue<int>()).ToList() ?? [];

        // Normalised so the prefix test holds for relative segments; with folder /p/app,
        // /p/app/js/main.js matches but /p/apple/x.js doesn't, since a separator is appended, and
        // case is ignored.
        var path = Path.GetFullPath(source);
        var breakpoints = new JsonArray();

        // Outside the package folder there is no device script to attach to: say
        // so rather than leaving the dot grey.
        if (!path.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var line in requested)
            {
                breakpoints.Add(new JsonObject
                {
                    ["verified"] = false,
                    ["line"] = line,
                    ["message"] = "Not in the app's folder, so not loaded on KaiOS.",
                });
            }
            // These get no ids and nothing is stored, so no later breakpoint events refer to them.
            return new JsonObject { ["breakpoints"] = breakpoints };
        }

        var url = Debuggee.UrlOf(_folder, path);
        // Results come back in order; ids are given out in that same order, which
        // OnBreakpointsSetAsync relies on.
        var results = await Debuggee.SetBreakpointsAsync(url, requested);
        var ids = new List<int>();

        foreach (var (verified, line) in results)
        {
            var id = _nextBreakpointId++;
            ids.Add(id);
            breakpoints.Add(new JsonObject
            {
                ["id"] = id,
                ["verified"] = verified,
                ["line"] = line,
                // KaiOS usually doesn't have the script loaded yet: many of a
                // package's scripts only load when their document asks for them.
                // The client catches up with a breakpoint event (below).
                ["message"] = verified ? null : "Set once KaiOS loads this script.",
            });
        }

        // Locked because OnBreakpointsSetAsync reads this from a debuggee callback; a new call for
        // a URL replaces its old id list.
        lock (_breakpointIds)
        {
            _breakpointIds[url] = ids;
        }
        return new JsonObject { ["breakpoints"] = breakpoints };
    }

    /// <summary>
    /// Pairs results with ids by position; Zip stops at the shorter, so with three ids and two
    /// results only two events go out.
    /// </summary>
    private async Task OnBreakpointsSetAsync(
        string url, IReadOnlyList<(bool Verified, int Line)> results)
    {
        List<int>? ids;
        lock (_breakpointIds) _breakpointIds.TryGetValue(url, out ids);
        // A URL this adapter never set breakpoints for sends nothing.
        if (ids is null) return;

        foreach (var (result, id) in results.Zip(ids))
        {
            // Awaited one by one so the client sees the events in result order.
            await SendEventAsync("breakpoint", new JsonObject
            {
                ["reason"] = "changed",
                ["breakpoint"] = new JsonObject
                {
                    ["id"] = id,
                    ["verified"] = result.Verified,
                    ["line"] = result.Line,
                },
            });
        }
    }

    // ---- a pause -----------------------------------------------------------

    private async Task OnPausedAsync(JsonObject packet)
    {
        // The last pause's handles mean nothing now whatever happens next.
        Forget();
        // Overwritten on every pause, so after a non-exception pause exceptionInfo has no
        // exception to read.
        _lastPause = packet;

        var type = packet["why"]?["type"]?.GetValue<string>();

        // Every unlisted pause type, and a missing one, reports "pause".
        var reason = type switch
        {
            "breakpoint" => "breakpoint",
            "resumeLimit" => "step",
            "exception" => "exception",
            "debuggerStatement" => "pause",
            _ => "pause",
        };

        // There is only one thread, so stopping it stops everything.
        var body = new JsonObject
        {
            ["reason"] = reason,
            ["threadId"] = ThreadId,
            ["allThreadsStopped"] = true,
        };
        if (type == "debuggerStatement")
        {
            body["description"] = "Paused on a debugger statement";
        }
        if (type == "exception")
        {
            // quoteStrings: false is passed here and in ExceptionInfo, so the two describe the same
            // exception value with the same text.
            body["text"] = GeckoValues.Text(packet["why"]?["exception"], quoteStrings: false);
        }

        // Client requests stackTrace next, which hands out fresh frame ids.
        await SendEventAsync("stopped", body);
    }

    /// <summary>
    /// Empties both maps under the lock but leaves the counter running.
    /// </summary>
    private void Forget()
    {
        lock (_handlesLock)
        {
            _frames.Clear();
            _references.Clear();
        }
    }

    /// <summary>
    /// Each stackTrace call gives the same frame a new id.
    /// </summary>
    private int Handle(GeckoFrame frame)
    {
        lock (_handlesLock)
        {
            var id = _nextHandle++;
            _frames[id] = frame;
            return id;
        }
    }

    /// <summary>
    /// Stores a closure, not values: the children are only produced when the client expands the
    /// entry.
    /// </summary>
    private int Reference(Func<Task<JsonArray>> children)
    {
        lock (_handlesLock)
        {
            var id = _nextHandle++;
            _references[id] = children;
            return id;
        }
    }

    /// <summary>
    /// Ids missing after a resume surface as an error response, not a crash.
    /// </summary>
    private GeckoFrame FrameOf(int id)
    {
        lock (_handlesLock)
        {
            if (!_frames.TryGetValue(id, out var frame))
            {
                throw new InvalidOperationException(
                    "That frame is gone: the app has run since.");
            }
            return frame;
        }
    }

    // ---- frames ------------------------------------------------------------

    private async Task<JsonObject> StackTraceAsync(JsonObject arguments)
    {
        // All frames are fetched and then sliced; levels missing or ≤0 means all. With 25 frames,
        // startFrame 20 and levels 20 give 5 frames and totalFrames 25.
        var frames = await Debuggee.FramesAsync();
        var start = arguments["startFrame"]?.GetValue<int>() ?? 0;
        var levels = arguments["levels"]?.GetValue<int>() is > 0 and var n ? n : frames.Count;

        var stack = new JsonArray();
        foreach (var frame in frames.Skip(start).Take(levels))
        {
            // A null path leaves the source with only a name, so the client has no file to open; a
            // null URL shows "(evaluated code)".
            var path = Debuggee.PathOf(_folder, frame.Url);
            var source = path is null
                ? new JsonObject
                {
                    ["name"] = frame.Url ?? "(evaluated code)",
                }
                : new JsonObject
                {
                    ["name"] = Path.GetFileName(path),
                    ["path"] = path,
                };

            stack.Add(new JsonObject
            {
                ["id"] = Handle(frame),
                ["name"] = frame.Name,
                ["source"] = source,
                ["line"] = frame.Line,
                ["column"] = frame.Column,
            });
        }

        return new JsonObject { ["stackFrames"] = stack, ["totalFrames"] = frames.Count };
    }

    // ---- variables ---------------------------------------------------------

    private async Task<JsonObject> ScopesAsync(JsonObject arguments)
    {
        // A stale or unknown frame id throws from FrameOf.
        var frame = FrameOf(arguments["frameId"]!.GetValue<int>());
        var environment = await Debuggee.EnvironmentAsync(frame);

        var scopes = new JsonArray();
        // Only the first non-object node is "Local"; e.g. function→block→function→object yields
        // Local, Block, Closure, Global.
        var first = true;

        // Innermost scope first, out to the globals: those are thousands of
        // properties deep, so that scope is marked expensive.
        for (var node = environment; node is not null; node = node["parent"] as JsonObject)
        {
            var type = node["type"]?.GetValue<string>();

            // Object nodes never clear `first`, and one without an actor adds no scope.
            if (type == "object")
            {
                var scopeObject = node["object"];
                if (GeckoValues.Actor(scopeObject) is { } actor)
                {
                    scopes.Add(new JsonObject
                    {
                        ["name"] = "Global",
                        ["variablesReference"] = Reference(() => PropertiesAsync(actor)),
                        ["expensive"] = true,
                    });
                }
                continue;
            }

            var bindings = node["bindings"] as JsonObject;
            var name = first ? "Local" : type == "block" ? "Block" : "Closure";
            first = false;

            // A copy of the bindings, read when the client expands the scope.
            var captured = bindings?.DeepClone() as JsonObject;
            // The bindings are already in the environment reply, so expanding these scopes needs
            // no device request.
            scopes.Add(new JsonObject
            {
                ["name"] = name,
                ["variablesReference"] = Reference(
                    () => Task.FromResult(Bindings(captured))),
                ["expensive"] = false,
            });
        }

        return new JsonObject { ["scopes"] = scopes };
    }

    /// <summary>
    /// Parameters come first, then the other variables, matching the order the client lists them.
    /// </summary>
    private JsonArray Bindings(JsonObject? bindings)
    {
        var variables = new JsonArray();

        // The parameters before the other variables.
        var arguments = bindings?["arguments"] as JsonArray ?? [];
        // Each entry is an object mapping one parameter name to its descriptor.
        foreach (var entry in arguments.OfType<JsonObject>())
        {
            foreach (var (name, descriptor) in entry)
            {
                variables.Add(Variable(
                    name, (descriptor as JsonObject)?["value"]));
            }
        }

        var variablesObject = bindings?["variables"] as JsonObject ?? new JsonObject();
        foreach (var (name, descriptor) in variablesObject)
        {
            var value = (descriptor as JsonObject)?["value"];

            // An `arguments` binding KaiOS reports as missing is left out.
            if (name == "arguments" && value?["missingArguments"] is not null)
            {
                continue;
            }

            variables.Add(Variable(name, value));
        }

        return variables;
    }

    /// <summary>
    /// One device request per expansion; every child with an actor gets its own new reference.
    /// </summary>
    private async Task<JsonArray> PropertiesAsync(string actor)
    {
        var variables = new JsonArray();
        foreach (var (name, value) in await Debuggee.PropertiesAsync(actor))
        {
            variables.Add(Variable(name, value));
        }
        return variables;
    }

    /// <summary>
    /// Text and type come from GeckoValues; a missing value is passed through as null.
    /// </summary>
    private JsonObject Variable(string name, JsonNode? value)
    {
        var actor = GeckoValues.Actor(value);
        return new JsonObject
        {
            ["name"] = name,
            ["value"] = GeckoValues.Text(value),
            ["type"] = GeckoValues.Type(value),

            // Only a value with an actor has properties: the rest get no id, and
            // the client draws them as leaves.
            ["variablesReference"] = actor is null ? 0 : Reference(() => PropertiesAsync(actor)),
        };
    }

    /// <summary>
    /// The lookup holds the lock, but the closure runs outside it since it may await the device.
    /// </summary>
    private async Task<JsonObject> VariablesAsync(JsonObject arguments)
    {
        var id = arguments["variablesReference"]!.GetValue<int>();
        Func<Task<JsonArray>>? children;
        lock (_handlesLock) _references.TryGetValue(id, out children);
        if (children is null)
        {
            throw new InvalidOperationException(
                "Those values are gone: the app has run since.");
        }

        return new JsonObject { ["variables"] = await children() };
    }

    // ---- evaluate ----------------------------------------------------------

    // Hovers, the watch panel, and the debug console all come through here, so
    // every failure has to answer with an error rather than kill the attach.
    private async Task<JsonObject> EvaluateAsync(JsonObject arguments)
    {
        // A missing expression is sent as "".
        var expression = arguments["expression"]?.GetValue<string>() ?? "";
        var frameId = arguments["frameId"]?.GetValue<int>();
        // Only a frame the adapter handed out, and the thread's current frame
        // otherwise.
        var frame = frameId is null ? null : FrameOf(frameId.Value).Actor;
        // With no frame id, null lets the debuggee pick the frame.
        var value = await Debuggee.EvaluateAsync(expression, frame);

        var body = new JsonObject
        {
            ["result"] = GeckoValues.Text(value),
            ["type"] = GeckoValues.Type(value),
            // Expandable values are fetched later by reference: every evaluate
            // would otherwise pull an object the client may never open.
            ["variablesReference"] = GeckoValues.Actor(value) is { } actor
                ? Reference(() => PropertiesAsync(actor))
                : 0,
        };
        return body;
    }

    // ---- exceptionInfo -----------------------------------------------------

    private JsonObject ExceptionInfo()
    {
        // Null when no pause has happened yet or the last one wasn't an exception.
        var exception = _lastPause?["why"]?["exception"];
        var text = GeckoValues.Text(exception, quoteStrings: false);

        // Gecko's text is "Type: message".
        var separator = text.IndexOf(':');
        // "TypeError: x is undefined" gives exceptionId "TypeError"; text without a colon, or
        // starting with one, falls back to the value's type, then "Error".
        return new JsonObject
        {
            ["exceptionId"] = separator > 0 ? text[..separator] : GeckoValues.Type(exception) ?? "Error",
            ["description"] = text,
            ["breakMode"] = "always",
        };
    }

    // ---- wire --------------------------------------------------------------

    private static async Task<JsonObject?> ReadMessageAsync(
        Stream stream, CancellationToken cancellationToken)
    {
        // -1 marks "not seen"; headers run until the blank line, other headers are ignored, and a
        // repeated Content-Length keeps the last.
        var length = -1;
        while (true)
        {
            var line = await ReadLineAsync(stream, cancellationToken);
            if (line is null) return null;
            if (line.Length == 0) break;

            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            {
                // A non-numeric length throws FormatException here, outside HandleAsync's catch,
                // so it ends the session.
                length = int.Parse(line["Content-Length:".Length..].Trim());
            }
        }

        if (length < 0)
        {
            throw new IOException("A DAP message without a Content-Length.");
        }

        var body = new byte[length];
        // Throws EndOfStreamException if the client closes mid-body.
        await stream.ReadExactlyAsync(body, cancellationToken);
        // A body that is valid JSON but not an object yields null, which ServeAsync treats as the
        // end.
        return JsonNode.Parse(body) as JsonObject;
    }

    // Byte at a time: the stream is left where the next header begins, which a
    // buffered reader cannot promise.
    private static async Task<string?> ReadLineAsync(
        Stream stream, CancellationToken cancellationToken)
    {
        // Header bytes gather here until a newline, read one byte at a time.
        var bytes = new List<byte>();
        var one = new byte[1];

        while (true)
        {
            var read = await stream.ReadAsync(one, cancellationToken);
            if (read == 0)
            {
                // No bytes before EOF is a clean close; EOF partway through a line is an error.
                if (bytes.Count == 0) return null;
                throw new IOException("The DAP connection closed mid-header.");
            }
            if (one[0] == '\n')
            {
                // The trailing CR is trimmed, so "Content-Length: 10\r\n" gives "Content-Length:
                // 10" and "\r\n" gives "", the header terminator.
                return Encoding.ASCII.GetString([.. bytes]).TrimEnd('\r');
            }
            bytes.Add(one[0]);
        }
    }

    /// <summary>
    /// seq and command are cloned because a JsonNode already in the request can't be given a second
    /// parent.
    /// </summary>
    private Task RespondAsync(
        JsonObject request, bool success, JsonNode? body, string? message = null)
    {
        var response = new JsonObject
        {
            ["type"] = "response",
            ["request_seq"] = request["seq"]?.DeepClone(),
            ["command"] = request["command"]?.DeepClone(),
            ["success"] = success,
            ["message"] = message,
            ["body"] = body ?? new JsonObject(),
        };
        return WriteAsync(response);
    }

    /// <summary>
    /// A null body is sent as {} so every event carries a body object.
    /// </summary>
    private Task SendEventAsync(string name, JsonObject? body = null)
    {
        var message = new JsonObject
        {
            ["type"] = "event",
            ["event"] = name,
            ["body"] = body ?? new JsonObject(),
        };
        return WriteAsync(message);
    }

    // A command's response and a pause's event can both be written while the
    // other is mid-write: the lock has to span the whole of the message.
    private async Task WriteAsync(JsonObject message)
    {
        // Before a client connects there is nowhere to write, so e.g. an early TerminateAsync is
        // silently lost.
        var stream = _stream;
        if (stream is null) return;

        // seq is assigned inside the lock, so wire order and seq order agree.
        await _writing.WaitAsync();
        try
        {
            message["seq"] = ++_seq;
            var json = Encoding.UTF8.GetBytes(message.ToJsonString());

            // Content-Length counts UTF-8 bytes, not characters: "é" adds 2.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"Content-Length: {json.Length}\r\n\r\n"));
            await stream.WriteAsync(json);
            await stream.FlushAsync();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The client going away mid-write: the loop notices the disconnect.
        }
        finally
        {
            // Released even on a swallowed write error, so later writers aren't blocked.
            _writing.Release();
        }
    }

    // Tells the client the app has exited.
    public Task TerminateAsync() => SendEventAsync("terminated");

    /// <summary>
    /// Cancels, stops the listener, waits up to five seconds for serving to end, then disposes the
    /// debuggee whatever happened.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _listener.Stop();

        // Other exceptions from the serving task still propagate, after the debuggee is disposed.
        try { await _serving.WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException) { }
        finally
        {
            var debuggee = _debuggee;
            if (debuggee is not null) await debuggee.DisposeAsync();
        }
    }
}
