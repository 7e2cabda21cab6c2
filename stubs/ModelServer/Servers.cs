// A plain stand-in for the model services the AI plug-in speaks to: an OpenAI-compatible server (/v1/models, streamed
// /v1/chat/completions with tool calls) and the Gemini API (/v1beta/models, streamed :streamGenerateContent with
// function calls), on 127.0.0.1. It is not a model: it answers from the request it gets, calling read_file on the file
// the user's message ends with while tools are offered (run_command on what follows "Run: " when that is offered), then
// answering with the tool's result and the user's words.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModelServer;

/// <summary>A plain HTTP server on 127.0.0.1 for the stand-ins of the model services, answering each request in turn.</summary>
public abstract class LoopbackServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Task _serving;

    /// <param name="port">The port to listen on; a free one when 0.</param>
    protected LoopbackServer(string path, int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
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

    /// <summary>The tool a message asks for: run_command on what follows "Run: " when it is offered, else read_file.</summary>
    protected static (string Name, object Arguments) ToolAsked(string text, IEnumerable<string?> offered)
        => Said(text).StartsWith("Run: ") && offered.Contains("run_command")
            ? ("run_command", new { command = Said(text)[5..] })
            : ("read_file", new { path = FileAsked(text) });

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
public sealed class FakeOpenAiServer(int port = 0) : LoopbackServer("v1", port)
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
        if (request["tools"] is JsonArray { Count: > 0 } tools)
        {
            var (name, asked) = ToolAsked(said, tools.Select(t => (string?)t!["function"]!["name"]));
            var arguments = JsonSerializer.Serialize(asked);
            return Events([Delta(new { role = "assistant", tool_calls = new[] { new { index = 0, id = "call_1", type = "function", function = new { name, arguments = "" } } } }),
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
public sealed class FakeGeminiServer(int port = 0) : LoopbackServer("", port)
{
    protected override (string Type, string Text) Answer(string path, JsonNode? request)
    {
        if (path.EndsWith("/models"))
            return ("application/json", """{"models":[{"name":"models/stand-in","displayName":"Stand-in","supportedActions":["generateContent"],"supportedGenerationMethods":["generateContent"]}]}""");

        lock (Requests) Requests.Add(request!);
        var contents = request!["contents"]!.AsArray();
        var said = string.Concat(contents.Last(c => c!["parts"]!.AsArray().Any(p => p!["text"] is not null))!["parts"]!.AsArray().Select(p => (string?)p!["text"]));
        var last = contents[^1]!["parts"]!.AsArray()[0]!;

        if (last["functionResponse"] is { } response)
            return Events([Chunk(new { text = "The tool said: " }), Chunk(new { text = ((string?)(response["response"]!["output"] ?? response["response"]!["error"]))!.Trim() + ". You asked: " + Said(said) }, "STOP")]);
        if (request["tools"] is JsonArray { Count: > 0 } tools)
        {
            var (name, args) = ToolAsked(said, tools.SelectMany(t => t!["functionDeclarations"]?.AsArray() ?? []).Select(f => (string?)f!["name"]));
            return Events([Chunk(new { functionCall = new { id = "call_1", name, args } }, "STOP")]);
        }
        return Events([Chunk(new { text = said }, "STOP")]);
    }

    static object Chunk(object part, string? finish = null) => new
    {
        candidates = new[] { new { content = new { role = "model", parts = new[] { part } }, finishReason = finish } },
    };
}
