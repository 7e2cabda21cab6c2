using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TordaTia.Plugin.FeaturePhone.Tests;

/// <summary>The Gecko debugger's client against a peer of the test's own on a loopback socket.</summary>
public sealed class GeckoTests
{
    /// <summary>A Gecko debugging server: greets from root, then answers each request with the handler's packets.</summary>
    sealed class FakeGecko : IAsyncDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; Port reads the chosen one back once the
        /// listener has started.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly Func<JsonObject, JsonObject[]> _answer;
        readonly Task _serving;
        /// <summary>
        /// SendAsync waits on this, so a packet sent before the client connects is held until the
        /// accept instead of failing.
        /// </summary>
        readonly TaskCompletionSource<Stream> _stream = new();
        TcpClient? _client;

        public FakeGecko(Func<JsonObject, JsonObject[]> answer)
        {
            _answer = answer;
            _listener.Start();
            _serving = ServeAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Frames like the reader below expects: the body's byte count in decimal, a colon, then
        /// the JSON, e.g. "27:" followed by 27 bytes.
        /// </summary>
        public async Task SendAsync(JsonObject packet) => await (await _stream.Task).WriteAsync(RemoteDebugging.Frame(packet));

        async Task ServeAsync()
        {
            // Only one client is ever accepted; it is kept in _client so DisposeAsync can close it
            // and end the blocked read.
            using var client = _client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            _stream.SetResult(stream);
            // The root greeting goes out before any request is read, as a Gecko server greets on
            // connect.
            await SendAsync(new JsonObject { ["from"] = "root", ["applicationType"] = "browser" });
            while (true)
            {
                var digits = new StringBuilder();
                int b;
                // Reads the length prefix a byte at a time up to ':'; ReadByte gives -1 once the
                // peer has closed.
                while ((b = stream.ReadByte()) is >= 0 and not ':')
                    digits.Append((char)b);
                // End of stream ends serving without an error.
                if (b < 0) return;
                var body = new byte[int.Parse(digits.ToString())];
                await stream.ReadExactlyAsync(body);
                // Replies go out in the handler's order, so target1's tabNavigated arrives before
                // its attached.
                foreach (var reply in _answer((JsonObject)JsonNode.Parse(body)!))
                    await SendAsync(reply);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Stopping the listener and closing the client make the pending accept or read throw;
            // those exceptions are swallowed so disposing never fails a test.
            _listener.Stop();
            _client?.Close();
            try { await _serving; } catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Throws InvalidCastException if the JSON isn't an object.
    /// </summary>
    static JsonObject P(string json) => (JsonObject)JsonNode.Parse(json)!;

    /// <summary>KaiOS 3's debugger with one app open: http://myapp.localhost, its app.js breakable at line 4.</summary>
    static JsonObject[] KaiOs3(JsonObject request) => (request["to"]!.GetValue<string>(), request["type"]!.GetValue<string>()) switch
    {
        ("root", "listTabs") => [P("""{"from":"root","tabs":[{"actor":"tab0","url":"http://launcher.localhost/"},{"actor":"tab1","url":"http://myapp.localhost/index.html"}]}""")],
        ("tab1", "getTarget") => [P("""{"from":"tab1","frame":{"actor":"target1","consoleActor":"console1"}}""")],
        ("target1", "attach") => [P("""{"from":"target1","type":"tabNavigated","url":"x"}"""), P("""{"from":"target1","type":"attached","threadActor":"thread1"}""")],
        ("thread1", "attach") => [P("""{"from":"thread1"}""")],
        ("thread1", "sources") => [P("""{"from":"thread1","sources":[{"actor":"source1","url":"http://myapp.localhost/app.js"}]}""")],
        ("console1", "startListeners") => [P("""{"from":"console1","startedListeners":["PageError","ConsoleAPI"]}""")],
        ("source1", "getBreakpointPositionsCompressed") => [P("""{"from":"source1","positions":{"3":[],"4":[2,8]}}""")],
        ("thread1", "setBreakpoint") when request["location"]?["line"]?.GetValue<int>() == 4 => [P("""{"from":"thread1"}""")],
        ("thread1", "frames") => [P("""{"from":"thread1","frames":[{"actor":"frame1","type":"call","displayName":"tick","where":{"actor":"source1","line":4,"column":2}}]}""")],
        ("console1", "evaluateJSAsync") when request["frameActor"]?.GetValue<string>() == "frame1" =>
            [P("""{"from":"console1","resultID":"r1"}"""), P("""{"from":"console1","type":"evaluationResult","resultID":"r1","result":42}""")],
        ("thread1", "resume") => [P("""{"from":"thread1","type":"resumed"}""")],
        var (to, type) => [P($$"""{"from":"{{to}}","error":"unknownRequest","message":"{{type}}"}""")],
    };

    [Fact]
    public async Task The_debugger_attaches_sets_a_breakpoint_and_reads_the_paused_stack()
    {
        await using var gecko = new FakeGecko(KaiOs3);
        await using var debuggee = await GeckoDebuggee.AttachAsync("127.0.0.1", gecko.Port, legacy: false, "http://myapp.localhost/manifest.webmanifest", CancellationToken.None);
        // KaiOS 3's attach doesn't pause the thread.
        Assert.False(debuggee.IsPaused);
        // Continuations run asynchronously so the awaiting test doesn't run on the thread that
        // raises Paused.
        var paused = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        debuggee.Paused += packet => paused.TrySetResult(packet);

        // Line 3 has nowhere to break, so the breakpoint lands on line 4.
        Assert.Equal([(true, 4)], await debuggee.SetBreakpointsAsync("http://myapp.localhost/app.js", [3]));
        await debuggee.ResumeAsync();
        Assert.False(debuggee.IsPaused);

        // The pause arrives unasked, as an event from thread1 rather than an answer to a request.
        await gecko.SendAsync(P("""{"from":"thread1","type":"paused","why":{"type":"breakpoint"},"frame":{"actor":"frame1"}}"""));
        // Bounded so a missed event fails the test instead of hanging it.
        Assert.Equal("breakpoint", (await paused.Task.WaitAsync(TimeSpan.FromSeconds(10)))["why"]!["type"]!.GetValue<string>());
        Assert.True(debuggee.IsPaused);

        var frame = Assert.Single(await debuggee.FramesAsync());
        Assert.Equal(new GeckoFrame("frame1", "tick", "http://myapp.localhost/app.js", 4, 3, null), frame);
        Assert.Equal(Path.Combine("/w", "app.js"), debuggee.PathOf("/w", frame.Url));
        // evaluateJSAsync is answered twice, a resultID acknowledgement and then evaluationResult;
        // the value 42 comes from the second.
        Assert.Equal(42, (await debuggee.EvaluateAsync("count", frame.Actor))!.GetValue<int>());
    }

    [Fact]
    public async Task An_error_from_an_actor_ends_its_request_and_a_closed_connection_ends_the_rest()
    {
        await using var gecko = new FakeGecko(KaiOs3);
        await using var connection = await GeckoConnection.ConnectAsync("127.0.0.1", gecko.Port, CancellationToken.None);
        var closed = new TaskCompletionSource();
        connection.Closed += () => closed.TrySetResult();

        // The predicate waits for a type that never comes; the error still answers.
        var error = await Assert.ThrowsAsync<RemoteDebuggingException>(() =>
            connection.RequestAsync("thread1", "interrupt", predicate: p => p["type"]?.GetValue<string>() == "paused"));
        // The message reads type, then the error, then its message: "interrupt: unknownRequest
        // interrupt".
        Assert.Equal("interrupt: unknownRequest interrupt", error.Message);

        // Disposing the fake closes its socket, so a request made afterwards fails and Closed
        // fires.
        await gecko.DisposeAsync();
        var waiting = connection.RequestAsync("root", "listTabs");
        // ThrowsAnyAsync also accepts any exception derived from IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => waiting);
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>A DAP client: requests in, and every message out kept until asked for.</summary>
    sealed class Dap(Stream stream)
    {
        /// <summary>
        /// The first request carries seq 1, and each later one the next number.
        /// </summary>
        int _seq;

        public async Task SendAsync(string command, JsonObject? arguments = null)
        {
            // Without arguments an empty object is sent, not a missing member.
            var json = Encoding.UTF8.GetBytes(new JsonObject { ["seq"] = ++_seq, ["type"] = "request", ["command"] = command, ["arguments"] = arguments ?? [] }.ToJsonString());
            // Content-Length counts the UTF-8 body's bytes, not its characters.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"Content-Length: {json.Length}\r\n\r\n"));
            await stream.WriteAsync(json);
        }

        /// <summary>The next message that's the response to <paramref name="command"/> or the event named so.</summary>
        public async Task<JsonObject> NextAsync(string name)
        {
            while (true)
            {
                var header = new StringBuilder();
                while (!header.ToString().EndsWith("\r\n\r\n"))
                    header.Append((char)stream.ReadByte());
                // Takes everything after the colon; int.Parse allows the surrounding blanks, so
                // "Content-Length: 57\r\n\r\n" gives 57. It assumes Content-Length is the only
                // header.
                var body = new byte[int.Parse(header.ToString().Split(':')[1])];
                await stream.ReadExactlyAsync(body);
                var message = (JsonObject)JsonNode.Parse(body)!;
                // Responses name their command and events their event; a message with any other
                // name is read and dropped.
                if ((message["command"] ?? message["event"])!.GetValue<string>() == name)
                    return message;
            }
        }
    }

    [Fact]
    public async Task The_debug_adapter_speaks_DAP_in_front_of_the_Gecko_debugger()
    {
        await using var gecko = new FakeGecko(KaiOs3);
        using var folder = new TempFolder();
        var script = folder.Write("app.js", "var count = 42;\n");
        await using var adapter = new KaiOsDebugAdapter(token => GeckoDebuggee.AttachAsync("127.0.0.1", gecko.Port, false, "http://myapp.localhost/manifest.webmanifest", token),
            folder.Path, "My App");
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, adapter.Port);
        var dap = new Dap(client.GetStream());

        await dap.SendAsync("initialize", new JsonObject { ["adapterID"] = KaiOsDebugAdapter.AdapterId });
        await dap.SendAsync("attach");
        await dap.NextAsync("initialized");
        await dap.SendAsync("setBreakpoints", new JsonObject { ["source"] = new JsonObject { ["path"] = script }, ["breakpoints"] = new JsonArray(new JsonObject { ["line"] = 3 }) });
        var set = (await dap.NextAsync("setBreakpoints"))["body"]!["breakpoints"]![0]!;
        Assert.True(set["verified"]!.GetValue<bool>());
        Assert.Equal(4, set["line"]!.GetValue<int>());
        await dap.SendAsync("configurationDone");
        await dap.NextAsync("configurationDone");

        await gecko.SendAsync(P("""{"from":"thread1","type":"paused","why":{"type":"breakpoint"},"frame":{"actor":"frame1"}}"""));
        Assert.Equal("breakpoint", (await dap.NextAsync("stopped"))["body"]!["reason"]!.GetValue<string>());
        await dap.SendAsync("stackTrace", new JsonObject { ["threadId"] = 1 });
        var frame = (await dap.NextAsync("stackTrace"))["body"]!["stackFrames"]![0]!;
        Assert.Equal("tick", frame["name"]!.GetValue<string>());
        Assert.Equal(script, frame["source"]!["path"]!.GetValue<string>());
        Assert.Equal((4, 3), (frame["line"]!.GetValue<int>(), frame["column"]!.GetValue<int>()));
        // DeepClone because a JsonNode can have only one parent, and this id already belongs to
        // the response.
        await dap.SendAsync("evaluate", new JsonObject { ["expression"] = "count", ["frameId"] = frame["id"]!.DeepClone() });
        // The evaluated value comes back as the string "42".
        Assert.Equal("42", (await dap.NextAsync("evaluate"))["body"]!["result"]!.GetValue<string>());
    }
}
