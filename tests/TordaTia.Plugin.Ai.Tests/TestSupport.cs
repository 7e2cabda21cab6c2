using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TordaTia.Sdk;

// The tests change PATH and XDG_DATA_HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaTia.Plugin.Ai.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ai-tests-").FullName;

    public string Write(string relative, string text)
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>A clock the test moves by hand.</summary>
sealed class ManualClock : TimeProvider
{
    DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => _now;

    public void Advance(TimeSpan by) => _now += by;
}

/// <summary>A plain HTTP server on 127.0.0.1 for the stand-ins of the model services, answering each request in turn.</summary>
abstract class LoopbackServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Task _serving;

    protected LoopbackServer(string path)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}/";
        Address = Root + path;
        _listener.Prefixes.Add(Root);
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    public string Root { get; }

    public string Address { get; }

    /// <summary>Every generating request's body, in order.</summary>
    public List<JsonNode> Requests { get; } = [];

    /// <summary>The answer to one request: its content type and text.</summary>
    protected abstract (string Type, string Text) Answer(string path, JsonNode? body);

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

            using var response = context.Response;
            var text = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            var (type, answer) = Answer(context.Request.Url!.AbsolutePath, text.Length == 0 ? null : JsonNode.Parse(text));
            var bytes = Encoding.UTF8.GetBytes(answer);
            response.ContentType = type;
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
        }
    }

    /// <summary>Server-sent events, one a chunk.</summary>
    protected static (string, string) Events(IEnumerable<object> chunks, string? end = null)
        => ("text/event-stream", string.Concat(chunks.Select(c => "data: " + JsonSerializer.Serialize(c) + "\n\n")) + (end is null ? "" : "data: " + end + "\n\n"));

    /// <summary>The words of the last user message, after the context in front of them.</summary>
    protected static string Said(string text) => text[(text.LastIndexOf("</context>") + 10)..].Trim();

    /// <summary>The file a message asks about: its last word.</summary>
    protected static string FileAsked(string text) => text.Split(' ').Last().Trim('.', '?');

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _serving.Wait(TimeSpan.FromSeconds(5));
    }
}

/// <summary>
/// A plain stand-in for an OpenAI-compatible server: it lists one model, and answers a streamed chat from the request
/// it gets. Offered tools and no tool result yet: it calls <c>read_file</c> on the file the user's message ends with;
/// with a tool result, it answers with that result and the user's words.
/// </summary>
sealed class FakeOpenAiServer() : LoopbackServer("v1")
{
    protected override (string Type, string Text) Answer(string path, JsonNode? request)
    {
        if (path.EndsWith("/models"))
            return ("application/json", """{"object":"list","data":[{"id":"fake-model","object":"model","created":0,"owned_by":"tests"}]}""");

        lock (Requests) Requests.Add(request!);
        var messages = request!["messages"]!.AsArray();
        var user = messages.Last(m => (string?)m!["role"] == "user")!["content"]!;
        var said = user is JsonArray parts ? string.Concat(parts.Select(p => (string?)p!["text"])) : (string?)user ?? "";
        var last = messages[^1]!;

        if ((string?)last["role"] == "tool")
        {
            var result = last["content"] is JsonArray content ? string.Concat(content.Select(p => (string?)p!["text"])) : (string?)last["content"];
            return Events([Delta(new { role = "assistant", content = "The tool said: " }),
                Delta(new { content = result!.Trim() + ". You asked: " + Said(said) }), Delta(new { }, "stop")], "[DONE]");
        }
        if (request["tools"] is JsonArray { Count: > 0 })
        {
            var arguments = JsonSerializer.Serialize(new { path = FileAsked(said) });
            return Events([Delta(new { role = "assistant", tool_calls = new[] { new { index = 0, id = "call_1", type = "function", function = new { name = "read_file", arguments = "" } } } }),
                Delta(new { tool_calls = new[] { new { index = 0, function = new { arguments } } } }), Delta(new { }, "tool_calls")], "[DONE]");
        }
        return Events([Delta(new { role = "assistant", content = said }), Delta(new { }, "stop")], "[DONE]");
    }

    static object Delta(object delta, string? finish = null) => new
    {
        id = "chatcmpl-1",
        @object = "chat.completion.chunk",
        created = 0,
        model = "fake-model",
        choices = new[] { new { index = 0, delta, finish_reason = finish } },
    };
}

/// <summary>
/// A plain stand-in for the Gemini API, answering a streamed generation the same way: a function call to
/// <c>read_file</c> while tools are offered and no result came back yet, then the result and the user's words.
/// </summary>
sealed class FakeGeminiServer() : LoopbackServer("")
{
    protected override (string Type, string Text) Answer(string path, JsonNode? request)
    {
        lock (Requests) Requests.Add(request!);
        var contents = request!["contents"]!.AsArray();
        var said = string.Concat(contents.Last(c => c!["parts"]!.AsArray().Any(p => p!["text"] is not null))!["parts"]!.AsArray().Select(p => (string?)p!["text"]));
        var last = contents[^1]!["parts"]!.AsArray()[0]!;

        if (last["functionResponse"] is { } response)
            return Events([Chunk(new { text = "The tool said: " }), Chunk(new { text = ((string?)response["response"]!["output"])!.Trim() + ". You asked: " + Said(said) }, "STOP")]);
        if (request["tools"] is JsonArray { Count: > 0 })
            return Events([Chunk(new { functionCall = new { id = "call_1", name = "read_file", args = new { path = FileAsked(said) } } }, "STOP")]);
        return Events([Chunk(new { text = said }, "STOP")]);
    }

    static object Chunk(object part, string? finish = null) => new
    {
        candidates = new[] { new { content = new { role = "model", parts = new[] { part } }, finishReason = finish } },
    };
}

static class Chat
{
    /// <summary>Sends one message and gathers what the session reports.</summary>
    public static async Task<List<ChatEvent>> SendAsync(IChatSession session, string message, string? root, AgentAbilities allowed = AgentAbilities.None)
    {
        var events = new List<ChatEvent>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await session.SendAsync(message, new ChatContext { ProjectRoot = root, Allowed = allowed }, e => { lock (events) events.Add(e); }, timeout.Token);
        return events;
    }

    public static string Text(IEnumerable<ChatEvent> events) => string.Concat(events.OfType<ChatEvent.Text>().Select(t => t.Delta));
}
