/*
 * Attaches to an app already running on the simulator and turns breakpoint, stepping, stack,
 * variable and evaluation requests into the legacy or modern protocol's packets. AttachAsync must
 * come first. It finds the app's console and thread actors, records the sources that already exist
 * and starts the console listeners. After that, OnEvent handles the connection's events: it tracks
 * the paused flag, records new sources, installs breakpoints that were waiting on those sources
 * and forwards console output. Breakpoint changes are serialized by one semaphore, and for the
 * legacy protocol they run inside an interrupt/resume pair.
 */
using System.Text.Json.Nodes;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// One of the simulator's running apps, already attached. Wraps the Firefox
/// debugger's two protocols behind one interface. KaiOS 2.5 takes its exception
/// settings with each resume, and only changes breakpoints while the thread is
/// paused. KaiOS 3.0 is reconfigured for exceptions, and it places breakpoints
/// at the positions the source can break at. The old one places them at the line
/// the caller asked for.
/// </summary>
internal sealed class GeckoDebuggee : IAsyncDisposable
{
    private readonly GeckoConnection _connection;
    /// <summary>
    /// Maps a source URL to its source actor, and _sourceUrls maps the other way. Both are guarded
    /// by locking _sourceActors, because AddSource runs from OnEvent as well as from AttachAsync.
    /// </summary>
    private readonly Dictionary<string, string> _sourceActors = [];
    private readonly Dictionary<string, string> _sourceUrls = [];
    /// <summary>
    /// The lines last asked for, per URL. They are kept even when the source isn't known yet, so
    /// that ApplyWantedAsync can install them when newSource arrives.
    /// </summary>
    private readonly Dictionary<string, List<int>> _wanted = [];
    /// <summary>
    /// A URL present here counts as installed. ApplyWantedAsync skips such URLs, and ClearAsync
    /// takes the entry out before undoing each breakpoint.
    /// </summary>
    private readonly Dictionary<string, List<object>> _set = []; // breakpoint actor (legacy) / positions (modern)
    /// <summary>
    /// Serializes SetBreakpointsAsync and ApplyWantedAsync, so a late source and an explicit set
    /// can't interleave their clear and install steps.
    /// </summary>
    private readonly SemaphoreSlim _breakpointsLock = new(1, 1);
    /// <summary>
    /// Volatile because OnEvent writes it from connection events while the request methods read it.
    /// </summary>
    private volatile bool _paused;
    private bool _pauseOnExceptions;
    /// <summary>
    /// These defaults match the modern attach options. The legacy protocol sends them with every
    /// resume.
    /// </summary>
    private bool _ignoreCaught = true;

    private GeckoDebuggee(GeckoConnection connection, bool legacy, string thread, string console, string origin)
    {
        _connection = connection;
        Legacy = legacy;
        Thread = thread;
        Console = console;
        Origin = origin;
        // Subscribed before AttachAsync asks for sources, so newSource packets that arrive during
        // that request are still recorded.
        connection.Event += OnEvent;
        // Exited fires whenever the connection closes, whatever the cause.
        connection.Closed += () => Exited?.Invoke();
    }

    public bool Legacy { get; }
    public string Thread { get; }
    public string Console { get; }
    public string Origin { get; }
    public bool IsPaused => _paused;

    /// <summary>A thread stopped; the argument is its raw `paused` packet.</summary>
    public event Action<JsonObject>? Paused;
    /// <summary>A line of `console.*` or an uncaught page error.</summary>
    public event Action<string, string>? Output;
    /// <summary>A file's breakpoints got (re)installed after the fact, because its source arrived late.</summary>
    public event Action<string, IReadOnlyList<(bool verified, int line)>>? BreakpointsSet;
    public event Action? Exited;

    /// <summary>
    /// Attach to the app. The app has to be running already.
    /// </summary>
    public static async Task<GeckoDebuggee> AttachAsync(string host, int port, bool legacy, string manifestUrl,
        CancellationToken cancellationToken)
    {
        var connection = await GeckoConnection.ConnectAsync(host, port, cancellationToken);
        try
        {
            var origin = new Uri(manifestUrl).GetLeftPart(UriPartial.Authority);

            string thread, console;
            if (legacy)
            {
                // On the legacy protocol, root's listTabs reports the webapps actor, which
                // resolves the manifest URL to the app's actor.
                var tabs = await connection.RequestAsync("root", "listTabs", null, cancellationToken: cancellationToken);
                var webApps = tabs["webappsActor"]?.GetValue<string>()
                    ?? throw new InvalidOperationException("The KaiOS 2.5 simulator has no webappsActor.");

                var appActor = await connection.RequestAsync(webApps, "getAppActor",
                    new JsonObject { ["manifestURL"] = manifestUrl }, cancellationToken: cancellationToken);
                // When no actor object comes back, the app isn't running.
                if (appActor["actor"] is not JsonObject actor)
                    throw new InvalidOperationException("The app isn't running, so it can't be debugged.");

                var actorName = actor["actor"]!.GetValue<string>();
                console = actor["consoleActor"]!.GetValue<string>();
                // The predicate picks the reply that carries threadActor.
                var attached = await connection.RequestAsync(actorName, "attach",
                    predicate: p => p["threadActor"] is not null, cancellationToken: cancellationToken);
                thread = attached["threadActor"]!.GetValue<string>();
                // Attaching a legacy thread pauses it, so this waits for the paused packet. Source
                // maps and auto-blackboxing are turned off.
                await connection.RequestAsync(thread, "attach", new JsonObject
                {
                    ["options"] = new JsonObject { ["useSourceMaps"] = false, ["autoBlackBox"] = false },
                }, predicate: p => p["type"]?.GetValue<string>() == "paused", cancellationToken: cancellationToken);
            }
            else
            {
                var tabs = await connection.RequestAsync("root", "listTabs", cancellationToken: cancellationToken);
                // On the modern protocol, the app's tab is the first one whose url starts with the
                // origin plus "/", compared without case. No match throws.
                var tab = (tabs["tabs"] as JsonArray ?? [])
                    .OfType<JsonObject>()
                    .FirstOrDefault(t => t["url"]?.GetValue<string>()?.StartsWith(origin + "/", StringComparison.OrdinalIgnoreCase) == true)
                    ?["actor"]?.GetValue<string>()
                    ?? throw new InvalidOperationException("The app isn't open on the simulator, so it can't be debugged.");

                // getTarget's frame gives both the console actor and the target actor to attach.
                var target = (await connection.RequestAsync(tab, "getTarget", cancellationToken: cancellationToken))["frame"] as JsonObject
                    ?? throw new InvalidOperationException("getTarget didn't give the app's target.");
                console = target["consoleActor"]!.GetValue<string>();
                var attached = await connection.RequestAsync(target["actor"]!.GetValue<string>(), "attach",
                    predicate: p => p["threadActor"] is not null, cancellationToken: cancellationToken);
                thread = attached["threadActor"]!.GetValue<string>();
                // The modern attach sends the same exception options as the field defaults.
                await connection.RequestAsync(thread, "attach", new JsonObject
                {
                    ["options"] = new JsonObject { ["pauseOnExceptions"] = false, ["ignoreCaughtExceptions"] = true },
                }, cancellationToken: cancellationToken);
            }

            // The legacy thread counts as paused right after attaching; the modern one keeps running.
            var debugee = new GeckoDebuggee(connection, legacy, thread, console, origin) { _paused = legacy };

            // The scripts that already exist; later ones arrive as newSource.
            var sources = await connection.RequestAsync(thread, "sources",
                predicate: p => p["sources"] is not null, cancellationToken: cancellationToken);
            // AddSource skips sources without an actor or a string url.
            foreach (var source in (sources["sources"] as JsonArray ?? []).OfType<JsonObject>())
                debugee.AddSource(source);

            // With these listeners, the console sends pageError and consoleAPICall events, which
            // OnEvent forwards as Output.
            await connection.RequestAsync(console, "startListeners", new JsonObject
            {
                ["listeners"] = new JsonArray("PageError", "ConsoleAPI"),
            }, cancellationToken: cancellationToken);

            return debugee;
        }
        catch
        {
            // Any failure while attaching disposes the connection before rethrowing, so the
            // connection doesn't outlive the failed attach.
            await connection.DisposeAsync();
            throw;
        }
    }

    private void AddSource(JsonObject source)
    {
        // A source needs both an actor and a JSON string url. When a later source has the same
        // url, its actor replaces the earlier mapping.
        if (source["actor"]?.GetValue<string>() is not { } actor
            || source["url"] is not JsonValue { } jsonUrl || !jsonUrl.TryGetValue(out string url))
            return;
        lock (_sourceActors)
        {
            _sourceActors[url] = actor;
            _sourceUrls[actor] = url;
        }
    }

    private void OnEvent(JsonObject packet)
    {
        // Packets are dispatched by sender: thread packets change the pause state and the sources,
        // and console packets become Output.
        var from = packet["from"]?.GetValue<string>();
        var type = packet["type"]?.GetValue<string>();

        if (from == Thread)
        {
            switch (type)
            {
                case "paused":
                    // Set for every pause, attach and evaluation pauses included, so
                    // WhilePausedAsync sees that the thread is stopped.
                    _paused = true;
                    var why = packet["why"]?["type"]?.GetValue<string>();
                    // The attach's own pause and a console evaluation aren't breakpoints.
                    if (why is not "attached" and not "clientEvaluated")
                        Paused?.Invoke(packet);
                    break;
                case "resumed":
                    _paused = false;
                    break;
                // ApplyWantedAsync is fire-and-forget here. It catches disconnection errors
                // itself.
                case "newSource" when packet["source"] is JsonObject source:
                    AddSource(source);
                    // A breakpoint waiting only for its source can now be installed.
                    if (source["url"]?.GetValue<string>() is { } url)
                        _ = ApplyWantedAsync(url);
                    break;
            }
        }
        else if (from == Console)
        {
            if (type == "consoleAPICall" && packet["message"] is JsonObject message)
            {
                var level = message["level"]?.GetValue<string>() ?? "log";
                // Each argument is rendered through GeckoValues.Text, and the results are joined
                // with spaces.
                var text = string.Join(" ", (message["arguments"] as JsonArray ?? []).Select(a => GeckoValues.Text(a)));
                // error and warn go to "stderr" and every other level goes to "console". A newline
                // ends each line.
                Output?.Invoke(level is "error" or "warn" ? "stderr" : "console", text + "\n");
            }
            else if (type == "pageError" && packet["pageError"] is JsonObject page)
            {
                var where = page["sourceName"]?.GetValue<string>() is { Length: > 0 } name ? $" ({name}:{page["lineNumber"]})" : "";
                Output?.Invoke("stderr", $"{page["errorMessage"]?.GetValue<string>()}{where}\n");
            }
        }
    }

    /// <summary>Run or step or step in or out.</summary>
    public async Task ResumeAsync(string? limit = null)
    {
        // limit becomes the resumeLimit type; null runs freely.
        var resume = new JsonObject();
        if (limit is not null) resume["resumeLimit"] = new JsonObject { ["type"] = limit };
        if (Legacy)
        {
            // The legacy protocol takes its exception settings with each resume, so a
            // SetExceptionsAsync call takes effect at the next resume.
            resume["pauseOnExceptions"] = _pauseOnExceptions;
            resume["ignoreCaughtExceptions"] = _ignoreCaught;
        }
        // Returns only after the resumed packet arrives.
        await _connection.RequestAsync(Thread, "resume", resume, p => p["type"]?.GetValue<string>() == "resumed");
        _paused = false;
    }

    /// <summary>Stop a running app where it is.</summary>
    public async Task InterruptAsync()
    {
        // The paused reply is reported through Paused, as a breakpoint hit would be.
        var packet = await _connection.RequestAsync(Thread, "interrupt",
            new JsonObject { ["when"] = "" }, p => p["type"]?.GetValue<string>() == "paused");
        _paused = true;
        Paused?.Invoke(packet);
    }

    public async Task SetExceptionsAsync(bool pause, bool ignoreCaught)
    {
        // Stored for both protocols. Only the modern thread is reconfigured now; the legacy one
        // picks the values up in ResumeAsync.
        _pauseOnExceptions = pause;
        _ignoreCaught = ignoreCaught;
        if (!Legacy)
            await _connection.RequestAsync(Thread, "reconfigure", new JsonObject
            {
                ["options"] = new JsonObject { ["pauseOnExceptions"] = pause, ["ignoreCaughtExceptions"] = ignoreCaught },
            });
    }

    /// <summary>
    /// Install this file's breakpoints, replacing what they were. Returns once they're installed.
    /// </summary>
    public async Task<IReadOnlyList<(bool verified, int line)>> SetBreakpointsAsync(string url, IReadOnlyList<int> lines)
    {
        // Held across the whole clear-and-install, including any legacy interrupt and resume.
        await _breakpointsLock.WaitAsync();
        try
        {
            return await WhilePausedAsync(async () =>
            {
                // Clearing first makes this a replacement: lines no longer listed are removed,
                // even when the new list is empty.
                await ClearAsync(url);
                // Recorded before the source lookup, so a later newSource can still install them.
                lock (_wanted)
                    _wanted[url] = [.. lines];
                string? actor;
                lock (_sourceActors)
                    _sourceActors.TryGetValue(url, out actor);
                // With an unknown source, every line comes back unverified at its own number: [3,
                // 9] gives [(false, 3), (false, 9)]. An empty list gives an empty result.
                if (actor is null || lines.Count == 0)
                    return (IReadOnlyList<(bool, int)>)[.. lines.Select(l => (false, l))];
                return await SetAsync(url, actor, lines);
            });
        }
        finally
        {
            _breakpointsLock.Release();
        }
    }

    /// <summary>A breakpoint waiting on its source since the file's breakpoints were set, now that the source arrived.</summary>
    private async Task ApplyWantedAsync(string url)
    {
        // Checked before taking the semaphore, so a URL with nothing wanted costs nothing.
        List<int>? lines;
        lock (_wanted)
            _wanted.TryGetValue(url, out lines);
        if (lines is not { Count: > 0 })
            return;

        await _breakpointsLock.WaitAsync();
        try
        {
            string? actor;
            lock (_sourceActors)
                _sourceActors.TryGetValue(url, out actor);
            if (actor is null || _set.ContainsKey(url))
                return; // already installed by an explicit setBreakpoints
            // The result goes out through BreakpointsSet, since no caller is waiting for it.
            var breakpoints = await WhilePausedAsync(() => SetAsync(url, actor, lines));
            BreakpointsSet?.Invoke(url, breakpoints);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException)
        {
            // disconnected
        }
        finally
        {
            _breakpointsLock.Release();
        }
    }

    /// <summary>
    /// The legacy protocol only changes breakpoints while the thread is paused. When it isn't
    /// already paused, interrupt it, make the change, and resume it afterwards.
    /// </summary>
    private async Task<T> WhilePausedAsync<T>(Func<Task<T>> change)
    {
        // The modern protocol, or a thread already paused, runs the change directly.
        if (!Legacy || _paused)
            return await change();

        // Returns only after the paused packet arrives.
        await _connection.RequestAsync(Thread, "interrupt", predicate: p => p["type"]?.GetValue<string>() == "paused");
        _paused = true;
        try
        {
            return await change();
        }
        finally
        {
            // Resuming in finally lets the thread run again even when the change throws.
            // ResumeAsync also re-sends the legacy exception settings.
            await ResumeAsync();
        }
    }

    private async Task<IReadOnlyList<(bool verified, int line)>> SetAsync(string url, string sourceActor, IReadOnlyList<int> lines)
    {
        // set collects what ClearAsync must undo later. results holds exactly one entry per
        // requested line, in order.
        var set = new List<object>();
        var results = new List<(bool, int)>();
        foreach (var line in lines)
        {
            try
            {
                if (Legacy)
                {
                    var packet = await _connection.RequestAsync(sourceActor, "setBreakpoint", new JsonObject
                    {
                        ["location"] = new JsonObject { ["line"] = line },
                    });
                    set.Add(packet["actor"]!.GetValue<string>());
                    // The server may move the breakpoint. Its actualLocation line is reported when
                    // present, otherwise the requested line.
                    var actualLine = packet["actualLocation"]?["line"]?.GetValue<int>() ?? line;
                    // A breakpoint counts as verified unless isPending is true.
                    results.Add((packet["isPending"]?.GetValue<bool>() != true, actualLine));
                }
                else
                {
                    // Modern breakpoints go at the first breakable position PositionAsync finds,
                    // not at the requested line itself.
                    var position = await PositionAsync(sourceActor, line);
                    if (position is (var actualLine, var column))
                    {
                        await _connection.RequestAsync(Thread, "setBreakpoint", new JsonObject
                        {
                            ["location"] = Location(url, (actualLine, column)),
                            ["options"] = new JsonObject(),
                        });
                        set.Add((actualLine, column));
                        results.Add((true, actualLine));
                    }
                    else
                        results.Add((false, line));
                }
            }
            catch (RemoteDebuggingException)
            {
                results.Add((false, line));
            }
        }
        // Stored even when empty, which marks the URL as installed for ApplyWantedAsync.
        _set[url] = set;
        return results;
    }

    /// <summary>The first position at or after `line` that the code can break at.</summary>
    private async Task<(int line, int column)?> PositionAsync(string sourceActor, int line)
    {
        var packet = await _connection.RequestAsync(sourceActor, "getBreakpointPositionsCompressed", new JsonObject
        {
            ["query"] = new JsonObject
            {
                ["start"] = new JsonObject { ["line"] = line, ["column"] = 0 },
                ["end"] = new JsonObject { ["line"] = line + 20, ["column"] = 0 },
            },
        });
        if (packet["positions"] is not JsonObject positions) return null;

        foreach (var (key, columns) in positions.Select(p => (int.TryParse(p.Key, out var n) ? n : -1, p.Value as JsonArray))
            .Where(p => p.Item1 >= line).OrderBy(p => p.Item1))
        {
            if (columns is { Count: > 0 } && columns[0] is JsonValue column)
                return (key, column.GetValue<int>());
        }
        return null;
    }

    /// <summary>
    /// setBreakpoint and removeBreakpoint both build their location here, so a removal matches its
    /// install exactly.
    /// </summary>
    private static JsonObject Location(string url, (int line, int column) position) =>
        new() { ["sourceUrl"] = url, ["line"] = position.line, ["column"] = position.column };

    private async Task ClearAsync(string url)
    {
        // The entry is removed before any deletion, so a deletion that fails isn't retried later.
        if (!_set.Remove(url, out var set)) return;
        foreach (var breakpoint in set)
        {
            try
            {
                switch (breakpoint)
                {
                    // A legacy breakpoint is its own actor and gets deleted directly. A modern one
                    // is removed from the thread by its location.
                    case string action:
                        await _connection.RequestAsync(action, "delete");
                        break;
                    case (int actualLine, int column):
                        await _connection.RequestAsync(Thread, "removeBreakpoint", new JsonObject
                        {
                            ["location"] = Location(url, (actualLine, column)),
                        });
                        break;
                }
            }
            catch (RemoteDebuggingException) { } // already gone
        }
    }

    /// <summary>The call stack of the thread that's paused.</summary>
    public async Task<IReadOnlyList<GeckoFrame>> FramesAsync()
    {
        // Asks for up to 200 frames, starting at the top.
        var packet = await _connection.RequestAsync(Thread, "frames",
            new JsonObject { ["start"] = 0, ["count"] = 200 }, p => p["frames"] is not null);
        return [.. (packet["frames"] as JsonArray ?? []).OfType<JsonObject>().Select(Frame)];
    }

    private GeckoFrame Frame(JsonObject frame)
    {
        var where = frame["where"] as JsonObject;
        string? url;
        if (Legacy)
        {
            // Legacy frames carry the source url inline. Modern frames give a source actor, which
            // _sourceUrls maps back to its url; an unknown actor gives a null url.
            url = where?["source"]?["url"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        }
        else
        {
            var actor = where?["actor"]?.GetValue<string>();
            lock (_sourceActors)
                url = actor is not null && _sourceUrls.TryGetValue(actor, out var u) ? u : null;
        }

        string name;
        // A global frame is "(global)". Otherwise modern frames use displayName, legacy ones use
        // the callee through Name, and empty values fall back to "(anonymous)".
        if (frame["type"]?.GetValue<string>() == "global")
            name = "(global)";
        else if (!Legacy)
            name = frame["displayName"]?.GetValue<string>() is { Length: > 0 } some ? some : "(anonymous)";
        else
            name = Name(frame["callee"] as JsonObject);

        var id = frame["actor"]!.GetValue<string>();
        // The column is shifted by one, so server column 0 becomes 1. A missing line gives 0.
        return new(id, name, url, where?["line"]?.GetValue<int>() ?? 0, (where?["column"]?.GetValue<int>() ?? 0) + 1,
            frame["environment"] as JsonObject);
    }

    /// <summary>
    /// Takes the first non-empty value of name, displayName and userDisplayName.
    /// </summary>
    private static string Name(JsonObject? callee) =>
        callee?["name"]?.GetValue<string>() is { Length: > 0 } name
            ? name
            : callee?["displayName"]?.GetValue<string>() is { Length: > 0 } display
                ? display
                : callee?["userDisplayName"]?.GetValue<string>() is { Length: > 0 } user
                    ? user
                    : "(anonymous)";

    /// <summary>A frame's environment: the one it carries, else for the modern protocol a round trip.</summary>
    public async Task<JsonObject?> EnvironmentAsync(GeckoFrame frame)
    {
        // A legacy frame without an environment yields null. A modern one asks the frame actor.
        var environment = frame.Environment ?? (Legacy
            ? null
            : await _connection.RequestAsync(frame.Actor, "getEnvironment",
                predicate: p => p["actor"] is not null || p["bindings"] is not null));
        return environment;
    }

    /// <summary>A variable's own properties, each as its descriptor (`value` or `getterValue`).</summary>
    public async Task<IReadOnlyList<(string Name, JsonNode? Descriptor)>> PropertiesAsync(string objectActor)
    {
        // Own properties come first, then safe getter values whose names aren't listed yet, then
        // __proto__ when the prototype is an object grip. A name in both lists keeps its own
        // descriptor.
        var packet = await _connection.RequestAsync(objectActor, "prototypeAndProperties");
        var properties = new List<(string, JsonNode?)>();
        foreach (var (name, descriptor) in packet["ownProperties"] as JsonObject ?? new JsonObject())
            properties.Add((name, Descriptor(descriptor)));
        foreach (var (name, value) in packet["safeGetterValues"] as JsonObject ?? new JsonObject())
            if (!properties.Any(p => p.Item1 == name))
                properties.Add((name, (value as JsonObject)?["getterValue"]));
        if (packet["prototype"] is JsonObject { } prototype && prototype["type"]?.GetValue<string>() == "object")
            properties.Add(("__proto__", prototype));
        return properties;
    }

    /// <summary>Reduce a property descriptor to the part worth evaluating.</summary>
    private static JsonNode? Descriptor(JsonNode? descriptor)
    {
        // Non-object descriptors pass through unchanged, and a data descriptor yields its value.
        // An accessor becomes "(getter)" when get is an object grip, and "(setter)" otherwise.
        if (descriptor is not JsonObject object_) return descriptor;
        if (object_.ContainsKey("value")) return object_["value"];
        // An accessor with no value: show what kind.
        return object_["get"] is JsonObject { } getter && getter["type"]?.GetValue<string>() == "object"
            ? "(getter)"
            : "(setter)";
    }

    /// <summary>`evaluateJS`, against a frame if one is given. The value, or a RemoteDebuggingException.</summary>
    public async Task<JsonNode?> EvaluateAsync(string expression, string? frameActor)
    {
        var request = new JsonObject { ["text"] = expression };
        // With a frame actor, the expression sees that frame's variables.
        if (frameActor is not null) request["frameActor"] = frameActor;

        JsonObject packet;
        if (Legacy)
        {
            // The legacy reply is the packet that carries either result or exception.
            packet = await _connection.RequestAsync(Console, "evaluateJS", request,
                p => p.ContainsKey("result") || p.ContainsKey("exception"));
        }
        else
        {
            // The modern reply comes through the connection's EvaluateAsyncResult.
            packet = await _connection.EvaluateAsyncResult(Console, request);
        }

        // The protocols flag an exception differently: legacy sends an exception object, modern
        // sets hasException. The message uses exceptionMessage when present, and otherwise the
        // rendered exception.
        if (Legacy ? packet["exception"] is JsonObject : packet["hasException"]?.GetValue<bool>() == true)
            throw new RemoteDebuggingException(packet["exceptionMessage"]?.GetValue<string>()
                ?? GeckoValues.Text(packet["exception"]));
        // DeepClone detaches the result from the packet, so it can be placed in another JSON tree.
        return packet["result"]?.DeepClone();
    }

    public async Task DetachAsync()
    {
        try
        {
            // A paused thread is resumed before detaching.
            if (_paused) await ResumeAsync();
            // Either a plain reply or a detached packet ends the wait.
            await _connection.RequestAsync(Thread, "detach", predicate: p => GeckoConnection.Plain(p)
                || p["type"]?.GetValue<string>() == "detached");
        }
        catch (Exception exception) when (exception is IOException or TimeoutException)
        {
            // Already gone.
        }
    }

    /// <summary>The URL a file would have if the app had loaded it from this folder.</summary>
    public string UrlOf(string folder, string path) => $"{Origin}/{string.Join('/',
        Path.GetRelativePath(folder, path).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString))}";

    /// <summary>The file a source came from, or null if it didn't come from this folder.</summary>
    public string? PathOf(string folder, string? url)
    {
        if (url is null || !url.StartsWith(Origin + "/", StringComparison.OrdinalIgnoreCase))
            return null;
        var relative = Uri.UnescapeDataString(url[(Origin.Length + 1)..].Split('?', '#')[0]);
        var full = Path.GetFullPath(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
        // A relative path that leads outside the folder after normalization, such as "../x.js",
        // gives null.
        return full.StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Disposes only the connection and sends no detach.
    /// </summary>
    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
